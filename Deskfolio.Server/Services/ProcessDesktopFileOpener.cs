/*
 * Reports success as a bool: true once a process has started, false when there is no directory or
 * starting the process throws.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Deskfolio.Server.Services;

/// <summary>
/// Opens files and folders in the desktop shell: Explorer on Windows, xdg-open elsewhere.
/// </summary>
public sealed class ProcessDesktopFileOpener : IDesktopFileOpener
{
    public bool TryOpenFolderWithSelection(string filePath)
    {
        try
        {
            // The path is wrapped in quotes so that paths containing spaces still reach Explorer's
            // select switch whole.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"/select,\"{filePath}\"",
                    UseShellExecute = true,
                });
                return true;
            }

            // Elsewhere only the containing folder opens, with no selection; a bare file name has
            // no directory and returns false.
            var directory = Path.GetDirectoryName(filePath);
            if (string.IsNullOrEmpty(directory))
            {
                return false;
            }

            // ArgumentList passes the directory as one argument, with no shell parsing.
            Process.Start(new ProcessStartInfo
            {
                FileName = "xdg-open",
                ArgumentList = { directory },
                UseShellExecute = false,
            });
            return true;
        }
        catch (Exception)
        {
            // A missing xdg-open or any other start failure becomes false.
            return false;
        }
    }

    public bool TryOpenFile(string filePath)
    {
        try
        {
            // Shell execute hands the path to the system's default handler for that file type.
            Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
