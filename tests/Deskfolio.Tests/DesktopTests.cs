/*
 * Runs the built desktop program and a headless browser as separate processes against the server.
 * The first test starts the program under a throwaway home folder and reads the window address
 * from its output. It then calls the server with the token from that address, stops the program
 * with a termination signal and checks its log. ProgramPath finds the built program by walking up
 * from the test output. The second test serves demo data from an in-process server and checks the
 * table the page renders.
 */
using System.Diagnostics;
using System.Net;
using System.Text.RegularExpressions;
using Deskfolio.Server;

namespace Deskfolio.Tests;

/// <summary>The desktop program run as a user runs it, and the page its window shows.</summary>
public class DesktopTests
{
    [Fact]
    public async Task Program_starts_the_server_shows_the_window_and_stops_on_close()
    {
        var home = Directory.CreateTempSubdirectory("deskfolio-home-").FullName;
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(ProgramPath());
        start.Environment["HOME"] = home;
        // With XDG_DATA_HOME removed, the data folder ends up under the temporary HOME in
        // .local/share, which is where the log check below looks for it.
        start.Environment.Remove("XDG_DATA_HOME");
        using var program = Process.Start(start)!;
        try
        {
            // The window line carries the full address, token fragment included.
            string? line;
            // If the output ends without a Window line, line is null. The match on an empty string
            // then yields an empty value and the Uri constructor throws, so the test fails and the
            // finally block still cleans up.
            while ((line = await program.StandardOutput.ReadLineAsync()) is not null && !line.StartsWith("Window "))
            {
            }

            var address = new Uri(Regex.Match(line ?? "", @"http://127\.0\.0\.1:\d+/#\w+").Value);
            using var http = new HttpClient { BaseAddress = address };
            // The start page is fetched without the token header and must still load. The API call
            // after it needs the token taken from the fragment.
            Assert.Contains("/api/documents", await http.GetStringAsync("/"));
            http.DefaultRequestHeaders.Add(ServerHost.TokenHeader, address.Fragment.TrimStart('#'));
            Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("/api/documents")).StatusCode);

            // SIGTERM stands in for closing the window. The program must then exit with code 0
            // within 30 seconds, or the wait throws.
            Process.Start("kill", ["-TERM", program.Id.ToString()]).WaitForExit();
            await program.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token);
            Assert.Equal(0, program.ExitCode);
            // The log must record the bound address without its token fragment, followed by the
            // data folder under the temporary home.
            var log = await File.ReadAllTextAsync(Path.Combine(home, ".local", "share", "Deskfolio", "deskfolio.log"));
            Assert.Contains($" started url={address.GetLeftPart(UriPartial.Authority)}/ data={Path.Combine(home, ".local", "share", "Deskfolio")}", log);
        }
        finally
        {
            if (!program.HasExited)
            {
                program.Kill();
            }

            Directory.Delete(home, recursive: true);
        }
    }

    [Fact]
    public async Task Page_lists_the_documents_through_the_api()
    {
        await using var t = await TestServer.StartAsync();
        await t.Send(HttpMethod.Post, "/api/demo/load");
        var profile = Directory.CreateTempSubdirectory("deskfolio-chromium-").FullName;
        try
        {
            var start = new ProcessStartInfo("chromium") { RedirectStandardOutput = true, RedirectStandardError = true };
            // A fresh profile folder keeps each run separate. The five-second virtual time budget
            // gives the page's scripts time to fetch documents through the API before the DOM is
            // printed.
            foreach (var arg in new[]
                     {
                         "--headless", "--no-sandbox", "--disable-gpu", $"--user-data-dir={profile}",
                         "--virtual-time-budget=5000", "--dump-dom", $"{t.Server.BaseAddress}#{t.Server.Token}",
                     })
            {
                start.ArgumentList.Add(arg);
            }

            using var chromium = Process.Start(start)!;
            var dom = await chromium.StandardOutput.ReadToEndAsync();
            await chromium.WaitForExitAsync();

            // Eleven rows shows that every demo invoice and estimate reached the table.
            Assert.Equal(11, Regex.Matches(dom, "<tr><td>(INV|EST)-").Count);
            Assert.Contains("<td>Estimate</td><td>Marisol Vega</td><td>Sent</td>", dom);
            Assert.Contains("<td>Invoice</td><td>Priya Raman</td><td>Paid</td><td class=\"money\">$1500.00</td><td class=\"money\">$0.00</td>", dom);
        }
        finally
        {
            Directory.Delete(profile, recursive: true);
        }
    }

    /// <summary>The program as the solution built it, beside these tests in the same configuration.</summary>
    private static string ProgramPath()
    {
        // Trimming the trailing separator makes Name the last folder and Parent the configuration
        // folder. The walk up throws if no folder above holds the solution file.
        var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var root = output;
        while (!File.Exists(Path.Combine(root.FullName, "Deskfolio.slnx")))
        {
            root = root.Parent!;
        }

        return Path.Combine(root.FullName, "Deskfolio", "bin", output.Parent!.Name, output.Name, "Deskfolio.dll");
    }
}
