using System.Diagnostics;

namespace Deskfolio.Server.Services;

/// <summary>
/// Production opener of a mailto: URI — hands it to the shell via UseShellExecute
/// so Windows picks the user's default mail client. "Cannot find 'mailto:...'"
/// from the shell just means no client is configured or reachable, so every
/// failure mode is treated as "couldn't open" rather than an exception.
/// </summary>
public sealed class ProcessMailLauncher : IMailLauncher
{
    public bool TryOpenMailto(string mailtoUri)
    {
        // Only an absolute mailto: URI is ever passed to the shell; anything else returns false
        // without starting a process.
        if (!Uri.TryCreate(mailtoUri, UriKind.Absolute, out var uri)
            || !uri.Scheme.Equals("mailto", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            // UseShellExecute lets the OS resolve the mailto scheme to a handler instead of
            // treating the string as an executable path.
            Process.Start(new ProcessStartInfo(mailtoUri) { UseShellExecute = true });
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
