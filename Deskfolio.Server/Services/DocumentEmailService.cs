using System.Globalization;
using Deskfolio.Server.Data;
using Deskfolio.Server.Models;
using Microsoft.EntityFrameworkCore;

namespace Deskfolio.Server.Services;

/// <summary>
/// Prepares a document for email without sending anything: renders the
/// invoice/estimate PDF to the app's pdfs folder and, when possible, opens a
/// pre-filled mailto draft addressed to the client.
///
/// The user's own mail client does the actual send. If no client handles
/// mailto: on the machine, the result reports
/// <see cref="MailClientResult"/> as not opened.
/// </summary>
public sealed class DocumentEmailService
{
    private readonly DeskfolioDbContext _db;
    private readonly DocumentPdfService _pdf;
    private readonly AppPaths _paths;
    private readonly IMailLauncher _mail;
    private readonly IDesktopFileOpener _fileOpener;

    public DocumentEmailService(
        DeskfolioDbContext db,
        DocumentPdfService pdf,
        AppPaths paths,
        IMailLauncher launcher,
        IDesktopFileOpener fileOpener)
    {
        _db = db;
        _pdf = pdf;
        _paths = paths;
        _mail = launcher;
        _fileOpener = fileOpener;
    }

    /// <summary>
    /// Renders the PDF into the pdfs folder, tries to open that folder with
    /// the file selected, and returns the draft an email would use, without
    /// opening a mail client.
    /// </summary>
    public async Task<EmailPrepareResult> PrepareAsync(
        int documentId,
        string? template,
        CancellationToken cancellationToken = default)
    {
        var document = await LoadDocumentAsync(documentId, cancellationToken);
        var email = RequireClientEmail(document);

        var (bytes, fileName) = await _pdf.RenderAsync(documentId, template, cancellationToken);
        // Creating the folder first keeps the write from failing on a first run; this does nothing
        // when the folder already exists.
        Directory.CreateDirectory(_paths.PdfDirectory);
        var filePath = Path.Combine(_paths.PdfDirectory, fileName);
        // A file with the same name is overwritten.
        await File.WriteAllBytesAsync(filePath, bytes, cancellationToken);

        var (subject, body) = Compose(document);
        // A failed folder open does not throw; the message still gives the full path.
        bool folderOpened = _fileOpener.TryOpenFolderWithSelection(filePath);
        string folderMessage = folderOpened
            ? "PDF saved and the folder is open with the file selected — drag it into your email.\n" + filePath
            : "PDF saved. Open this folder and drag the file into your email:\n" + filePath;
        // The stored address may carry spaces, so it is trimmed here and again in BuildMailto.
        return new EmailPrepareResult(filePath, email.Trim(), subject, body, folderOpened, folderMessage);
    }

    /// <summary>
    /// Opens the user's mail client with a pre-filled draft to <c>mailto:</c>
    /// the client's email. The PDF is NOT attached — mailto: cannot attach
    /// files, so the user attaches it by hand.
    /// </summary>
    public async Task<MailClientResult> OpenMailClientAsync(
        int documentId,
        CancellationToken cancellationToken = default)
    {
        var document = await LoadDocumentAsync(documentId, cancellationToken);
        var email = RequireClientEmail(document);
        var (subject, body) = Compose(document);

        var url = BuildMailto(email, subject, body);
        bool launched = _mail.TryOpenMailto(url);
        string message = launched
            ? $"Mail client opened for {email.Trim()}. Attach the PDF from the folder Deskfolio opened — mailto cannot attach files."
            : "No mail client detected. Use your web mail instead: the PDF is in the folder Deskfolio opened.";
        return new MailClientResult(launched, message);
    }

    /// <summary>Loads the document (with its client) or throws NotFound.</summary>
    private async Task<Document> LoadDocumentAsync(int id, CancellationToken ct)
    {
        // Include is needed so Client arrives with the document; RequireClientEmail reads its
        // Email. No tracking, since nothing here is saved.
        var document = await _db.Documents.AsNoTracking()
            .Include(d => d.Client)
            .FirstOrDefaultAsync(d => d.Id == id, ct);
        return document ?? throw DomainException.NotFound($"Document {id} not found.");
    }

    private static string RequireClientEmail(Document document)
    {
        var email = document.Client?.Email;
        // A blank or whitespace-only address is rejected before any PDF is rendered or any mail
        // client is started.
        if (string.IsNullOrWhiteSpace(email))
        {
            throw DomainException.BadRequest(
                "This client has no email address. Add one on the client record, or use Download PDF and attach it manually.");
        }

        return email;
    }

    private static (string Subject, string Body) Compose(Document document)
    {
        // Any type other than Invoice is labelled Estimate.
        var kind = document.Type == DocumentType.Invoice ? "Invoice" : "Estimate";
        var subject = $"{kind} {document.Number}";
        var body =
            $"Please find {kind.ToLowerInvariant()} {document.Number} " +
            $"(total {document.CurrencySymbol}{document.Total.ToString("N2", CultureInfo.InvariantCulture)}) attached.";
        return (subject, body);
    }

    /// <summary>
    /// Each part is escaped separately, so a space, '&amp;' or '?' in the subject or body cannot
    /// end that parameter early or start a new one. The address keeps its '@' literal, since
    /// Uri refuses a mailto: whose '@' is escaped.
    /// </summary>
    private static string BuildMailto(string email, string subject, string body) =>
        "mailto:" + Uri.EscapeDataString(email.Trim()).Replace("%40", "@")
        + "?subject=" + Uri.EscapeDataString(subject)
        + "&body=" + Uri.EscapeDataString(body);
}
