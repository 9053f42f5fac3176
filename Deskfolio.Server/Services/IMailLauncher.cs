namespace Deskfolio.Server.Services;

public interface IMailLauncher
{
    // Opens a mailto: URI using the OS default handler.
    bool TryOpenMailto(string mailtoUri);
}
