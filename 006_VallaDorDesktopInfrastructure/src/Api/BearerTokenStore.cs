namespace VallaDor.Desktop.Infrastructure.Api;

/// <summary>
/// The current bearer token, shared by every HTTP handler instance.
/// </summary>
public sealed class BearerTokenStore
{
    private volatile string? _token;

    public string? Token => _token;

    public void SetToken(string token) => _token = token;

    public void ClearToken() => _token = null;
}
