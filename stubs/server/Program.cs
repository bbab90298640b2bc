// STAND-IN: a small in-memory replacement for the VallaDor server, for running and testing the
// desktop program on this machine. It serves the REST API under /api, the WebSocket at /ws and a
// few /admin routes that only this stand-in has. All state lives in memory and ends with the process.
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using VallaDor.Desktop.Core.Models;

var builder = WebApplication.CreateBuilder(args);
builder.Configuration.AddEnvironmentVariables("STUB_");
var cfg = builder.Configuration;
var port = cfg.GetValue("Port", 5443);
var certPath = Path.GetFullPath(cfg["CertPath"] ?? Path.Combine(Path.GetTempPath(), "vallador-stub-cert.pem"));
var state = new StubState
{
    AccountPassword = cfg["AccountPassword"] ?? "account-pass",
    TwoFactor = cfg.GetValue("TwoFactor", false),
    Interval = cfg.GetValue("Interval", 5),
    CodeLifetime = TimeSpan.FromSeconds(cfg.GetValue("CodeLifetimeSeconds", 600)),
    Oaep = RSAEncryptionPadding.CreateOaep(new HashAlgorithmName((cfg["OaepHash"] ?? "SHA256").ToUpperInvariant())),
    OrgPublicKey = cfg["OrgPublicKey"],
    BaseUrl = $"https://localhost:{port}",
};

// A self-signed certificate for localhost; clients trust it through SSL_CERT_FILE.
using var certKey = RSA.Create(2048);
// The port in the subject keeps several stand-ins' certificates apart in one trust bundle.
var certReq = new CertificateRequest($"CN=VallaDor stub server {port}", certKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var san = new SubjectAlternativeNameBuilder();
san.AddDnsName("localhost");
san.AddIpAddress(IPAddress.Loopback);
certReq.CertificateExtensions.Add(san.Build());
certReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
using var selfSigned = certReq.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
var cert = X509CertificateLoader.LoadPkcs12(selfSigned.Export(X509ContentType.Pfx), null);
File.WriteAllText(certPath, selfSigned.ExportCertificatePem() + "\n");

builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, o => o.UseHttps(cert)));
var app = builder.Build();
app.UseWebSockets();

Console.WriteLine($"VallaDor stub server on {state.BaseUrl}");
Console.WriteLine($"Certificate (use as SSL_CERT_FILE): {certPath}");
Console.WriteLine($"Account password: {state.AccountPassword}; two-factor sign-in: {(state.TwoFactor ? "on, TOTP secret " + Totp.Base32(state.TotpSecret) : "off")}");

IResult Error(int status, string code, string message) => StubState.Err(status, code, message);

// Every /api/v1 call and sign-out needs a token this server issued.
app.Use(async (ctx, next) =>
{
    var path = ctx.Request.Path;
    if (path.StartsWithSegments("/api/v1") || path.StartsWithSegments("/api/auth/sign-out"))
    {
        var account = state.AccountFor(ctx.Request.Headers.Authorization.ToString());
        if (account is null)
        {
            await Error(401, "UNAUTHORIZED", "Missing or invalid bearer token").ExecuteAsync(ctx);
            return;
        }
        ctx.Items["account"] = account;
    }
    await next();
});

string Acct(HttpContext ctx) => (string)ctx.Items["account"]!;

// ── Device sign-in (RFC 8628) ─────────────────────────────────────────────
app.MapPost("/api/auth/device/code", () =>
{
    var code = state.NewDeviceCode();
    return Results.Json(new DeviceCodeResponse(code.DeviceCode, code.UserCode, $"{state.BaseUrl}/device",
        $"{state.BaseUrl}/device?user_code={code.UserCode}", (int)state.CodeLifetime.TotalSeconds, state.Interval));
});

app.MapPost("/api/auth/device/token", (JsonObject body) =>
{
    IResult Fail(string error, string description) =>
        Results.Json(new DeviceTokenResponse(null, null, null, error, description), statusCode: 400);
    lock (state)
    {
        var deviceCode = (string?)body["device_code"];
        if (deviceCode is null || !state.DeviceCodes.TryGetValue(deviceCode, out var code))
            return Fail("invalid_grant", "Unknown device code");
        var now = DateTimeOffset.UtcNow;
        if (now > code.Expires) return Fail("expired_token", "The device code has expired");
        var early = code.LastPoll is { } last && now - last < TimeSpan.FromSeconds(code.Interval) - TimeSpan.FromMilliseconds(500);
        code.LastPoll = now;
        if (early)
        {
            code.Interval += 5;
            return Fail("slow_down", "Polling too fast");
        }
        if (code.Denied) return Fail("access_denied", "The user denied the request");
        if (code.Account is null) return Fail("authorization_pending", "Waiting for the user");
        state.DeviceCodes.Remove(deviceCode);
        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        state.Tokens[token] = code.Account;
        // The response advertises an 86400-second lifetime, but this server never expires tokens.
        // A token stays valid in Tokens until sign-out or the admin revoke route removes it.
        // Lifetime handling on the client therefore cannot be exercised through expiry here.
        return Results.Json(new DeviceTokenResponse(token, "Bearer", 86400, null, null));
    }
});

// What the user's browser opens: approves the code, or denies it with deny=1.
app.MapGet("/device", (string? user_code, bool? deny, string? account) =>
{
    lock (state)
    {
        var code = state.DeviceCodes.Values.FirstOrDefault(c => c.UserCode == user_code);
        if (code is null || DateTimeOffset.UtcNow > code.Expires)
            return Results.Text("Unknown or expired code.", statusCode: 404);
        if (deny == true) code.Denied = true;
        else code.Account = account ?? "default";
        return Results.Text(deny == true ? "Sign-in denied." : "Device approved. You can return to VallaDor.");
    }
});

app.MapPost("/api/auth/sign-out", (HttpContext ctx) =>
{
    lock (state) state.Tokens.Remove(StubState.Bearer(ctx.Request.Headers.Authorization.ToString())!);
    return Results.Ok(new { });
});

// ── Account and devices ───────────────────────────────────────────────────
app.MapGet("/api/v1/account/profile", () => Results.Json(new ProfileResponse(state.TwoFactor)));

app.MapPost("/api/v1/devices", (HttpContext ctx, JsonObject body) =>
{
    var pem = (string?)body["publicKeyPem"];
    if (string.IsNullOrWhiteSpace(pem)) return Error(400, "VALIDATION_ERROR", "publicKeyPem is required");
    lock (state)
    {
        var existing = state.Devices.Values.FirstOrDefault(d => d.PublicKeyPem == pem);
        if (existing is not null && existing.Account != Acct(ctx))
            return Error(409, "DEVICE_ALREADY_REGISTERED", "This device is registered to another account");
        var device = existing ?? new StubDevice(Guid.NewGuid().ToString(), Acct(ctx), pem, (string?)body["deviceName"] ?? "", DateTimeOffset.UtcNow);
        state.Devices[device.Id] = device;
        return Results.Json(new RegisterDeviceResponse(new DeviceResponse(device.Id, device.Name, device.RegisteredAt)));
    }
});

app.MapGet("/api/v1/devices/{deviceId}/disks", (HttpContext ctx, string deviceId) =>
{
    lock (state)
        return Results.Json(state.DisksOf(Acct(ctx)).Where(d => d.DeviceIds.Contains(deviceId))
            .Select(d => new DeviceDiskInfo(d.Id, d.Name, d.IsLocked)).ToList());
});

// ── Disks ─────────────────────────────────────────────────────────────────
app.MapGet("/api/v1/disks", (HttpContext ctx) =>
{
    lock (state)
    {
        var online = state.Sockets.Any(s => s.Account == Acct(ctx));
        return Results.Json(state.DisksOf(Acct(ctx)).Select(d => new DiskInfo(d.Id, d.Name, d.IsLocked, d.LockedBy,
            d.MasterHash is not null || d.AuthKeyHash is not null, d.ShadowHash is not null || d.ShadowAuthKeyHash is not null,
            d.SizeBytes, null, online ? "online" : "offline", d.CreatedAt, d.DeviceIds.ToList(), d.Mode, d.KdfSalt, d.KdfParams)).ToList());
    }
});

app.MapPost("/api/v1/disks", (HttpContext ctx, CreateDiskRequest req) =>
{
    if (string.IsNullOrWhiteSpace(req.Name) || string.IsNullOrEmpty(req.MasterPassword))
        return Error(400, "VALIDATION_ERROR", "Name and master password are required");
    if (req.MasterPassword != req.ConfirmMasterPassword) return Error(400, "VALIDATION_ERROR", "Passwords do not match");
    lock (state)
    {
        if (state.DeviceOf(Acct(ctx), req.DeviceId) is not { } device) return Error(404, "DEVICE_NOT_FOUND", "Device not found");
        var disk = state.AddDisk(Acct(ctx), req.Name, device.Id);
        disk.MasterHash = StubState.Hash(req.MasterPassword);
        disk.DiskKey = StubState.NewDiskKey();
        return Results.Json(new CreateDiskResponse(new CreateDiskResult(disk.Id, disk.Name, disk.CreatedAt), state.WrapFor(device, disk.DiskKey)));
    }
});

app.MapPost("/api/v1/disks/{id}/key", (HttpContext ctx, string id, JsonObject body) =>
{
    lock (state)
    {
        if (state.Guard(Acct(ctx), id, (string?)body["deviceId"], out var disk, out var device) is { } refused) return refused;
        if (disk.Mode == "zero_knowledge") return Error(400, "ZK_DISK", "This disk uses zero-knowledge encryption");
        var password = (string?)body["diskPassword"] ?? "";
        var key = StubState.Verify(password, disk.MasterHash) ? disk.DiskKey
            : StubState.Verify(password, disk.ShadowHash) ? disk.ShadowDiskKey : null;
        if (key is null) return Error(403, "INVALID_PASSWORD", "Invalid disk password");
        disk.DeviceIds.Add(device.Id);
        return Results.Json(new GetDiskKeyResponse(state.WrapFor(device, key), []));
    }
});

app.MapPost("/api/v1/disks/{id}/backup-password", (HttpContext ctx, string id, JsonObject body) =>
{
    lock (state)
    {
        if (state.Guard(Acct(ctx), id, (string?)body["deviceId"], out var disk, out var device) is { } refused) return refused;
        if ((string?)body["accountPassword"] != state.AccountPassword) return Error(403, "INVALID_PASSWORD", "Invalid account password");
        if (!StubState.Verify((string?)body["masterPassword"] ?? "", disk.MasterHash)) return Error(403, "INVALID_PASSWORD", "Invalid master password");
        if ((string?)body["backupPassword"] is not { Length: > 0 } backup || backup != (string?)body["confirmBackupPassword"])
            return Error(400, "VALIDATION_ERROR", "Backup passwords do not match");
        disk.ShadowHash = StubState.Hash(backup);
        disk.ShadowDiskKey = StubState.NewDiskKey();
        return Results.Json(new SetBackupPasswordResponse(true, state.WrapFor(device, disk.ShadowDiskKey)));
    }
});

app.MapMethods("/api/v1/disks/{id}", ["PATCH"], (HttpContext ctx, string id, JsonObject body) =>
{
    lock (state)
    {
        if (state.DiskOf(Acct(ctx), id) is not { } disk) return Error(404, "DISK_NOT_FOUND", "Disk not found");
        disk.Name = (string?)body["name"] ?? disk.Name;
        return Results.Ok(new { });
    }
});

app.MapPut("/api/v1/disks/{id}/master-password", (HttpContext ctx, string id, ChangeMasterPasswordRequest req) =>
{
    lock (state)
    {
        if (state.DiskOf(Acct(ctx), id) is not { } disk) return Error(404, "DISK_NOT_FOUND", "Disk not found");
        if (req.AccountPassword != state.AccountPassword) return Error(403, "INVALID_PASSWORD", "Invalid account password");
        if (!StubState.Verify(req.CurrentMasterPassword, disk.MasterHash)) return Error(403, "INVALID_PASSWORD", "Invalid master password");
        if (req.NewMasterPassword != req.ConfirmNewMasterPassword) return Error(400, "VALIDATION_ERROR", "Passwords do not match");
        disk.MasterHash = StubState.Hash(req.NewMasterPassword);
        return Results.Ok(new { });
    }
});

app.MapPost("/api/v1/disks/{id}/delete", (HttpContext ctx, string id, JsonObject body) =>
{
    lock (state)
    {
        if (state.DiskOf(Acct(ctx), id) is not { } disk) return Error(404, "DISK_NOT_FOUND", "Disk not found");
        if ((string?)body["accountPassword"] != state.AccountPassword) return Error(403, "INVALID_PASSWORD", "Invalid account password");
        if (state.TwoFactor)
        {
            if (!Totp.Verify(state.TotpSecret, (string?)body["totpCode"])) return Error(403, "INVALID_TOTP", "Invalid two-factor code");
        }
        else if ((string?)body["emailConfirmToken"] is not { } emailed)
        {
            // No email is sent, although the response below says one was. The six-digit code,
            // zero-padded by D6 (for example 4821 becomes "004821"), is printed to the console for
            // the tester to copy. It is kept on the disk until a later call supplies it as
            // emailConfirmToken.
            disk.EmailCode = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
            Console.WriteLine($"[email] Confirmation code for deleting '{disk.Name}': {disk.EmailCode}");
            return Results.Json(new DeleteDiskResponse("email_sent", "A confirmation code was sent to your email"));
        }
        else if (disk.EmailCode is null || emailed != disk.EmailCode)
            return Error(403, "INVALID_CODE", "Invalid confirmation code");
        state.Disks.Remove(id);
        return Results.Json(new DeleteDiskResponse("deleted"));
    }
});

// ── Zero-knowledge disks ──────────────────────────────────────────────────
app.MapPost("/api/v1/disks/zk", (HttpContext ctx, CreateZkDiskRequest req) =>
{
    lock (state)
    {
        if (state.DeviceOf(Acct(ctx), req.DeviceId) is not { } device) return Error(404, "DEVICE_NOT_FOUND", "Device not found");
        var disk = state.AddDisk(Acct(ctx), req.Name, device.Id);
        disk.Mode = "zero_knowledge";
        disk.SetZk(req.AuthKeyHash, req.EncryptedDek, req.KdfSalt, req.KdfParams);
        disk.EncryptedDiskKey = req.EncryptedDiskKey;
        disk.RecoveryEncryptedDek = req.RecoveryEncryptedDek;
        disk.OrgRecoveryEncryptedDek = req.OrgRecoveryEncryptedDek;
        return Results.Json(new CreateZkDiskResponse(new CreateDiskResult(disk.Id, disk.Name, disk.CreatedAt)));
    }
});

app.MapPost("/api/v1/disks/zk/{id}/key", (HttpContext ctx, string id, GetZkDiskKeyRequest req) =>
{
    lock (state)
    {
        if (state.Guard(Acct(ctx), id, req.DeviceId, out var disk, out var device) is { } refused) return refused;
        if (disk.Mode != "zero_knowledge") return Error(400, "NOT_ZK_DISK", "This disk is not in zero-knowledge mode");
        disk.DeviceIds.Add(device.Id);
        if (req.AuthKeyHash == disk.AuthKeyHash)
            return Results.Json(new GetZkDiskKeyResponse(disk.EncryptedDek!, disk.EncryptedDiskKey, disk.KdfSalt!, disk.KdfParams!, disk.OrgRecoveryEncryptedDek is not null, []));
        if (disk.ShadowAuthKeyHash is not null && req.AuthKeyHash == disk.ShadowAuthKeyHash)
            return Results.Json(new GetZkDiskKeyResponse(disk.ShadowEncryptedDek!, disk.ShadowEncryptedDiskKey, disk.KdfSalt!, disk.KdfParams!, disk.OrgRecoveryEncryptedDek is not null, []));
        return Error(403, "INVALID_PASSWORD", "Invalid disk password");
    }
});

app.MapPost("/api/v1/disks/zk/{id}/change-password", (HttpContext ctx, string id, ChangeZkPasswordRequest req) =>
    state.WithZkDisk(Acct(ctx), id, req.CurrentAuthKeyHash, disk => disk.SetZk(req.NewAuthKeyHash, req.NewEncryptedDek, req.NewKdfSalt, req.NewKdfParams)) ?? Results.Ok(new { }));

app.MapGet("/api/v1/disks/zk/{id}/recovery", (HttpContext ctx, string id) =>
{
    lock (state)
    {
        if (state.DiskOf(Acct(ctx), id) is not { Mode: "zero_knowledge" } disk) return Error(404, "DISK_NOT_FOUND", "Zero-knowledge disk not found");
        return Results.Json(new ZkRecoveryBlobsResponse(disk.RecoveryEncryptedDek!, disk.EncryptedDiskKey));
    }
});

// The recovery key proves itself by decrypting the recovery blob on the client; the old password is gone.
app.MapPost("/api/v1/disks/zk/{id}/recovery", (HttpContext ctx, string id, RecoverZkDiskRequest req) =>
    state.WithZkDisk(Acct(ctx), id, null, disk =>
    {
        disk.SetZk(req.NewAuthKeyHash, req.NewEncryptedDek, req.NewKdfSalt, req.NewKdfParams);
        disk.RecoveryEncryptedDek = req.NewRecoveryEncryptedDek;
        disk.OrgRecoveryEncryptedDek = req.OrgRecoveryEncryptedDek ?? disk.OrgRecoveryEncryptedDek;
    }) ?? Results.Ok(new { }));

app.MapPost("/api/v1/disks/zk/{id}/rotate-recovery-key", (HttpContext ctx, string id, RotateZkRecoveryKeyRequest req) =>
    state.WithZkDisk(Acct(ctx), id, req.AuthKeyHash, disk => disk.RecoveryEncryptedDek = req.NewRecoveryEncryptedDek) ?? Results.Ok(new { }));

app.MapPost("/api/v1/disks/zk/{id}/seal-org-recovery", (HttpContext ctx, string id, JsonObject body) =>
    state.WithZkDisk(Acct(ctx), id, (string?)body["authKeyHash"] ?? "", disk => disk.OrgRecoveryEncryptedDek = (string?)body["orgRecoveryEncryptedDek"]) ?? Results.Ok(new { }));

app.MapPost("/api/v1/disks/zk/{id}/migrate", (HttpContext ctx, string id, MigrateToZkRequest req) =>
{
    lock (state)
    {
        if (state.DiskOf(Acct(ctx), id) is not { } disk) return Error(404, "DISK_NOT_FOUND", "Disk not found");
        if (disk.Mode == "zero_knowledge") return Error(400, "ALREADY_ZK", "The disk is already in zero-knowledge mode");
        if (!StubState.Verify(req.CurrentMasterPassword, disk.MasterHash)) return Error(403, "INVALID_PASSWORD", "Invalid master password");
        disk.Mode = "zero_knowledge";
        disk.SetZk(req.AuthKeyHash, req.EncryptedDek, req.KdfSalt, req.KdfParams);
        disk.EncryptedDiskKey = req.EncryptedDiskKey;
        disk.RecoveryEncryptedDek = req.RecoveryEncryptedDek;
        disk.OrgRecoveryEncryptedDek = req.OrgRecoveryEncryptedDek;
        (disk.ShadowAuthKeyHash, disk.ShadowEncryptedDek, disk.ShadowEncryptedDiskKey) = (req.ShadowAuthKeyHash, req.ShadowEncryptedDek, req.ShadowEncryptedDiskKey);
        (disk.MasterHash, disk.DiskKey, disk.ShadowHash, disk.ShadowDiskKey) = (null, null, null, null);
        return Results.Ok(new { });
    }
});

app.MapGet("/api/v1/org/recovery-key", () => state.OrgPublicKey is null
    ? Error(404, "NOT_FOUND", "No recovery organisation is configured")
    : Results.Json(new OrgRecoveryKeyResponse(state.OrgPublicKey, DateTimeOffset.UtcNow)));

// ── WebSocket ─────────────────────────────────────────────────────────────
app.Map("/ws", async ctx =>
{
    if (!ctx.WebSockets.IsWebSocketRequest)
    {
        ctx.Response.StatusCode = 400;
        return;
    }
    var token = StubState.Bearer(ctx.Request.Headers.Authorization.ToString());
    var account = state.AccountFor(ctx.Request.Headers.Authorization.ToString());
    using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
    if (account is null)
    {
        await ws.CloseAsync((WebSocketCloseStatus)4401, "Unauthorized", CancellationToken.None);
        return;
    }
    var socket = new StubSocket(ws, account, token!);
    lock (state) state.Sockets.Add(socket);
    try
    {
        await socket.SendAsync(new { @event = "connected" });
        var buffer = new byte[64 * 1024];
        while (ws.State == WebSocketState.Open)
        {
            var result = await ws.ReceiveAsync(buffer, ctx.RequestAborted);
            if (result.MessageType == WebSocketMessageType.Close) break;
            var msg = JsonNode.Parse(Encoding.UTF8.GetString(buffer, 0, result.Count));
            var type = (string?)msg?["type"];
            if (type == "ping")
            {
                List<string> locked;
                lock (state)
                {
                    foreach (var (diskId, size) in msg!["diskSizes"]?.AsObject() ?? [])
                        if (state.DiskOf(account, diskId) is { } d) d.SizeBytes = (long?)size ?? 0;
                    locked = (msg["diskIds"]?.AsArray() ?? []).Select(n => (string?)n).OfType<string>()
                        .Where(id => state.DiskOf(account, id)?.IsLocked == true).ToList();
                }
                await socket.SendAsync(new { type = "pong", lockedDiskIds = locked });
            }
            else
            {
                Console.WriteLine($"[ws] {type} received for command {(string?)msg?["commandId"]}");
            }
        }
    }
    catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
    {
    }
    finally
    {
        lock (state) state.Sockets.Remove(socket);
    }
});

// ── Administrator actions (this stand-in only) ────────────────────────────
app.MapPost("/admin/disks/{id}/lock", (string id) => state.SetDiskLock(id, true));
app.MapPost("/admin/disks/{id}/unlock", (string id) => state.SetDiskLock(id, false));
app.MapPost("/admin/devices/{id}/lock", (string id) => state.SetDeviceLock(id, true));
app.MapPost("/admin/devices/{id}/unlock", (string id) => state.SetDeviceLock(id, false));
app.MapPost("/admin/tokens/revoke", async (string token) =>
{
    List<StubSocket> sockets;
    lock (state)
    {
        state.Tokens.Remove(token);
        sockets = state.Sockets.Where(s => s.Token == token).ToList();
    }
    foreach (var s in sockets) await s.CloseAsync(4401, "Token revoked");
    return Results.Ok(new { revoked = token });
});
// Drops every WebSocket connection as a network failure would (not an auth close), to exercise reconnects.
app.MapPost("/admin/connections/drop", async () =>
{
    List<StubSocket> sockets;
    lock (state) sockets = state.Sockets.ToList();
    foreach (var s in sockets) await s.CloseAsync((int)WebSocketCloseStatus.InternalServerError, "Dropped");
    return Results.Ok(new { dropped = sockets.Count });
});
app.MapPost("/admin/events/{name}", async (string name, string? account) =>
{
    var sent = await state.BroadcastAsync(account ?? "default", name, null);
    return Results.Ok(new { sent });
});

app.Run();

sealed record StubDevice(string Id, string Account, string PublicKeyPem, string Name, DateTimeOffset RegisteredAt)
{
    public bool Locked { get; set; }
}

sealed class DeviceCodeEntry(string deviceCode, string userCode, DateTimeOffset expires, int interval)
{
    public string DeviceCode { get; } = deviceCode;
    public string UserCode { get; } = userCode;
    public DateTimeOffset Expires { get; } = expires;
    public int Interval { get; set; } = interval;
    public DateTimeOffset? LastPoll { get; set; }
    public string? Account { get; set; }
    public bool Denied { get; set; }
}

sealed class StubDisk(string id, string account, string name)
{
    public string Id { get; } = id;
    public string Account { get; } = account;
    public string Name { get; set; } = name;
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
    public HashSet<string> DeviceIds { get; } = [];
    public string Mode { get; set; } = "managed";
    public bool IsLocked { get; set; }
    public string? LockedBy { get; set; }
    public long SizeBytes { get; set; }
    public string? EmailCode { get; set; }
    // managed
    public string? MasterHash { get; set; }
    public string? DiskKey { get; set; }
    public string? ShadowHash { get; set; }
    public string? ShadowDiskKey { get; set; }
    // zero-knowledge
    public string? AuthKeyHash { get; set; }
    public string? EncryptedDek { get; set; }
    public string? EncryptedDiskKey { get; set; }
    public string? KdfSalt { get; set; }
    public KdfParamsDto? KdfParams { get; set; }
    public string? RecoveryEncryptedDek { get; set; }
    public string? OrgRecoveryEncryptedDek { get; set; }
    public string? ShadowAuthKeyHash { get; set; }
    public string? ShadowEncryptedDek { get; set; }
    public string? ShadowEncryptedDiskKey { get; set; }

    public void SetZk(string authKeyHash, string encryptedDek, string kdfSalt, KdfParamsDto kdfParams) =>
        (AuthKeyHash, EncryptedDek, KdfSalt, KdfParams) = (authKeyHash, encryptedDek, kdfSalt, kdfParams);
}

sealed class StubSocket(WebSocket ws, string account, string token)
{
    private readonly SemaphoreSlim _send = new(1, 1);
    public string Account { get; } = account;
    public string Token { get; } = token;

    public async Task SendAsync(object message)
    {
        await _send.WaitAsync();
        try
        {
            if (ws.State == WebSocketState.Open)
                await ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        finally { _send.Release(); }
    }

    public async Task CloseAsync(int code, string reason)
    {
        await _send.WaitAsync();
        try { await ws.CloseOutputAsync((WebSocketCloseStatus)code, reason, CancellationToken.None); }
        catch (WebSocketException) { }
        finally { _send.Release(); }
    }
}

sealed class StubState
{
    public required string AccountPassword { get; init; }
    public required bool TwoFactor { get; init; }
    public required int Interval { get; init; }
    public required TimeSpan CodeLifetime { get; init; }
    public required RSAEncryptionPadding Oaep { get; init; }
    public required string? OrgPublicKey { get; init; }
    public required string BaseUrl { get; init; }
    public byte[] TotpSecret { get; } = RandomNumberGenerator.GetBytes(20);
    public Dictionary<string, DeviceCodeEntry> DeviceCodes { get; } = new();
    public Dictionary<string, string> Tokens { get; } = new();
    public Dictionary<string, StubDevice> Devices { get; } = new();
    public Dictionary<string, StubDisk> Disks { get; } = new();
    public List<StubSocket> Sockets { get; } = new();

    public static string? Bearer(string header) =>
        header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : null;

    public string? AccountFor(string authorization)
    {
        lock (this) return Bearer(authorization) is { } t && Tokens.TryGetValue(t, out var a) ? a : null;
    }

    public DeviceCodeEntry NewDeviceCode()
    {
        const string letters = "BCDFGHJKLMNPQRSTVWXZ";
        var user = string.Create(9, 0, (span, _) =>
        {
            for (var i = 0; i < span.Length; i++) span[i] = i == 4 ? '-' : letters[RandomNumberGenerator.GetInt32(letters.Length)];
        });
        var code = new DeviceCodeEntry(Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(20)), user, DateTimeOffset.UtcNow + CodeLifetime, Interval);
        lock (this) DeviceCodes[code.DeviceCode] = code;
        return code;
    }

    public IEnumerable<StubDisk> DisksOf(string account) => Disks.Values.Where(d => d.Account == account).OrderBy(d => d.CreatedAt);

    public StubDisk? DiskOf(string account, string id) => Disks.TryGetValue(id, out var d) && d.Account == account ? d : null;

    public StubDevice? DeviceOf(string account, string? id) =>
        id is not null && Devices.TryGetValue(id, out var d) && d.Account == account ? d : null;

    public StubDisk AddDisk(string account, string name, string deviceId)
    {
        var disk = new StubDisk(Guid.NewGuid().ToString(), account, name);
        disk.DeviceIds.Add(deviceId);
        Disks[disk.Id] = disk;
        return disk;
    }

    /// <summary>Refuses a key request for an unknown disk or device, a locked device or an administrator-locked disk.</summary>
    public IResult? Guard(string account, string id, string? deviceId, out StubDisk disk, out StubDevice device)
    {
        disk = DiskOf(account, id)!;
        device = DeviceOf(account, deviceId)!;
        if (disk is null) return Err(404, "DISK_NOT_FOUND", "Disk not found");
        if (device is null) return Err(404, "DEVICE_NOT_FOUND", "Device not found");
        if (device.Locked) return Err(403, "DEVICE_LOCKED", "This device has been locked by an administrator");
        if (disk.IsLocked) return Err(403, "DISK_LOCKED", "This disk has been locked by an administrator");
        return null;
    }

    public IResult? WithZkDisk(string account, string id, string? authKeyHash, Action<StubDisk> update)
    {
        lock (this)
        {
            if (DiskOf(account, id) is not { Mode: "zero_knowledge" } disk) return Err(404, "DISK_NOT_FOUND", "Zero-knowledge disk not found");
            if (authKeyHash is not null && authKeyHash != disk.AuthKeyHash) return Err(403, "INVALID_PASSWORD", "Invalid disk password");
            update(disk);
            return null;
        }
    }

    /// <summary>The error envelope: the detail, a request id, and the code and message again at the top.</summary>
    public static IResult Err(int status, string code, string message) =>
        Results.Json(new { error = new { code, message }, requestId = Guid.NewGuid().ToString("N"), code, message }, statusCode: status);

    /// <summary>The disk key encrypted to the device's RSA public key.</summary>
    public string WrapFor(StubDevice device, string diskKey)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(device.PublicKeyPem);
        return Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(diskKey), Oaep));
    }

    /// <summary>Eight groups of six digits, each a random 16-bit value times 11.</summary>
    public static string NewDiskKey() =>
        string.Join('-', Enumerable.Range(0, 8).Select(_ => (RandomNumberGenerator.GetInt32(65536) * 11).ToString("D6")));

    public static string Hash(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        return Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(password, salt, 10_000, HashAlgorithmName.SHA256, 32));
    }

    public static bool Verify(string password, string? stored)
    {
        if (stored?.Split(':') is not [var salt, var hash]) return false;
        var actual = Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(salt), 10_000, HashAlgorithmName.SHA256, 32);
        return CryptographicOperations.FixedTimeEquals(actual, Convert.FromBase64String(hash));
    }

    public async Task<int> BroadcastAsync(string account, string name, string? diskId)
    {
        List<StubSocket> targets;
        lock (this) targets = Sockets.Where(s => s.Account == account).ToList();
        var message = new
        {
            @event = name,
            data = diskId is null ? null : new { diskId },
            commandId = Guid.NewGuid().ToString("N"),
        };
        foreach (var s in targets) await s.SendAsync(message);
        Console.WriteLine($"[admin] {name}{(diskId is null ? "" : " " + diskId)} sent to {targets.Count} connection(s)");
        return targets.Count;
    }

    public async Task<IResult> SetDiskLock(string id, bool locked)
    {
        string account;
        lock (this)
        {
            if (!Disks.TryGetValue(id, out var disk)) return Err(404, "DISK_NOT_FOUND", "Disk not found");
            (disk.IsLocked, disk.LockedBy, account) = (locked, locked ? "admin" : null, disk.Account);
        }
        var sent = await BroadcastAsync(account, locked ? "admin_disk_locked" : "admin_disk_unlocked", id);
        return Results.Ok(new { sent });
    }

    public async Task<IResult> SetDeviceLock(string id, bool locked)
    {
        string account;
        lock (this)
        {
            if (!Devices.TryGetValue(id, out var device)) return Err(404, "DEVICE_NOT_FOUND", "Device not found");
            device.Locked = locked;
            account = device.Account;
        }
        var sent = await BroadcastAsync(account, locked ? "emergency_lock" : "unlock", null);
        return Results.Ok(new { sent });
    }
}

/// <summary>RFC 6238 time-based one-time codes: HMAC-SHA1, 30-second steps, six digits.</summary>
static class Totp
{
    public static string Code(byte[] secret, long step)
    {
        var counter = BitConverter.GetBytes(step);
        if (BitConverter.IsLittleEndian) Array.Reverse(counter);
        var hash = HMACSHA1.HashData(secret, counter);
        var offset = hash[^1] & 0x0f;
        var value = ((hash[offset] & 0x7f) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
        return (value % 1_000_000).ToString("D6");
    }

    /// <summary>Accepts the current step and one on either side, for clock drift.</summary>
    public static bool Verify(byte[] secret, string? code)
    {
        var step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
        return code is { Length: 6 } && Enumerable.Range(-1, 3).Any(d => Code(secret, step + d) == code);
    }

    /// <summary>
    /// The output has no '=' padding, unlike the padded form in RFC 4648. It takes 5 bits at a
    /// time, and the last group is filled with zero bits when the input runs out. For the 20-byte
    /// TOTP secret, the 160 bits make exactly 32 characters, so no padding would be needed in that
    /// case anyway.
    /// </summary>
    public static string Base32(byte[] data)
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var sb = new StringBuilder();
        for (int bit = 0; bit < data.Length * 8; bit += 5)
        {
            var index = 0;
            for (int i = 0; i < 5; i++)
            {
                var b = bit + i;
                index = (index << 1) | (b < data.Length * 8 ? (data[b / 8] >> (7 - b % 8)) & 1 : 0);
            }
            sb.Append(alphabet[index]);
        }
        return sb.ToString();
    }
}
