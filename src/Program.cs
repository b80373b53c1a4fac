/*
 * Launches the local engine executable as a child process on a loopback port, polls its health
 * endpoint until it answers, then exposes a JSON client bound to that origin. DesktopWebHost owns
 * the process and creates its DesktopSidecar only after a successful health check, so Sidecar is
 * null before StartAsync completes and again after Dispose. Each DesktopSidecar method builds a
 * path under api/, escaping the book id, and goes through SendAsync. SendAsync serializes bodies
 * in snake_case and turns non-success answers into exceptions. The two records are read from
 * engine answers with those same JSON options.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;

namespace MOWrite.Desktop;

/// <summary>
/// Filled by ReadBookAsync, whose snake_case options match a JSON key such as target_chapters to
/// TargetChapters.
/// </summary>
internal sealed record BookSummary(
    string Id,
    string Title,
    string Subtitle,
    string Form,
    string Mode,
    int TargetChapters,
    int TotalWordsTarget,
    int ChapterWordsTarget);

/// <summary>
/// Filled by ReadDraftAsync; its Revision is the value callers pass back to SaveDraftAsync.
/// </summary>
internal sealed record DraftDocument(
    string BookId,
    int No,
    string Text,
    bool Exists,
    string Revision,
    string Source = "draft");

/// <summary>
/// Starts the local writing engine (engine/wenshu under the base directory) on a free loopback
/// port and hands back its origin. Dispose ends the engine and its process tree.
/// </summary>
internal sealed class DesktopWebHost(string baseDirectory) : IDisposable
{
    /// <summary>
    /// Null until StartAsync launches the engine, and null again after Dispose, which also makes a
    /// second Dispose call do nothing.
    /// </summary>
    private Process? _engine;

    public DesktopSidecar? Sidecar { get; private set; }

    public async Task<Uri> StartAsync(CancellationToken cancellationToken)
    {
        // Port 0 lets the system pick a free port; it is released again for the engine to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // Without an extension, so Process.Start finds wenshu.exe on Windows and wenshu elsewhere.
        var executable = Path.Combine(baseDirectory, "engine", "wenshu");
        if (!File.Exists(executable) && !File.Exists(executable + ".exe"))
            throw new FileNotFoundException("找不到本机写作引擎：" + executable);
        // The engine's working directory is its own folder, and the chosen port reaches it as
        // "--port N".
        _engine = Process.Start(new ProcessStartInfo(executable)
        {
            ArgumentList = { "--port", port.ToString() },
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(executable)!,
        })!;
        var origin = new Uri($"http://127.0.0.1:{port}/");
        // Each probe gives up after 2 seconds, and the loop probes every 200 ms. It ends when the
        // engine answers with success, exits on its own, or passes the 30-second deadline.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            if (_engine.HasExited)
                throw new InvalidOperationException($"本机写作引擎启动后退出（代码 {_engine.ExitCode}）。");
            // Refused connections and per-probe timeouts are ignored while the engine starts. A
            // non-success status also leads to another probe. Cancellation through the caller's
            // token is not caught.
            try
            {
                using var health = await http.GetAsync(new Uri(origin, "api/health"), cancellationToken);
                if (health.IsSuccessStatusCode) break;
            }
            catch (Exception error) when (error is HttpRequestException
                || (error is TaskCanceledException && !cancellationToken.IsCancellationRequested))
            {
            }
            // The deadline is checked only after a probe, so the wait can run past 30 seconds by
            // up to one probe timeout.
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("本机写作引擎 30 秒内没有响应。");
            await Task.Delay(200, cancellationToken);
        }
        // The client exists only once the health endpoint has answered with success.
        Sidecar = new DesktopSidecar(origin);
        return origin;
    }

    public void Dispose()
    {
        if (_engine is null) return;
        if (!_engine.HasExited)
        {
            // Child processes of the engine are ended too. After 5 seconds the wait stops and the
            // handle is released even if the process is still running.
            _engine.Kill(entireProcessTree: true);
            _engine.WaitForExit(5000);
        }
        _engine.Dispose();
        _engine = null;
        Sidecar = null;
    }
}

/// <summary>
/// JSON client of the local writing engine. An error answer is thrown with the engine's own
/// message, which the windows show in their status line.
/// </summary>
internal sealed class DesktopSidecar(Uri origin)
{
    /// <summary>
    /// A single static client is shared by every DesktopSidecar instance, and any request may run
    /// up to 10 minutes.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private static readonly JsonSerializerOptions Options = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    public Task<JsonElement> ReadModelConfigAsync() => SendAsync(HttpMethod.Get, "api/models");

    public Task<JsonElement> SaveModelConfigAsync(Dictionary<string, object?> provider, Dictionary<string, string> routes) =>
        SendAsync(HttpMethod.Put, "api/models", new { provider, routes });

    public Task<JsonElement> ListCreationSkillsAsync() => SendAsync(HttpMethod.Get, "api/creation/skills");

    public Task<JsonElement> ReadCreationStateAsync(string bookId, int chapter) =>
        SendAsync(HttpMethod.Get, $"api/books/{Uri.EscapeDataString(bookId)}/creation?chapter={chapter}");

    public async Task<DraftDocument> ReadDraftAsync(string bookId, int chapter) =>
        (await SendAsync(HttpMethod.Get, $"api/books/{Uri.EscapeDataString(bookId)}/drafts/{chapter}")).Deserialize<DraftDocument>(Options)!;

    public Task<JsonElement> SaveDraftAsync(string bookId, int chapter, string text, string revision) =>
        SendAsync(HttpMethod.Put, $"api/books/{Uri.EscapeDataString(bookId)}/drafts/{chapter}", new { text, revision });

    /// <summary>
    /// The skill id goes out under the key "skill". A null model or maxTokens is still written, as
    /// a JSON null.
    /// </summary>
    public Task<JsonElement> RunCreationSkillAsync(string bookId, string skillId, int chapter, Dictionary<string, string> inputs,
        string? model, string budgetMode, int? maxTokens) =>
        SendAsync(HttpMethod.Post, $"api/books/{Uri.EscapeDataString(bookId)}/creation/run",
            new { skill = skillId, chapter, inputs, model, budgetMode, maxTokens });

    public Task<JsonElement> AdoptCreationMaterialAsync(string bookId, string stage, string skillId, string text, int chapter,
        string expectedRevision, bool allowStale) =>
        SendAsync(HttpMethod.Post, $"api/books/{Uri.EscapeDataString(bookId)}/creation/adopt",
            new { stage, skill = skillId, text, chapter, expectedRevision, allowStale });

    public Task<JsonElement> ReadShortStoryAsync(string bookId) =>
        SendAsync(HttpMethod.Get, $"api/books/{Uri.EscapeDataString(bookId)}/short");

    /// <summary>
    /// Keys of a JsonObject are written as they stand; the naming policy does not rename them.
    /// </summary>
    public Task<JsonElement> SaveShortStoryAsync(string bookId, JsonObject story) =>
        SendAsync(HttpMethod.Put, $"api/books/{Uri.EscapeDataString(bookId)}/short", story);

    public async Task<BookSummary> ReadBookAsync(string bookId) =>
        (await SendAsync(HttpMethod.Get, $"api/books/{Uri.EscapeDataString(bookId)}")).Deserialize<BookSummary>(Options)!;

    private async Task<JsonElement> SendAsync(HttpMethod method, string path, object? body = null)
    {
        using var request = new HttpRequestMessage(method, new Uri(origin, path));
        if (body is not null)
            request.Content = new StringContent(JsonSerializer.Serialize(body, Options), System.Text.Encoding.UTF8, "application/json");
        using var response = await Http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // An empty body becomes an empty object. A body that is not JSON makes Parse throw before
        // the status is checked.
        using var document = JsonDocument.Parse(text.Length == 0 ? "{}" : text);
        // The engine's "error" string becomes the exception message when present; otherwise the
        // message carries the numeric status, such as 500.
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(document.RootElement.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String
                ? error.GetString()
                : $"本机写作引擎返回 {(int)response.StatusCode}。");
        // The element is cloned because the document is disposed when the method returns.
        return document.RootElement.Clone();
    }
}
