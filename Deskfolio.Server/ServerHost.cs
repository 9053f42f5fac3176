using System.Security.Cryptography;
using Deskfolio.Server.Api;
using Deskfolio.Server.Data;
using Deskfolio.Server.Services;
using Microsoft.EntityFrameworkCore;

namespace Deskfolio.Server;

public sealed class ServerOptions
{
    /// <summary>The "Deskfolio" folder under the user's local application data.</summary>
    public static string DefaultDataDirectory =>
        Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Deskfolio");

    public string DataDirectory { get; set; } = DefaultDataDirectory;
}

/// <summary>
/// A started server: where it listens, the token every /api call must carry, and its data folder.
/// </summary>
public sealed class RunningServer(WebApplication app, Uri baseAddress, string token, string dataDirectory)
{
    public Uri BaseAddress { get; } = baseAddress;

    public string Token { get; } = token;

    public string DataDirectory { get; } = dataDirectory;

    /// <summary>Stops the server and frees its port.</summary>
    public async Task StopAsync()
    {
        await app.StopAsync();
        await app.DisposeAsync();
    }
}

/// <summary>
/// Starts the local API on loopback for the desktop window.
/// </summary>
public static class ServerHost
{
    public const string TokenHeader = "X-Deskfolio-Token";

    public static async Task<RunningServer> StartAsync(ServerOptions? options = null)
    {
        options ??= new ServerOptions();
        Directory.CreateDirectory(options.DataDirectory);
        // A fresh token each start; the page gets it in the window address's fragment.
        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));

        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the system pick a free port on loopback only.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        // The window's console shows warnings and errors only, not every request and query.
        builder.Logging.SetMinimumLevel(LogLevel.Warning);

        var services = builder.Services;
        services.AddDbContext<DeskfolioDbContext>(db =>
            db.UseSqlite($"Data Source={Path.Combine(options.DataDirectory, "deskfolio.db")}"));
        services.AddSingleton(new AppPaths(options.DataDirectory));
        services.AddScoped<NumberingService>();
        services.AddScoped<DocumentService>();
        services.AddScoped<DemoDataService>();
        services.AddScoped<ReportService>();
        services.AddScoped<DocumentPdfService>();
        services.AddScoped<DocumentEmailService>();
        services.AddSingleton<IEntitlementService, LocalFileEntitlementService>();
        services.AddSingleton<IMailLauncher, ProcessMailLauncher>();
        services.AddSingleton<IDesktopFileOpener, ProcessDesktopFileOpener>();

        var app = builder.Build();

        using (var scope = app.Services.CreateScope())
        {
            await scope.ServiceProvider.GetRequiredService<DeskfolioDbContext>().Database.EnsureCreatedAsync();
        }

        // Business-rule violations keep the status they carry, with the message as { error }.
        app.Use(async (context, next) =>
        {
            try
            {
                await next(context);
            }
            catch (DomainException ex)
            {
                context.Response.StatusCode = ex.StatusCode;
                await context.Response.WriteAsJsonAsync(new { error = ex.Message });
            }
        });

        app.Use(async (context, next) =>
        {
            if (context.Request.Path.StartsWithSegments("/api")
                && context.Request.Headers[TokenHeader] != token)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                await context.Response.WriteAsJsonAsync(new { error = "Missing or wrong API token." });
                return;
            }

            await next(context);
        });

        app.MapGet("/", () => Results.Stream(
            typeof(ServerHost).Assembly.GetManifestResourceStream("index.html")!, "text/html; charset=utf-8"));
        app.RegisterApi();
        app.MapBusinessProfileEndpoints();
        app.MapReportEndpoints();

        await app.StartAsync();

        // Once started, Urls holds the address really bound, with the port the system picked.
        return new RunningServer(app, new Uri(app.Urls.First()), token, options.DataDirectory);
    }
}
