/*
 * Starts a real server in the test process on its own temporary data folder and gives the tests
 * shared helpers around it. Every request passes through Send, which asserts the expected status
 * and puts the method, URL, status and body into the failure message. The other readers and the
 * fixture builders all go through Send and the public API. DisposeAsync must run, normally through
 * await using, to stop the server and delete its folder.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Deskfolio.Server;
using Deskfolio.Server.Api;
using Deskfolio.Server.Models;
using UglyToad.PdfPig;

namespace Deskfolio.Tests;

/// <summary>
/// A server started as the desktop program starts it, on a throwaway data folder, with an
/// HttpClient that sends the start's token.
/// </summary>
public sealed class TestServer : IAsyncDisposable
{
    public static readonly DateTime IssueDate = new(2025, 3, 3);

    private TestServer(RunningServer server)
    {
        Server = server;
        Http = new HttpClient { BaseAddress = server.BaseAddress };
        // Every request from this client carries the token, so tests reach the guarded API without
        // adding it per call.
        Http.DefaultRequestHeaders.Add(ServerHost.TokenHeader, server.Token);
    }

    public RunningServer Server { get; }

    public HttpClient Http { get; }

    public static async Task<TestServer> StartAsync() =>
        new(await ServerHost.StartAsync(new ServerOptions
        {
            DataDirectory = Directory.CreateTempSubdirectory("deskfolio-test-").FullName,
        }));

    public async Task<HttpResponseMessage> Send(
        HttpMethod method, string url, object? body = null, HttpStatusCode expected = HttpStatusCode.OK)
    {
        // A null body sends no content at all, rather than a JSON null.
        using var request = new HttpRequestMessage(method, url) { Content = body is null ? null : JsonContent.Create(body) };
        var response = await Http.SendAsync(request);
        Assert.True(response.StatusCode == expected,
            $"{method} {url}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return response;
    }

    public async Task<T> Json<T>(
        HttpMethod method, string url, object? body = null, HttpStatusCode expected = HttpStatusCode.OK) =>
        (await (await Send(method, url, body, expected)).Content.ReadFromJsonAsync<T>())!;

    public Task<T> Get<T>(string url) => Json<T>(HttpMethod.Get, url);

    /// <summary>Sends a request that must fail with this status, and returns its error text.</summary>
    public async Task<string> Error(HttpMethod method, string url, object? body, HttpStatusCode expected) =>
        (await Json<JsonElement>(method, url, body, expected)).GetProperty("error").GetString()!;

    public async Task<string> Text(string url) => await (await Send(HttpMethod.Get, url)).Content.ReadAsStringAsync();

    /// <summary>The words of every page, separated by single spaces.</summary>
    public async Task<string> PdfText(string url)
    {
        using var pdf = PdfDocument.Open(await (await Send(HttpMethod.Get, url)).Content.ReadAsByteArrayAsync());
        // Words from all pages are joined by single spaces, so a label and its amount read as one
        // phrase, such as Subtotal followed by its figure.
        return string.Join(" ", pdf.GetPages().SelectMany(p => p.GetWords()).Select(w => w.Text));
    }

    /// <summary>
    /// The client always gets terms of 30 and no tax rate, and gets an email address unless null is
    /// passed.
    /// </summary>
    public Task<ClientDto> CreateClient(string name = "Devin Okafor", string? company = null, string? email = "devin@example.com") =>
        Json<ClientDto>(HttpMethod.Post, "/api/clients",
            new ClientCommand(name, company, null, null, email, null, null, 30, null), HttpStatusCode.Created);

    public Task<DocumentDetailDto> CreateDraft(int clientId, DocumentType type, params LineItemCommand[] lines) =>
        Json<DocumentDetailDto>(HttpMethod.Post, "/api/documents",
            new CreateDocumentCommand(type, clientId, IssueDate, null, null, null, DiscountKind.None, 0m, [.. lines]),
            HttpStatusCode.Created);

    /// <summary>A draft invoice with one line of the given amount, marked sent.</summary>
    public async Task<DocumentDetailDto> CreateSentInvoice(int clientId, decimal amount)
    {
        var draft = await CreateDraft(clientId, DocumentType.Invoice, new LineItemCommand("Work", 1m, amount, 0m));
        return await Json<DocumentDetailDto>(HttpMethod.Post, $"/api/documents/{draft.Id}/sent");
    }

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        // The data folder is deleted only after the server has stopped and released its files; if
        // StopAsync throws, the folder stays.
        await Server.StopAsync();
        Directory.Delete(Server.DataDirectory, recursive: true);
    }
}
