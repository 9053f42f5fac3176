namespace Deskfolio.Server.Services;

/// <summary>
/// Where the workspace keeps its files: the database, license.json and saved PDFs.
/// </summary>
public sealed class AppPaths(string dataDirectory)
{
    public string DataDirectory { get; } = dataDirectory;

    /// <summary>PDFs saved for email live in the "pdfs" folder of the data directory.</summary>
    public string PdfDirectory => Path.Combine(DataDirectory, "pdfs");
}
