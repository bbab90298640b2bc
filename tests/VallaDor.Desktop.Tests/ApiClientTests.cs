/*
 * Exercises VallaDorApiClient through a real HttpClient whose pipeline is BearerTokenHandler over
 * QueueHandler, which replays scripted replies and records each request and body. Client sets
 * three attempts with no delay, so the tests can assert request counts. Server errors and network
 * failures are retried up to that budget, while client errors are mapped from the error envelope
 * after one request. Device-flow replies are parsed, path segments are validated before sending,
 * and a malformed websocket message must not throw.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using VallaDor.Desktop.Core.Configuration;
using VallaDor.Desktop.Core.Exceptions;
using VallaDor.Desktop.Infrastructure.Api;
using VallaDor.Desktop.Infrastructure.WebSocket;

namespace VallaDor.Desktop.Tests;

public class ApiClientTests
{
    /// <summary>Answers each request with the next queued reply and records what was sent.</summary>
    private sealed class QueueHandler(params Func<HttpRequestMessage, HttpResponseMessage>[] replies) : HttpMessageHandler
    {
        /// <summary>
        /// Requests and Bodies grow together, one entry per call, so the same index in each refers
        /// to the same request.
        /// </summary>
        public readonly List<HttpRequestMessage> Requests = new();
        public readonly List<string?> Bodies = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Requests.Add(request);
            // The body is read before replying, so POST payloads can still be checked after the
            // call has finished.
            Bodies.Add(request.Content?.ReadAsStringAsync(ct).Result);
            // Replies are used in order, and the last one repeats once they run out. With one
            // reply and three attempts, Requests.Count goes 1, 2, 3, and Math.Min clamps each to
            // 1, so index 0 is used every time.
            return Task.FromResult(replies[Math.Min(Requests.Count, replies.Length) - 1](request));
        }
    }

    private static Func<HttpRequestMessage, HttpResponseMessage> Reply(HttpStatusCode status, string json = "{}") =>
        _ => new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    private static (VallaDorApiClient, QueueHandler, BearerTokenStore) Client(params Func<HttpRequestMessage, HttpResponseMessage>[] replies)
    {
        var handler = new QueueHandler(replies);
        var store = new BearerTokenStore();
        var http = new HttpClient(new BearerTokenHandler(store) { InnerHandler = handler }) { BaseAddress = new Uri("https://localhost:1/") };
        // MaxRetries of 3 gives the three requests per call that the tests count, and the zero
        // delay keeps them from waiting.
        var options = Options.Create(new VallaDorRetryOptions { MaxRetries = 3, RetryDelaySeconds = 0 });
        return (new VallaDorApiClient(http, store, options, NullLogger<VallaDorApiClient>.Instance), handler, store);
    }

    [Fact]
    public async Task ServerErrors_AreRetriedUpToTheAttemptBudget()
    {
        // Two server errors followed by success: the third attempt returns the profile.
        var (client, handler, _) = Client(Reply(HttpStatusCode.ServiceUnavailable), Reply(HttpStatusCode.BadGateway),
            Reply(HttpStatusCode.OK, """{"twoFactorEnabled":true}"""));
        Assert.True((await client.GetProfileAsync()).TwoFactorEnabled);
        Assert.Equal(3, handler.Requests.Count);

        (client, handler, _) = Client(Reply(HttpStatusCode.InternalServerError, """{"code":"BOOM","message":"down"}"""));
        var ex = await Assert.ThrowsAsync<VallaDorApiException>(() => client.GetDisksAsync());
        Assert.Equal(("BOOM", 3), (ex.ErrorCode, handler.Requests.Count));
    }

    [Fact]
    public async Task ClientErrors_MapTheEnvelopeWithoutRetrying()
    {
        // A 409 is not retried, and the nested error envelope supplies the code, the message and
        // the requestId.
        var (client, handler, _) = Client(Reply(HttpStatusCode.Conflict,
            """{"error":{"code":"DEVICE_ALREADY_REGISTERED","message":"Already registered"},"requestId":"r1"}"""));
        var ex = await Assert.ThrowsAsync<VallaDorApiException>(() => client.RegisterDeviceAsync("pem", "host"));
        Assert.Equal(("DEVICE_ALREADY_REGISTERED", "Already registered", "r1"), (ex.ErrorCode, ex.Message, ex.RequestId));
        Assert.Single(handler.Requests);

        (client, _, _) = Client(Reply(HttpStatusCode.Unauthorized, "not json"));
        ex = await Assert.ThrowsAsync<VallaDorApiException>(() => client.GetDisksAsync());
        Assert.True(ex.IsAuthExpired);
        Assert.Equal(("UNKNOWN", "not json"), (ex.ErrorCode, ex.Message));
    }

    [Fact]
    public async Task NetworkFailures_EndAsNetworkError()
    {
        // Every attempt throws, and the call ends as a 503 NETWORK_ERROR after three requests.
        var (client, handler, _) = Client(_ => throw new HttpRequestException("refused"));
        var ex = await Assert.ThrowsAsync<VallaDorApiException>(() => client.GetDisksAsync());
        Assert.Equal((HttpStatusCode.ServiceUnavailable, "NETWORK_ERROR", 3), (ex.StatusCode, ex.ErrorCode, handler.Requests.Count));
    }

    [Fact]
    public async Task BearerToken_IsSentUntilCleared()
    {
        var (client, handler, _) = Client(Reply(HttpStatusCode.OK, "[]"));
        client.SetBearerToken("tok");
        await client.GetDisksAsync();
        client.ClearBearerToken();
        await client.GetDisksAsync();
        Assert.Equal("Bearer tok", handler.Requests[0].Headers.Authorization?.ToString());
        Assert.Null(handler.Requests[1].Headers.Authorization);
    }

    [Fact]
    public async Task DeviceFlow_ReadsRfc8628Replies()
    {
        // One reply per call: the device code, then a slow_down error, then the token.
        var (client, handler, _) = Client(
            Reply(HttpStatusCode.OK, """{"device_code":"dc","user_code":"ABCD-EFGH","verification_uri":"https://x/device","expires_in":600,"interval":5}"""),
            Reply(HttpStatusCode.BadRequest, """{"error":"slow_down","error_description":"Too fast"}"""),
            Reply(HttpStatusCode.OK, """{"access_token":"tok","token_type":"Bearer","expires_in":3600}"""));
        var code = await client.RequestDeviceCodeAsync();
        // The reply has no complete verification URI, so VerificationUriComplete stays null.
        Assert.Equal(("dc", "ABCD-EFGH", 5, null), (code.DeviceCode, code.UserCode, code.Interval, code.VerificationUriComplete));
        var pending = await client.PollDeviceTokenAsync("dc");
        Assert.Equal(("slow_down", "Too fast", null), (pending.Error, pending.ErrorDescription, pending.AccessToken));
        Assert.Equal("tok", (await client.PollDeviceTokenAsync("dc")).AccessToken);
        // Bodies[1] is the first poll, which must carry the device code as a snake_case JSON
        // field.
        Assert.Contains("\"device_code\":\"dc\"", handler.Bodies[1]);
    }

    [Fact]
    public async Task OrgRecoveryKey_IsNullWhenTheServerHasNone()
    {
        var (client, _, _) = Client(Reply(HttpStatusCode.NotFound, """{"code":"NOT_FOUND","message":"none"}"""));
        // A 404 means there is no key, so the call returns null instead of throwing.
        Assert.Null(await client.GetOrgRecoveryKeyAsync());
    }

    [Fact]
    public async Task PathSegments_AreValidatedBeforeSending()
    {
        var (client, handler, _) = Client(Reply(HttpStatusCode.OK));
        // A traversal segment as the disk id is rejected with ArgumentException before any request
        // reaches the handler.
        await Assert.ThrowsAsync<ArgumentException>(() => client.GetDiskKeyAsync("../admin", "pw", "dev"));
        Assert.Empty(handler.Requests);
    }

    [Fact]
    public void WebSocketMessage_WithANumericType_IsLoggedNotThrownToTheReceiveLoop()
    {
        var client = new VallaDorWebSocketClient("wss://localhost:1", NullLogger<VallaDorWebSocketClient>.Instance);
        Assert.Null(Record.Exception(() => client.HandleMessage("""{"type":1}""")));
    }
}
