/*
 * Opens absolute http or https addresses with the shell's default handler. Any rejected address or
 * failed start returns false rather than throwing.
 */
using System.Diagnostics;
using VallaDor.Desktop.Core.Interfaces;

namespace VallaDor.Desktop.Infrastructure.Platform;

public sealed class BrowserLauncher : IBrowserLauncher
{
    public bool TryOpen(string url)
    {
        // The scheme check rejects addresses such as file: or mailto: before anything reaches the
        // shell.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
            return false;

        try
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
