using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using MOWrite.Desktop;
using Xunit;

namespace MOWrite.Desktop.Tests;

/// <summary>
/// Starts the engine stand-in from engine/ beside the tests through the real DesktopWebHost, as
/// MainWindow does, with its data in a fresh WENSHU_DATA folder, and drives it through DesktopSidecar.
/// </summary>
public sealed class EngineTests : IAsyncLifetime
{
    private readonly string _data = Path.Combine(Path.GetTempPath(), "mowrite-" + Guid.NewGuid().ToString("N"));
    private readonly DesktopWebHost _host = new(AppContext.BaseDirectory);
    private Uri _origin = null!;
    private DesktopSidecar _engine = null!;

    public async Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("WENSHU_DATA", _data);
        _origin = await _host.StartAsync(CancellationToken.None);
        _engine = _host.Sidecar!;
    }

    public Task DisposeAsync()
    {
        _host.Dispose();
        Environment.SetEnvironmentVariable("WENSHU_DATA", null);
        if (Directory.Exists(_data)) Directory.Delete(_data, true);
        return Task.CompletedTask;
    }

    private async Task<string> CreateBookAsync(object book)
    {
        using var http = new HttpClient();
        using var response = await http.PostAsJsonAsync(new Uri(_origin, "api/books"), book);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;
    }

    private static Dictionary<string, object?> Provider(string id, bool enabled, string? key = null, string baseUrl = "https://api.example.com/v1",
        bool allowNoKey = false, decimal? priceOut = 2m) => new()
    {
        ["id"] = id, ["name"] = id, ["series"] = "custom", ["kind"] = "openai", ["base_url"] = baseUrl,
        ["enabled"] = enabled, ["allow_no_key"] = allowNoKey, ["api_key"] = key,
        ["models"] = new List<object?> { new Dictionary<string, object?> { ["id"] = "m1", ["label"] = "M1", ["price_in"] = 1m, ["price_out"] = priceOut } },
    };

    private static async Task<string> RefusalAsync(Func<Task> call) =>
        (await Assert.ThrowsAsync<InvalidOperationException>(call)).Message;

    [Fact]
    public async Task StartServesTheWholeWorkbenchAndDisposeEndsTheEngine()
    {
        using var http = new HttpClient();
        var page = await http.GetStringAsync(_origin);
        string[] views = ["health", "studio", "short", "autopilot", "chat", "market", "cards", "codex", "scenes", "memos", "story", "foreshadows", "archive", "cover", "research", "styles", "ai", "tasks", "models", "rules", "cost", "license", "settings", "furnace"];
        foreach (var view in views)
        {
            Assert.Contains($"class=\"nav-btn\" data-view=\"{view}\"", page);
            Assert.Contains($"id=\"view-{view}\"", page);
        }
        foreach (var marker in new[] { "cardsHost", "settlementPanel", "provGrid", "autoCreate", "shortWorkspace", "skillSelect", "btnTheme", "outputText", "btnSaveDraft", "shortSave" })
            Assert.Contains($"id=\"{marker}\"", page);
        Assert.Contains("post({open: 'models'})", page);
        Assert.Contains("{ open: 'creation', book: book.id }", page);

        _host.Dispose();
        await Assert.ThrowsAsync<HttpRequestException>(() => http.GetAsync(new Uri(_origin, "api/health")));
    }

    [Fact]
    public async Task StartWithoutAnEngineFailsWithAMessage()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_data, "empty")).FullName;
        using var host = new DesktopWebHost(folder);
        var error = await Assert.ThrowsAsync<FileNotFoundException>(() => host.StartAsync(CancellationToken.None));
        Assert.Contains(Path.Combine(folder, "engine", "wenshu"), error.Message);
    }

    [Fact]
    public async Task StartFailsWhenTheEngineExits()
    {
        // The exiting engine is a shell script, which only runs off Windows.
        if (OperatingSystem.IsWindows()) return;
        var folder = Directory.CreateDirectory(Path.Combine(_data, "exiting", "engine")).Parent!.FullName;
        File.WriteAllText(Path.Combine(folder, "engine", "wenshu"), "#!/bin/sh\nexit 3\n");
        File.SetUnixFileMode(Path.Combine(folder, "engine", "wenshu"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        using var host = new DesktopWebHost(folder);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => host.StartAsync(CancellationToken.None));
        Assert.Contains("代码 3", error.Message);
    }

    [Fact]
    public async Task ModelCenterKeepsTheKeyHiddenAndTheRoute()
    {
        var saved = await _engine.SaveModelConfigAsync(Provider("p1", true, "sk-secret-1"), new() { ["draft"] = "p1/m1" });
        var read = await _engine.ReadModelConfigAsync();
        Assert.Equal(saved.GetRawText(), read.GetRawText());
        Assert.DoesNotContain("sk-secret-1", read.GetRawText());
        Assert.True(read.GetProperty("providers")[0].GetProperty("has_key").GetBoolean());
        Assert.Equal("p1/m1", read.GetProperty("routes").GetProperty("draft").GetString());

        // An empty key field keeps the stored key; clear_key removes it.
        var kept = await _engine.SaveModelConfigAsync(Provider("p1", false), new());
        Assert.True(kept.GetProperty("providers")[0].GetProperty("has_key").GetBoolean());
        var cleared = Provider("p1", false);
        cleared["clear_key"] = true;
        Assert.False((await _engine.SaveModelConfigAsync(cleared, new())).GetProperty("providers")[0].GetProperty("has_key").GetBoolean());
    }

    [Fact]
    public async Task ModelCenterRefusesWhatCannotRun()
    {
        Assert.Contains("API Key", await RefusalAsync(() => _engine.SaveModelConfigAsync(Provider("p1", true), new())));
        Assert.Contains("本地服务", await RefusalAsync(() => _engine.SaveModelConfigAsync(Provider("p1", true, allowNoKey: true), new())));
        Assert.Contains("不存在的模型", await RefusalAsync(() => _engine.SaveModelConfigAsync(Provider("p1", true, "sk"), new() { ["draft"] = "p1/m9" })));
        // A loopback address may run without a key.
        var local = await _engine.SaveModelConfigAsync(Provider("local", true, baseUrl: "http://127.0.0.1:11434/v1", allowNoKey: true), new());
        Assert.False(local.GetProperty("providers")[0].GetProperty("has_key").GetBoolean());
    }

    [Fact]
    public async Task LongBookMovesFromBlueprintToOutlineToDraft()
    {
        await _engine.SaveModelConfigAsync(Provider("p1", true, "sk"), new() { ["outline"] = "p1/m1" });
        var id = await CreateBookAsync(new { title = "长夜", form = "long", target_chapters = 5, total_words_target = 50000, chapter_words_target = 10000 });
        Assert.Equal(new BookSummary(id, "长夜", "", "long", "", 5, 50000, 10000), await _engine.ReadBookAsync(id));
        var skills = (await _engine.ListCreationSkillsAsync()).GetProperty("skills").EnumerateArray().Select(s => s.GetProperty("id").GetString()).ToArray();
        Assert.Subset(new HashSet<string?>(skills), new HashSet<string?> { "story-blueprint", "outline", "golden", "draft" });

        var state = await _engine.ReadCreationStateAsync(id, 1);
        var blueprint = await _engine.RunCreationSkillAsync(id, "story-blueprint", 1, new() { ["brief"] = "守夜人寻找失落的黎明" }, null, "auto", null);
        Assert.Equal("success", blueprint.GetProperty("status").GetString());
        Assert.Contains("守夜人寻找失落的黎明", blueprint.GetProperty("text").GetString());
        state = (await _engine.AdoptCreationMaterialAsync(id, "blueprint", "story-blueprint", blueprint.GetProperty("text").GetString()!, 1,
            state.GetProperty("revision").GetString()!, true)).GetProperty("state");

        var outline = await _engine.RunCreationSkillAsync(id, "outline", 2, new() { ["foundation"] = state.GetProperty("blueprint").GetString()!, ["from_chapter"] = "2", ["count"] = "3" }, "p1/m1", "auto", null);
        var oldRevision = state.GetProperty("revision").GetString()!;
        state = (await _engine.AdoptCreationMaterialAsync(id, "outline", "outline", outline.GetProperty("text").GetString()!, 2, oldRevision, true)).GetProperty("state");
        Assert.Equal([2, 3, 4], state.GetProperty("outline_rows").EnumerateArray().Select(r => r.GetProperty("no").GetInt32()));
        Assert.Equal(3, (await _engine.ReadCreationStateAsync(id, 2)).GetProperty("outline_rows").GetArrayLength());
        Assert.Contains("已变化", await RefusalAsync(() => _engine.AdoptCreationMaterialAsync(id, "opening", "golden", "开篇", 2, oldRevision, true)));

        Assert.False((await _engine.ReadDraftAsync(id, 2)).Exists);
        await _engine.SaveDraftAsync(id, 2, "第一段正文", "");
        var draft = await _engine.ReadDraftAsync(id, 2);
        Assert.Equal((id, 2, "第一段正文", true), (draft.BookId, draft.No, draft.Text, draft.Exists));
        Assert.Contains("草稿", await RefusalAsync(() => _engine.SaveDraftAsync(id, 2, "另一段", "")));
    }

    [Fact]
    public async Task ShortStorySavesOnlyOnItsCurrentRevision()
    {
        await _engine.SaveModelConfigAsync(Provider("p1", true, "sk"), new() { ["outline"] = "p1/m1" });
        var id = await CreateBookAsync(new { title = "雨巷", form = "short", total_words_target = 8000 });
        var concept = await _engine.RunCreationSkillAsync(id, "short-concept", 1, new() { ["direction"] = "雨夜重逢" }, null, "auto", null);
        Assert.Contains("雨夜重逢", concept.GetProperty("text").GetString());

        var current = await _engine.ReadShortStoryAsync(id);
        var oldRevision = current.GetProperty("revision").GetString()!;
        Assert.Equal(oldRevision, (await _engine.ReadCreationStateAsync(id, 1)).GetProperty("revision").GetString());
        var story = JsonNode.Parse(current.GetProperty("story").GetRawText())!.AsObject();
        story["premise"] = concept.GetProperty("text").GetString();
        story["revision"] = oldRevision;
        await _engine.SaveShortStoryAsync(id, story);

        var state = await _engine.ReadCreationStateAsync(id, 1);
        Assert.NotEqual(oldRevision, state.GetProperty("revision").GetString());
        Assert.Equal(story["premise"]!.GetValue<string>(), state.GetProperty("story").GetProperty("premise").GetString());
        Assert.Contains("构思", state.GetProperty("summary").GetProperty("stages").EnumerateArray()
            .Where(s => s.GetProperty("done").GetBoolean()).Select(s => s.GetProperty("label").GetString()));
        Assert.Contains("已被修改", await RefusalAsync(() => _engine.SaveShortStoryAsync(id, story)));
    }
}
