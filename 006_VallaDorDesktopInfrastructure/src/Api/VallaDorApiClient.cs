/*
 * Wraps an HttpClient to call the VallaDor account, device, disk and zero-knowledge disk
 * endpoints. It turns typed requests into camel-case JSON bodies and JSON replies into model
 * records. Most public methods pass through the Get/Post/Patch/Put helpers into SendJsonAsync and
 * SendWithRetryAsync. That loop resends on retryable statuses or network errors and turns the
 * final failure into a VallaDorApiException; DeserializeAsync then reads and disposes the
 * successful response. The two device-flow auth calls skip that path and call HttpClient directly,
 * and ids placed in URL paths are checked by ValidatePathSegment before any request is built.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using VallaDor.Desktop.Core.Configuration;
using VallaDor.Desktop.Core.Constants;
using VallaDor.Desktop.Core.Exceptions;
using VallaDor.Desktop.Core.Interfaces;
using VallaDor.Desktop.Core.Models;

namespace VallaDor.Desktop.Infrastructure.Api;

/// <summary>
/// Main HTTP client for the VallaDor API.
/// Handles authentication, retry, and request/response serialization.
/// </summary>
public sealed class VallaDorApiClient : IApiClient
{
    /// <summary>
    /// Every request uses a relative path, so this client needs a BaseAddress; HttpClient rejects a
    /// relative URI without one.
    /// </summary>
    private readonly HttpClient _http;
    private readonly BearerTokenStore _tokenStore;
    private readonly ILogger<VallaDorApiClient> _logger;
    /// <summary>
    /// This is the total number of send attempts, not the number of extra ones: with 3, a request
    /// is sent at most three times, with two waits in between.
    /// </summary>
    private readonly int _maxRetries;
    /// <summary>
    /// The pause is the same before every retry and never grows: a RetryDelaySeconds of 2 gives a
    /// 2-second wait each time.
    /// </summary>
    private readonly TimeSpan _retryDelay;

    /// <summary>
    /// Sent as the client id in both device-flow request bodies.
    /// </summary>
    private const string ClientId = "vallador-desktop";

    public VallaDorApiClient(
        HttpClient http,
        BearerTokenStore tokenStore,
        IOptions<VallaDorRetryOptions> retryOptions,
        ILogger<VallaDorApiClient> logger)
    {
        _http = http;
        _tokenStore = tokenStore;
        _logger = logger;
        // The options are read once here, so the retry settings stay fixed for the lifetime of
        // this instance.
        _maxRetries = retryOptions.Value.MaxRetries;
        _retryDelay = TimeSpan.FromSeconds(retryOptions.Value.RetryDelaySeconds);
    }

    // -- Token helpers --------------------------------------------------------

    public void SetBearerToken(string token) => _tokenStore.SetToken(token);
    public void ClearBearerToken() => _tokenStore.ClearToken();

    // -- Account / Profile ----------------------------------------------------

    public async Task<ProfileResponse> GetProfileAsync(CancellationToken ct = default)
    {
        var response = await GetAsync("/api/v1/account/profile", ct).ConfigureAwait(false);
        // DeserializeAsync takes ownership of the response and disposes it once the body is read.
        return await DeserializeAsync<ProfileResponse>(response, ct).ConfigureAwait(false);
    }

    // -- Auth -----------------------------------------------------------------

    public async Task<DeviceCodeResponse> RequestDeviceCodeAsync(CancellationToken ct = default)
    {
        var body = JsonSerializer.Serialize(new { clientId = ClientId }, JsonDefaults.CamelCase);
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/auth/device/code");
        request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        // This call goes straight to HttpClient, outside the retry loop. A non-success status
        // throws HttpRequestException here, not VallaDorApiException.
        response.EnsureSuccessStatusCode();
        var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // A JSON body of null gives PARSE_ERROR tagged with status 200, since the HTTP exchange
        // itself succeeded.
        return JsonSerializer.Deserialize<DeviceCodeResponse>(json, JsonDefaults.CamelCase)
            ?? throw new VallaDorApiException(HttpStatusCode.OK, "PARSE_ERROR", "Failed to deserialize device code response");
    }

    public async Task<DeviceTokenResponse> PollDeviceTokenAsync(string deviceCode, CancellationToken ct = default)
    {
        // The anonymous type already uses snake_case names; the camel-case policy only lowers the
        // first letter, so grant_type, device_code and client_id go out unchanged.
        var body = JsonSerializer.Serialize(
            new { grant_type = "urn:ietf:params:oauth:grant-type:device_code", device_code = deviceCode, client_id = ClientId },
            JsonDefaults.CamelCase);
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/auth/device/token");
        request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        // Unlike RequestDeviceCodeAsync, this method never checks the status code, but transport
        // failures still escape as HttpRequestException because nothing here catches them.
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // Return the response regardless so poller can inspect ErrorCode
        return JsonSerializer.Deserialize<DeviceTokenResponse>(json, JsonDefaults.CamelCase)
            ?? new DeviceTokenResponse(null, null, null, "PARSE_ERROR", "Failed to deserialize device token response");
    }

    // -- Devices --------------------------------------------------------------

    public async Task<RegisterDeviceResponse> RegisterDeviceAsync(string publicKeyPem, string deviceName, CancellationToken ct = default)
    {
        // The property names of this anonymous type, publicKeyPem and deviceName, become the JSON
        // field names.
        var body = new { publicKeyPem, deviceName };
        var response = await PostAsync("/api/v1/devices", body, ct).ConfigureAwait(false);
        return await DeserializeAsync<RegisterDeviceResponse>(response, ct).ConfigureAwait(false);
    }

    // -- Disks ----------------------------------------------------------------

    public async Task<IReadOnlyList<DiskInfo>> GetDisksAsync(CancellationToken ct = default)
    {
        var response = await GetAsync("/api/v1/disks", ct).ConfigureAwait(false);
        // The list comes back as an IReadOnlyList; an empty JSON array gives an empty list, while
        // a null body fails with PARSE_ERROR.
        return await DeserializeAsync<List<DiskInfo>>(response, ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<DeviceDiskInfo>> GetDeviceDisksAsync(string deviceId, CancellationToken ct = default)
    {
        // Ids that would change the URL are rejected; for example, "a/b" would otherwise route to
        // /api/v1/devices/a/b/disks.
        ValidatePathSegment(deviceId, nameof(deviceId));
        var response = await GetAsync($"/api/v1/devices/{deviceId}/disks", ct).ConfigureAwait(false);
        return await DeserializeAsync<List<DeviceDiskInfo>>(response, ct).ConfigureAwait(false);
    }

    public async Task<CreateDiskResponse> CreateDiskAsync(CreateDiskRequest request, CancellationToken ct = default)
    {
        var response = await PostAsync("/api/v1/disks", request, ct).ConfigureAwait(false);
        return await DeserializeAsync<CreateDiskResponse>(response, ct).ConfigureAwait(false);
    }

    public async Task<CreateZkDiskResponse> CreateZkDiskAsync(CreateZkDiskRequest request, CancellationToken ct = default)
    {
        var response = await PostAsync("/api/v1/disks/zk", request, ct).ConfigureAwait(false);
        return await DeserializeAsync<CreateZkDiskResponse>(response, ct).ConfigureAwait(false);
    }

    public async Task<GetDiskKeyResponse> GetDiskKeyAsync(string diskId, string diskPassword, string deviceId, CancellationToken ct = default)
    {
        ValidatePathSegment(diskId, nameof(diskId));
        var body = new { diskPassword, deviceId };
        var response = await PostAsync($"/api/v1/disks/{diskId}/key", body, ct).ConfigureAwait(false);
        return await DeserializeAsync<GetDiskKeyResponse>(response, ct).ConfigureAwait(false);
    }

    public async Task<GetZkDiskKeyResponse> GetZkDiskKeyAsync(string diskId, GetZkDiskKeyRequest request, CancellationToken ct = default)
    {
        ValidatePathSegment(diskId, nameof(diskId));
        var response = await PostAsync($"/api/v1/disks/zk/{diskId}/key", request, ct).ConfigureAwait(false);
        return await DeserializeAsync<GetZkDiskKeyResponse>(response, ct).ConfigureAwait(false);
    }

    public async Task<SetBackupPasswordResponse> SetBackupPasswordAsync(SetBackupPasswordRequest request, CancellationToken ct = default)
    {
        // DiskId only goes into the path; the body below copies the other fields, so DiskId is not
        // part of the JSON.
        ValidatePathSegment(request.DiskId, nameof(request.DiskId));
        var body = new
        {
            accountPassword = request.AccountPassword,
            masterPassword = request.MasterPassword,
            backupPassword = request.BackupPassword,
            confirmBackupPassword = request.ConfirmBackupPassword,
            deviceId = request.DeviceId
        };
        var response = await PostAsync($"/api/v1/disks/{request.DiskId}/backup-password", body, ct).ConfigureAwait(false);
        return await DeserializeAsync<SetBackupPasswordResponse>(response, ct).ConfigureAwait(false);
    }

    public async Task RenameDiskAsync(string diskId, string newName, CancellationToken ct = default)
    {
        ValidatePathSegment(diskId, nameof(diskId));
        // The reply is not read: the using disposes a success response, and any failure has
        // already been thrown by the retry loop.
        using var _ = await PatchAsync($"/api/v1/disks/{diskId}", new { name = newName }, ct).ConfigureAwait(false);
    }

    public async Task<DeleteDiskResponse> DeleteDiskAsync(string diskId, string accountPassword, string? totpCode = null, string? emailConfirmToken = null, CancellationToken ct = default)
    {
        ValidatePathSegment(diskId, nameof(diskId));
        var body = new { accountPassword, totpCode, emailConfirmToken };
        var response = await PostAsync($"/api/v1/disks/{diskId}/delete", body, ct).ConfigureAwait(false);
        return await DeserializeAsync<DeleteDiskResponse>(response, ct).ConfigureAwait(false);
    }

    public async Task ChangeMasterPasswordAsync(ChangeMasterPasswordRequest request, CancellationToken ct = default)
    {
        ValidatePathSegment(request.DiskId, nameof(request.DiskId));
        // This call uses PUT rather than POST, with the body built inline from the request's
        // password fields.
        using var _ = await PutAsync($"/api/v1/disks/{request.DiskId}/master-password", new
        {
            accountPassword = request.AccountPassword,
            currentMasterPassword = request.CurrentMasterPassword,
            newMasterPassword = request.NewMasterPassword,
            confirmNewMasterPassword = request.ConfirmNewMasterPassword
        }, ct).ConfigureAwait(false);
    }

    // -- ZK Password Flow -------------------------------------------------

    public async Task ChangeZkPasswordAsync(string diskId, ChangeZkPasswordRequest request, CancellationToken ct = default)
    {
        ValidatePathSegment(diskId, nameof(diskId));
        using var _ = await PostAsync($"/api/v1/disks/zk/{diskId}/change-password", request, ct).ConfigureAwait(false);
    }

    public async Task<ZkRecoveryBlobsResponse> GetZkRecoveryBlobsAsync(string diskId, CancellationToken ct = default)
    {
        ValidatePathSegment(diskId, nameof(diskId));
        var response = await GetAsync($"/api/v1/disks/zk/{diskId}/recovery", ct).ConfigureAwait(false);
        return await DeserializeAsync<ZkRecoveryBlobsResponse>(response, ct).ConfigureAwait(false);
    }

    public async Task RecoverZkDiskAsync(string diskId, RecoverZkDiskRequest request, CancellationToken ct = default)
    {
        ValidatePathSegment(diskId, nameof(diskId));
        using var _ = await PostAsync($"/api/v1/disks/zk/{diskId}/recovery", request, ct).ConfigureAwait(false);
    }

    public async Task RotateZkRecoveryKeyAsync(string diskId, RotateZkRecoveryKeyRequest request, CancellationToken ct = default)
    {
        ValidatePathSegment(diskId, nameof(diskId));
        using var _ = await PostAsync($"/api/v1/disks/zk/{diskId}/rotate-recovery-key", request, ct).ConfigureAwait(false);
    }

    public async Task MigrateToZkAsync(string diskId, MigrateToZkRequest request, CancellationToken ct = default)
    {
        ValidatePathSegment(diskId, nameof(diskId));
        using var _ = await PostAsync($"/api/v1/disks/zk/{diskId}/migrate", request, ct).ConfigureAwait(false);
    }

    public async Task SealOrgRecoveryAsync(string diskId, string authKeyHash, string orgRecoveryEncryptedDek, CancellationToken ct = default)
    {
        ValidatePathSegment(diskId, nameof(diskId));
        var body = new { authKeyHash, orgRecoveryEncryptedDek };
        using var _ = await PostAsync($"/api/v1/disks/zk/{diskId}/seal-org-recovery", body, ct).ConfigureAwait(false);
    }

    public async Task<OrgRecoveryKeyResponse?> GetOrgRecoveryKeyAsync(CancellationToken ct = default)
    {
        try
        {
            // Any VallaDorApiException becomes null, whether it comes from an error status,
            // exhausted retries or PARSE_ERROR, so callers see the same result in each of these
            // cases; cancellation and argument errors are not caught.
            var response = await GetAsync("/api/v1/org/recovery-key", ct).ConfigureAwait(false);
            return await DeserializeAsync<OrgRecoveryKeyResponse>(response, ct).ConfigureAwait(false);
        }
        catch (VallaDorApiException)
        {
            return null;
        }
    }

    // -- Auth lifecycle ---------------------------------------------------

    public async Task SignOutAsync(CancellationToken ct = default)
    {
        try
        {
            // The empty anonymous object serializes to {}, so the POST still carries a JSON body.
            using var _ = await PostAsync("/api/auth/sign-out", new { }, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Catching Exception also catches cancellation, so a cancelled sign-out is logged and
            // the method returns normally.
            _logger.LogWarning(ex, "Sign-out request failed (non-critical)");
        }
    }

    // -- Private helpers ------------------------------------------------------

    private async Task<HttpResponseMessage> GetAsync(string path, CancellationToken ct)
        => await SendWithRetryAsync(() => new HttpRequestMessage(HttpMethod.Get, path), ct).ConfigureAwait(false);

    /// <summary>
    /// Post, Patch and Put differ only in the HTTP verb they pass to SendJsonAsync.
    /// </summary>
    private async Task<HttpResponseMessage> PostAsync(string path, object body, CancellationToken ct)
        => await SendJsonAsync(HttpMethod.Post, path, body, ct).ConfigureAwait(false);

    private async Task<HttpResponseMessage> PatchAsync(string path, object body, CancellationToken ct)
        => await SendJsonAsync(HttpMethod.Patch, path, body, ct).ConfigureAwait(false);

    private async Task<HttpResponseMessage> PutAsync(string path, object body, CancellationToken ct)
        => await SendJsonAsync(HttpMethod.Put, path, body, ct).ConfigureAwait(false);

    private async Task<HttpResponseMessage> DeleteAsync(string path, object body, CancellationToken ct)
        => await SendJsonAsync(HttpMethod.Delete, path, body, ct).ConfigureAwait(false);

    private async Task<HttpResponseMessage> SendJsonAsync(HttpMethod method, string path, object body, CancellationToken ct)
    {
        // The body is serialized once, outside the factory, so every retry resends the same JSON
        // without serializing again.
        var json = JsonSerializer.Serialize(body, JsonDefaults.CamelCase);
        return await SendWithRetryAsync(() =>
        {
            // A fresh message is built for each attempt because HttpClient refuses to send the
            // same HttpRequestMessage twice.
            var request = new HttpRequestMessage(method, path);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            return request;
        }, ct).ConfigureAwait(false);
    }

    private async Task<HttpResponseMessage> SendWithRetryAsync(Func<HttpRequestMessage> requestFactory, CancellationToken ct)
    {
        int attempt = 0;
        while (attempt < _maxRetries)
        {
            // The using disposes the message at the end of each pass, including on continue,
            // before the next attempt builds a new one.
            using var request = requestFactory();
            var sw = Stopwatch.StartNew();
            HttpResponseMessage? response = null;

            try
            {
                response = await _http.SendAsync(request, ct).ConfigureAwait(false);
                sw.Stop();
                _logger.LogDebug("{Method} {Path} -> {Status} ({Elapsed}ms)",
                    request.Method, request.RequestUri, (int)response.StatusCode, sw.ElapsedMilliseconds);

                // A success response is handed to the caller, who must dispose it.
                if (response.IsSuccessStatusCode)
                    return response;

                var statusCode = response.StatusCode;
                // The body is read before disposal so it can feed the exception message if no
                // retry follows.
                var content = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                response.Dispose();
                response = null;

                // The second check blocks a retry on the last attempt: with _maxRetries 3,
                // attempts 0 and 1 may retry, and attempt 2 falls through to the throw.
                if (ApiErrorHandler.ShouldRetry(statusCode) && attempt < _maxRetries - 1)
                {
                    _logger.LogWarning("Retrying {Path} (attempt {Attempt}/{Max}) after {Status}",
                        request.RequestUri, attempt + 1, _maxRetries, (int)statusCode);
                    await Task.Delay(_retryDelay, ct).ConfigureAwait(false);
                    attempt++;
                    continue;
                }

                // The code falls back from error.code to the top-level code to "UNKNOWN"; the
                // message falls back from the nested message to the top-level one to the raw body
                // text.
                var error = ApiErrorHandler.ParseError(content);
                throw new VallaDorApiException(
                    statusCode,
                    error?.Error?.Code ?? error?.Code ?? "UNKNOWN",
                    error?.Error?.Message ?? error?.Message ?? content,
                    error?.RequestId);
            }
            catch (VallaDorApiException)
            {
                // The error built just above leaves the loop unchanged instead of being handled as
                // a network failure.
                throw;
            }
            catch (ObjectDisposedException)
            {
                throw;
            }
            catch (HttpRequestException ex)
            {
                response?.Dispose();
                _logger.LogWarning(ex, "Network error on {Path} (attempt {Attempt}/{Max})",
                    request.RequestUri, attempt + 1, _maxRetries);
                // Network failures are retried no matter what the status rules say. A timeout or
                // cancellation surfaces as TaskCanceledException, which none of these handlers
                // catch, so it ends the loop at once, even during Task.Delay.
                if (attempt < _maxRetries - 1)
                {
                    await Task.Delay(_retryDelay, ct).ConfigureAwait(false);
                    attempt++;
                    continue;
                }
                // Only the last network failure becomes a 503 NETWORK_ERROR, which carries the
                // underlying message.
                throw new VallaDorApiException(HttpStatusCode.ServiceUnavailable, "NETWORK_ERROR",
                    "Cannot connect to server: " + ex.Message);
            }
        }
        // This line is reached only when _maxRetries is zero or less: each pass inside the loop
        // either returns, throws, or continues with attempt still below _maxRetries. In that case
        // nothing is sent at all.
        throw new VallaDorApiException(HttpStatusCode.ServiceUnavailable, "NETWORK_ERROR", "Failed after maximum retries");
    }

    private async Task<T> DeserializeAsync<T>(HttpResponseMessage response, CancellationToken ct)
    {
        // The response is disposed even when parsing throws; malformed or empty JSON surfaces as
        // JsonException, not VallaDorApiException.
        using (response)
        {
            var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var result = JsonSerializer.Deserialize<T>(json, JsonDefaults.CamelCase);
            if (result is null)
            {
                throw new VallaDorApiException(HttpStatusCode.OK, "PARSE_ERROR",
                    "Failed to deserialize response");
            }
            return result;
        }
    }

    /// <summary>
    /// '/' would add a path segment, '?' and '#' would start a query or fragment, '&amp;' separates
    /// query values, '%' begins an escape, and backslash and NUL are refused as well.
    /// </summary>
    private static readonly System.Buffers.SearchValues<char> InvalidPathChars =
        System.Buffers.SearchValues.Create("/\\?#&%\0".AsSpan());

    private static string ValidatePathSegment(string value, string paramName)
    {
        // Null, empty or whitespace-only values throw before the character scan runs.
        ArgumentException.ThrowIfNullOrWhiteSpace(value, paramName);
        if (value.AsSpan().IndexOfAny(InvalidPathChars) >= 0)
        {
            throw new ArgumentException("Value contains invalid URL path characters", paramName);
        }
        return value;
    }
}
