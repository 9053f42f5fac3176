namespace Deskfolio.Server.Services;

public interface IDesktopFileOpener
{
    // Returns true if a platform-specific "show in folder" was attempted.
    bool TryOpenFolderWithSelection(string filePath);

    // Opens the file using the OS default application.
    bool TryOpenFile(string filePath);
}
