// Stand-in for the Photino.NET window host, which is not rebuilt here: the served package lacks
// PhotinoApplication and the handler registrations Deskfolio calls, and its native library needs
// a newer glibc. The "window" prints its title, size and address (open that address in a
// browser) and stays open until Ctrl+C or SIGTERM closes it.
using System.Runtime.InteropServices;

namespace Photino.NET;

public sealed class NewWindowRequestedEventArgs(Uri uri) : EventArgs
{
    public Uri Uri { get; } = uri;
}

public sealed class NavigationStartingEventArgs(Uri uri) : EventArgs
{
    public Uri Uri { get; } = uri;

    public bool Cancel { get; set; }
}

public sealed class PhotinoWindow
{
    internal string Title { get; private set; } = string.Empty;
    internal (int Width, int Height) Size { get; private set; }
    internal Uri? StartUri { get; private set; }
    internal EventHandler<NewWindowRequestedEventArgs>? NewWindowRequested { get; private set; }
    internal EventHandler<NavigationStartingEventArgs>? NavigationStarting { get; private set; }

    public PhotinoWindow SetTitle(string title)
    {
        Title = title;
        return this;
    }

    public PhotinoWindow SetSize(int width, int height)
    {
        Size = (width, height);
        return this;
    }

    public PhotinoWindow SetMinSize(int width, int height) => this;

    public PhotinoWindow Center() => this;

    public PhotinoWindow Load(Uri uri)
    {
        StartUri = uri;
        return this;
    }

    public PhotinoWindow RegisterNewWindowRequestedHandler(EventHandler<NewWindowRequestedEventArgs> handler)
    {
        NewWindowRequested += handler;
        return this;
    }

    public PhotinoWindow RegisterNavigationStartingHandler(EventHandler<NavigationStartingEventArgs> handler)
    {
        NavigationStarting += handler;
        return this;
    }
}

public sealed class PhotinoApplication
{
    /// <summary>Shows the window and returns its exit code once it is closed.</summary>
    public int Run(PhotinoWindow window)
    {
        Console.WriteLine($"Window \"{window.Title}\" {window.Size.Width}x{window.Size.Height}: {window.StartUri}");
        Console.WriteLine("Press Ctrl+C to close the window.");

        using var closed = new ManualResetEventSlim();
        void Close(PosixSignalContext context)
        {
            context.Cancel = true;
            closed.Set();
        }

        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Close);
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Close);
        closed.Wait();
        return 0;
    }
}
