using System.Globalization;
using System.Text;

namespace Deskfolio.Server.Api;

/// <summary>
/// Builds the CSV downloads: UTF-8, CRLF rows, RFC 4180 quoting. Dates are ISO yyyy-MM-dd and
/// money has two places in the invariant culture, so files read the same on every locale.
/// </summary>
public static class CsvExporter
{
    public static byte[] Build(IReadOnlyList<string> header, IEnumerable<string[]> records)
    {
        var csv = new StringBuilder();
        AppendRow(csv, header);
        foreach (var record in records)
        {
            AppendRow(csv, record);
        }

        return Encoding.UTF8.GetBytes(csv.ToString());
    }

    /// <summary>FileName("clients") gives "clients-20250314.csv" (UTC date).</summary>
    public static string FileName(string subject) => $"{subject}-{DateTime.UtcNow:yyyyMMdd}.csv";

    public static string FmtDate(DateTime? value) =>
        value?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty;

    public static string FmtDate(DateOnly value) => value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Stored timestamps are UTC already; they are written with a Z suffix.</summary>
    public static string FmtUtcDateTime(DateTime? value) =>
        value?.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) ?? string.Empty;

    public static string FmtMoney(decimal? value) => value?.ToString("F2", CultureInfo.InvariantCulture) ?? string.Empty;

    public static string FmtBool(bool value) => value ? "true" : "false";

    private static void AppendRow(StringBuilder csv, IReadOnlyList<string> fields)
    {
        for (var i = 0; i < fields.Count; i++)
        {
            if (i > 0)
            {
                csv.Append(',');
            }

            var field = fields[i] ?? string.Empty;
            // Commas, quotes and line breaks need the field quoted, with quotes doubled.
            csv.Append(field.IndexOfAny([',', '"', '\r', '\n']) >= 0
                ? "\"" + field.Replace("\"", "\"\"") + "\""
                : field);
        }

        csv.Append("\r\n");
    }
}
