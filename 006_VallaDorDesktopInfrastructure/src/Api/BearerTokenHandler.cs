using System.Net.Http.Headers;

namespace VallaDor.Desktop.Infrastructure.Api;

/// <summary>
/// Adds the stored bearer token, when there is one, to every outgoing request.
/// </summary>
public sealed class BearerTokenHandler : DelegatingHandler
{
    private readonly BearerTokenStore _store;

    public BearerTokenHandler(BearerTokenStore store) => _store = store;

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (_store.Token is { } token)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return base.SendAsync(request, cancellationToken);
    }
}
