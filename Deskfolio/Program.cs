/*
 * Starts a local server, opens a Photino desktop window on the server's address with its token in
 * the URL fragment, and runs until the window closes. Web links leaving the local server are sent
 * to the system browser. The server is stopped in the finally block whether startup succeeds or
 * fails.
 */
using Deskfolio.Server;
using System.Diagnostics;
using System.Reflection;
using Photino.NET;

public class Program
{
    private static async Task Main(string[] args)
    {
        RunningServer? server = null;
        try
        {
            // Assigned first so the finally block can still stop the server if a later step
            // throws.
            server = await ServerHost.StartAsync();
            // Browsers do not send the fragment in HTTP requests, so the token is absent from
            // request URLs the server receives.
            var appUri = new UriBuilder(server.BaseAddress)
            {
                Fragment = server.Token,
            }.Uri;

            Console.WriteLine($"Deskfolio server: {server.BaseAddress}");
            Console.WriteLine($"Data directory:   {server.DataDirectory}");
            Log($"started url={server.BaseAddress} data={server.DataDirectory} version={Version()}");

            var window = new PhotinoWindow()
                .SetTitle($"Deskfolio v{Version()}")
                .SetSize(1280, 860)
                .SetMinSize(940, 600)
                .Center()
                .Load(appUri);

            // Hand any new-window request for a web page off to the system browser instead of
            // ignoring it; other schemes, such as local files, are never launched.
            window.RegisterNewWindowRequestedHandler((_, e) =>
            {
                if (e.Uri.IsAbsoluteUri && (e.Uri.Scheme == Uri.UriSchemeHttp || e.Uri.Scheme == Uri.UriSchemeHttps))
                {
                    OpenExternal(e.Uri);
                }
            });
            // Loopback http(s) navigations, such as those to the local server, and non-http
            // schemes continue in the window; other web addresses are cancelled and opened
            // externally.
            window.RegisterNavigationStartingHandler((_, e) =>
            {
                if (e.Uri.IsAbsoluteUri &&
                    (e.Uri.Scheme == Uri.UriSchemeHttp || e.Uri.Scheme == Uri.UriSchemeHttps) &&
                    !e.Uri.IsLoopback)
                {
                    e.Cancel = true;
                    OpenExternal(e.Uri);
                }
            });

            // Run blocks until the window closes, and its return value becomes the process exit
            // code.
            Environment.ExitCode = new PhotinoApplication().Run(window);
        }
        catch (Exception ex)
        {
            await Console.Error.WriteLineAsync($"Deskfolio failed to start: {ex}");
            Log($"FAILED to start: {ex}");
            Environment.ExitCode = 1;
        }
        finally
        {
            if (server is not null)
            {
                await server.StopAsync();
            }
        }
    }

    internal static void Log(string message)
    {
        try
        {
            // Uses the default data directory rather than the server's, so failures before the
            // server exists can still be logged.
            var dir = ServerOptions.DefaultDataDirectory;
            Directory.CreateDirectory(dir);
            File.AppendAllText(
                Path.Combine(dir, "deskfolio.log"),
                $"{DateTime.UtcNow:O} {message}{Environment.NewLine}");
        }
        catch
        {
            // Diagnostics must never take the app down.
        }
    }

    /// <summary>
    /// Falls back to "dev" when the entry assembly or its informational version attribute is
    /// absent.
    /// </summary>
    internal static string Version() =>
        Assembly.GetEntryAssembly()?
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? "dev";

    internal static void OpenExternal(Uri uri)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
            }
            else
            {
                // The URL is one argument-list entry, so it reaches xdg-open as a single argument
                // without shell parsing.
                Process.Start(new ProcessStartInfo("xdg-open") { ArgumentList = { uri.ToString() } });
            }
        }
        catch
        {
            // Opening the system browser is best-effort.
        }
    }
}
