/*
 * Result records for preparing an email and opening the mail client, each with a user-facing
 * message.
 */
namespace Deskfolio.Server.Services;

public sealed record EmailPrepareResult(
    string FilePath,
    string To,
    string Subject,
    string Body,
    bool FolderOpened,
    string Message);

public sealed record MailClientResult(bool Opened, string Message);
