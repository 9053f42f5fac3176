/*
 * Wraps caller-built HTML in a Letter-size page under the business letterhead, and prints HTML to
 * PDF by running chromium as a child process. BuildReportHtml escapes the title, the business name
 * and the header lines, but it inserts contentHtml unchanged, so callers must escape their own
 * text with Esc first. GetPdfService returns a new ChromiumPdfService on each call. Its
 * RenderHtmlToPdf works only inside a temporary folder that it creates and deletes.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using Deskfolio.Server.Models;

namespace Deskfolio.Server.Api.Pdf;

/// <summary>
/// HTML report pages under the business letterhead, printed to PDF by headless Chromium.
/// </summary>
public static class DocumentRenderer
{
    /// <summary>Escapes free text for HTML content and attribute values.</summary>
    public static string Esc(string text) => WebUtility.HtmlEncode(text);

    public static string BuildReportHtml(string title, string contentHtml, BusinessProfile? profile, DateTime date)
    {
        // Same fallback as the document PDFs when no profile has been saved.
        var businessName = string.IsNullOrWhiteSpace(profile?.BusinessName) ? "Your Business" : profile.BusinessName;
        // Email and phone are joined with a middle dot and blanks are dropped. With only a phone,
        // the result is just the phone; with neither, it is an empty string, which the filter
        // below then discards.
        var contact = string.Join(" · ", new[] { profile?.ContactEmail, profile?.ContactPhone }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
        var headerLines = new[] { profile?.Address, contact }
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => $"<div class=\"business-line\">{Esc(s!)}</div>");

        // CSS braces are doubled because this is an interpolated string. The date uses the
        // invariant culture, so the month abbreviation does not follow the server's culture. The
        // pre-line rule keeps the line breaks in a multi-line address.
        return $@"<!DOCTYPE html>
<html>
<head>
<meta charset=""utf-8"">
<title>{Esc(title)}</title>
<style>
@page {{ size: Letter; margin: 54pt; }}
body {{ font-family: sans-serif; font-size: 10pt; color: #212121; }}
* {{ print-color-adjust: exact; -webkit-print-color-adjust: exact; }}
header {{ display: flex; justify-content: space-between; border-bottom: 1pt solid #000; padding-bottom: 8pt; margin-bottom: 16pt; }}
.business-name {{ font-size: 17pt; font-weight: bold; }}
.business-line {{ font-size: 8.5pt; white-space: pre-line; }}
.title {{ font-size: 16pt; font-weight: bold; text-align: right; }}
h1 {{ font-size: 13pt; }}
table {{ width: 100%; border-collapse: collapse; }}
.meta th {{ background: #000; color: #fff; text-align: left; padding: 4pt; }}
.meta td {{ border-bottom: 0.5pt solid #bdbdbd; padding: 4pt; }}
.cell-right, .meta th.cell-right {{ text-align: right; }}
.totals {{ width: auto; margin: 12pt 0 0 auto; }}
.totals td {{ padding: 4pt 8pt; text-align: right; }}
.total td {{ font-weight: bold; border-top: 1pt solid #000; }}
</style>
</head>
<body>
<header>
<div><div class=""business-name"">{Esc(businessName)}</div>{string.Concat(headerLines)}</div>
<div><div class=""title"">{Esc(title)}</div><div class=""cell-right"">{date.ToString("dd MMM yyyy", CultureInfo.InvariantCulture)}</div></div>
</header>
{contentHtml}
</body>
</html>";
    }

    public static ChromiumPdfService GetPdfService() => new();
}

/// <summary>
/// Prints an HTML page to PDF with Debian's headless chromium, in a throwaway folder and profile.
/// </summary>
public sealed class ChromiumPdfService
{
    public byte[] RenderHtmlToPdf(string html)
    {
        // Each call gets its own folder, so concurrent renders never share the page, the PDF or
        // chromium's profile directory.
        var work = Directory.CreateTempSubdirectory("deskfolio-pdf-");
        try
        {
            var page = Path.Combine(work.FullName, "page.html");
            var pdf = Path.Combine(work.FullName, "page.pdf");
            File.WriteAllText(page, html);

            var start = new ProcessStartInfo("chromium")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (var arg in new[]
                     {
                         "--headless", "--no-sandbox", "--disable-gpu", "--no-pdf-header-footer",
                         $"--user-data-dir={Path.Combine(work.FullName, "profile")}",
                         $"--print-to-pdf={pdf}", new Uri(page).AbsoluteUri,
                     })
            {
                start.ArgumentList.Add(arg);
            }

            using var process = Process.Start(start)!;
            // Both pipes are read asynchronously before waiting, so chromium cannot stall on a
            // full output buffer while this thread waits for it to exit.
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            process.WaitForExit();
            // A zero exit code is not enough on its own; the PDF file must also exist. The
            // captured output goes into the exception message.
            if (process.ExitCode != 0 || !File.Exists(pdf))
            {
                throw new InvalidOperationException($"chromium could not print the report: {stderr.Result}{stdout.Result}");
            }

            return File.ReadAllBytes(pdf);
        }
        finally
        {
            // The folder is removed whether chromium succeeded, failed or the check above threw.
            work.Delete(recursive: true);
        }
    }
}
