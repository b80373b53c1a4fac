// Stand-in for the MO write local writing engine ("本机写作引擎"), a separate program that this
// repository does not hold. It serves a small workbench page and the JSON API that the desktop
// shell calls, and keeps its data as JSON files in WENSHU_DATA. It calls no model: a run composes
// its text from the skill and the inputs it is given.
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls("http://127.0.0.1:" + builder.Configuration["port"]);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var data = Environment.GetEnvironmentVariable("WENSHU_DATA") is { Length: > 0 } folder ? folder
    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MOWrite", "data");
Directory.CreateDirectory(data);
var options = new JsonSerializerOptions
{
    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
};
var gate = new object();
string[] textFields = ["logline", "premise", "beats", "ending", "reference_notes", "character_notes", "hook_review", "draft", "polish", "review", "stage"];
(string Key, string Label)[] shortStages = [("premise", "构思"), ("character_notes", "人物"), ("beats", "节拍"), ("hook_review", "钩子"), ("draft", "正文"), ("polish", "精修"), ("review", "复盘")];
Skill[] skills =
[
    new("story-blueprint", "故事蓝图", "outline", "blueprint", [new("brief", "核心创意", Required: true, Hint: "主角、目标和最大的阻碍。"), new("total_words", "全书字数", "text"), new("chapter_words", "每章字数", "text"), new("target_chapters", "规划章数", "text")]),
    new("outline", "章节详纲", "outline", "outline", [new("foundation", "故事蓝图", Required: true), new("plan_total_words", "全书字数", "text"), new("plan_chapter_words", "每章字数", "text"), new("plan_target_chapters", "规划章数", "text"), new("plan_remaining_chapters", "剩余章数", "text"), new("from_chapter", "起始章", "text", true), new("count", "章数", "text", true)]),
    new("golden", "黄金开篇", "draft", "opening", [new("mode", "任务", "select", Options: ["设计新开篇", "诊断现有开篇"]), new("draft", "现有开篇"), new("chapter_words", "每章字数", "text")]),
    new("draft", "章节正文", "draft", "draft", [new("handoff", "本章黄金开篇"), new("focus", "本章重点"), new("chapter_words", "每章字数", "text")]),
    new("short-deconstruct", "参考拆解", "review", "reference", [new("brief", "参考作品或片段", Required: true), new("focus", "拆解重点")]),
    new("short-concept", "短篇构思", "outline", "concept", [new("direction", "创作方向", Required: true), new("target_words", "目标字数", "text"), new("constraints", "限制条件")]),
    new("n4-character", "人物卡", "outline", "characters", [new("brief", "故事核心", Required: true), new("characters", "已有人物")]),
    new("short-outline", "节拍大纲", "outline", "beats", [new("brief", "故事核心", Required: true), new("characters", "人物"), new("target_words", "目标字数", "text")]),
    new("short-tension", "钩子与张力", "review", "hooks", [new("outline", "节拍", Required: true), new("keep", "必须保留")]),
    new("short-draft", "短篇正文", "draft", "draft", [new("outline", "节拍", Required: true), new("characters", "人物"), new("target_words", "目标字数", "text"), new("constraints", "限制条件")]),
    new("n8-deai", "去 AI 味精修", "polish", "polish", [new("text", "待精修正文", Required: true), new("ai_report", "检测报告"), new("keep", "必须保留")]),
    new("short-review", "复盘诊断", "review", "review", [new("text", "正文", Required: true), new("intent", "创作意图"), new("coverage", "检查范围", "text")]),
];

// An engine error answers with {"error": "…"}; the shell shows that message.
app.Use(async (context, next) =>
{
    try { await next(); }
    catch (EngineException error)
    {
        context.Response.StatusCode = error.Status;
        await context.Response.WriteAsJsonAsync(new { error = error.Message });
    }
});

app.MapGet("/", () => Results.File(Path.Combine(AppContext.BaseDirectory, "workbench.html"), "text/html; charset=utf-8"));
app.MapGet("/api/health", () => Json(new JsonObject { ["status"] = "ok" }));
app.MapGet("/api/creation/skills", () => Results.Json(new { skills }, options));

app.MapGet("/api/books", () =>
{
    lock (gate)
    {
        var books = Directory.Exists(Path.Combine(data, "books"))
            ? Directory.EnumerateFiles(Path.Combine(data, "books"), "*.json").Select(path => LoadBook(Path.GetFileNameWithoutExtension(path))["book"]!.DeepClone())
            : [];
        return Json(new JsonObject { ["books"] = new JsonArray(books.ToArray()) });
    }
});

app.MapPost("/api/books", (JsonObject body) =>
{
    lock (gate)
    {
        var title = Text(body["title"]).Trim();
        var form = body["form"] is null ? "long" : Text(body["form"]);
        var total = (int?)body["total_words_target"] ?? 0;
        var chapters = form == "short" ? 1 : (int?)body["target_chapters"] ?? 0;
        var chapterWords = form == "short" ? total : (int?)body["chapter_words_target"] ?? 0;
        if (title.Length == 0 || form is not ("long" or "short") || total < 1 || chapters < 1 || chapterWords < 1)
            throw Bad("请填写书名、长篇或短篇，以及为正整数的篇幅目标。");
        var record = new JsonObject
        {
            ["book"] = new JsonObject
            {
                ["id"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant(),
                ["title"] = title,
                ["subtitle"] = Text(body["subtitle"]),
                ["form"] = form,
                ["mode"] = Text(body["mode"]),
                ["target_chapters"] = chapters,
                ["total_words_target"] = total,
                ["chapter_words_target"] = chapterWords,
            },
            ["revision"] = NewRevision(),
            ["blueprint"] = "",
            ["blueprint_version"] = 0,
            ["outline"] = new JsonArray(),
            ["openings"] = new JsonObject(),
            ["drafts"] = new JsonObject(),
        };
        if (form == "short")
        {
            var story = new JsonObject { ["target_words"] = total, ["characters"] = new JsonArray(), ["relationships"] = new JsonArray(), ["quality_checks"] = new JsonArray(), ["stage_status"] = new JsonObject(), ["updated_at"] = Now() };
            foreach (var field in textFields) story[field] = "";
            record["story"] = story;
            record["story_revision"] = NewRevision();
        }
        SaveBook(record);
        return Json(record["book"]!);
    }
});

app.MapGet("/api/books/{id}", (string id) => { lock (gate) return Json(LoadBook(id)["book"]!); });

app.MapGet("/api/models", () => { lock (gate) return Json(PublicConfig(LoadModels())); });

app.MapPut("/api/models", (JsonObject body) =>
{
    lock (gate)
    {
        var config = LoadModels();
        var incoming = body["provider"] as JsonObject ?? throw Bad("缺少提供方。");
        var id = Text(incoming["id"]).Trim();
        if (id.Length == 0) throw Bad("提供方 ID 不能为空。");
        var providers = config["providers"]!.AsArray();
        var existing = providers.FirstOrDefault(p => Text(p!["id"]) == id);
        // The key is kept unless a new one is typed or clear_key asks to remove it.
        var key = Flag(incoming["clear_key"]) ? "" : Text(incoming["api_key"]) is { Length: > 0 } typed ? typed : Text(existing?["api_key"]);
        var provider = new JsonObject { ["id"] = id };
        foreach (var field in new[] { "name", "series", "kind", "base_url" }) provider[field] = Text(incoming[field]).Trim();
        provider["enabled"] = Flag(incoming["enabled"]);
        provider["allow_no_key"] = Flag(incoming["allow_no_key"]);
        // A null price means unknown, so it is left out rather than stored.
        provider["models"] = new JsonArray((incoming["models"] as JsonArray ?? []).OfType<JsonObject>()
            .Select(model => (JsonNode)new JsonObject(model.Where(p => p.Value is not null).Select(p => KeyValuePair.Create(p.Key, p.Value?.DeepClone())))).ToArray());
        provider["api_key"] = key;
        if (Flag(provider["allow_no_key"]) && !(Uri.TryCreate(Text(provider["base_url"]), UriKind.Absolute, out var url)
            && url.Scheme == Uri.UriSchemeHttp && url.Host is "localhost" or "127.0.0.1" or "[::1]"))
            throw Bad("只有 http://localhost、127.0.0.1 或 [::1] 的本地服务可以不配置 Key。");
        if (Flag(provider["enabled"]) && key.Length == 0 && !Flag(provider["allow_no_key"]))
            throw Bad($"启用提供方 {id} 需要 API Key。");
        if (existing is null) providers.Add(provider);
        else providers[providers.IndexOf(existing)] = provider;
        foreach (var (name, value) in body["routes"] as JsonObject ?? [])
        {
            var route = Text(value);
            if (FindModel(config, route) is null) throw Bad($"路由 {name} 指向不存在的模型：{route}");
            config["routes"]![name] = route;
        }
        Write("models.json", config);
        return Json(PublicConfig(config));
    }
});

app.MapGet("/api/books/{id}/creation", (string id, int? chapter) => { lock (gate) return Json(State(LoadBook(id), chapter ?? 1)); });

app.MapPost("/api/books/{id}/creation/run", (string id, JsonObject body) =>
{
    lock (gate)
    {
        LoadBook(id);
        var skill = skills.FirstOrDefault(s => s.Id == Text(body["skill"])) ?? throw Bad("未知的创作 Skill：" + Text(body["skill"]));
        var inputs = body["inputs"] as JsonObject ?? [];
        var config = LoadModels();
        // No model given means the skill's default route.
        var route = Text(body["model"]) is { Length: > 0 } chosen ? chosen : Text(config["routes"]![skill.Route]);
        if (route.Length == 0) throw Bad($"阶段默认路由 {skill.Route} 尚未配置模型。");
        var (provider, model) = FindModel(config, route) ?? throw Bad("找不到模型：" + route);
        if (!Flag(provider["enabled"])) throw Bad($"提供方 {Text(provider["id"])} 已停用。");
        if (Text(provider["api_key"]).Length == 0 && !Flag(provider["allow_no_key"]))
            throw Bad($"提供方 {Text(provider["id"])} 没有可用的 API Key。");
        foreach (var input in skill.Inputs)
            if (input.Required && Text(inputs[input.Key]).Trim().Length == 0) throw Bad($"请填写“{input.Label}”。");

        var text = Compose(skill, inputs);
        var result = new JsonObject { ["status"] = "success" };
        if (Text(body["budget_mode"]) == "manual" && (int?)body["max_tokens"] is int limit && text.Length > limit)
        {
            text = text[..limit];
            result["status"] = "partial";
            result["error"] = $"输出达到手动上限 {limit} Token，结果已截断。";
        }
        // One character counts as one token.
        var prompt = inputs.Sum(input => Text(input.Value).Length);
        var usage = new JsonObject
        {
            ["prompt_tokens"] = prompt,
            ["completion_tokens"] = text.Length,
            ["cost_known"] = false,
            ["currency"] = Text(model["price_currency"]) is { Length: > 0 } currency ? currency : "CNY",
        };
        if ((decimal?)model["price_in"] is decimal priceIn && (decimal?)model["price_out"] is decimal priceOut)
        {
            usage["cost_known"] = true;
            usage["cost"] = Math.Round((prompt * priceIn + text.Length * priceOut) / 1_000_000m, 6);
        }
        result["text"] = text;
        result["provider"] = Text(provider["id"]);
        result["model"] = Text(model["id"]);
        result["chapter"] = (int?)body["chapter"] ?? 1;
        result["usage"] = usage;
        return Json(result);
    }
});

app.MapPost("/api/books/{id}/creation/adopt", (string id, JsonObject body) =>
{
    lock (gate)
    {
        var record = LoadBook(id);
        if (record["story"] is not null) throw Bad("短篇材料请保存到短篇记录。");
        if (Text(body["expected_revision"]) != Text(record["revision"]))
            throw new EngineException(409, "阶段材料已变化，请核对最新材料后重新生成。");
        var chapter = (int?)body["chapter"] ?? 1;
        var text = Text(body["text"]);
        var version = (int)record["blueprint_version"]!;
        switch (Text(body["stage"]))
        {
            case "blueprint":
                // Rows and openings adopted under the earlier blueprint become stale.
                record["blueprint"] = text;
                record["blueprint_version"] = version + 1;
                break;
            case "outline":
                var target = (int)record["book"]!["target_chapters"]!;
                var rows = text.Split('\n').Select(line => Regex.Match(line.Trim(), @"^第(\d+)章\s*(.*)$")).Where(m => m.Success).ToArray();
                if (rows.Length == 0) throw Bad("详纲中没有“第N章”开头的行。");
                if (rows.Where((row, index) => int.Parse(row.Groups[1].Value) != chapter + index).Any())
                    throw Bad($"详纲章号须从第 {chapter} 章起连续。");
                if (chapter < 1 || chapter + rows.Length - 1 > target) throw Bad($"详纲超出规划的 {target} 章。");
                var outline = record["outline"]!.AsArray().Where(row => (int)row!["no"]! < chapter || (int)row["no"]! >= chapter + rows.Length)
                    .Select(row => row!.DeepClone())
                    .Concat(rows.Select((row, index) => (JsonNode)new JsonObject { ["no"] = chapter + index, ["title"] = row.Groups[2].Value.Trim(), ["blueprint_version"] = version }))
                    .OrderBy(row => (int)row["no"]!);
                record["outline"] = new JsonArray(outline.ToArray());
                break;
            case "opening":
                record["openings"]![chapter.ToString()] = new JsonObject { ["text"] = text, ["blueprint_version"] = version };
                break;
            default:
                throw Bad("未知的创作阶段：" + Text(body["stage"]));
        }
        record["revision"] = NewRevision();
        SaveBook(record);
        return Json(new JsonObject { ["state"] = State(record, chapter) });
    }
});

app.MapGet("/api/books/{id}/drafts/{no:int}", (string id, int no) => { lock (gate) return Json(Draft(LoadBook(id), no)); });

app.MapPut("/api/books/{id}/drafts/{no:int}", (string id, int no, JsonObject body) =>
{
    lock (gate)
    {
        var record = LoadBook(id);
        // The revision the save was based on must still be the current one ("" for no draft yet).
        if (Text(body["revision"]) != Text(record["drafts"]![no.ToString()]?["revision"]))
            throw new EngineException(409, "本章草稿已被修改，请重新读取后再保存。");
        record["drafts"]![no.ToString()] = new JsonObject { ["text"] = Text(body["text"]), ["revision"] = NewRevision() };
        SaveBook(record);
        return Json(Draft(record, no));
    }
});

app.MapGet("/api/books/{id}/short", (string id) => { lock (gate) return Json(ShortStory(LoadBook(id))); });

app.MapPut("/api/books/{id}/short", (string id, JsonObject body) =>
{
    lock (gate)
    {
        var record = LoadBook(id);
        var story = ShortStory(record)["story"]!.AsObject();
        if (Text(body["revision"]) != Text(record["story_revision"]))
            throw new EngineException(409, "短篇已被修改，请重新读取后再保存。");
        foreach (var (key, value) in body)
            if (key != "revision") story[key] = value?.DeepClone();
        story["updated_at"] = Now();
        record["story"] = story.DeepClone();
        record["story_revision"] = NewRevision();
        SaveBook(record);
        return Json(ShortStory(record));
    }
});

app.Run();

IResult Json(JsonNode node) => Results.Text(node.ToJsonString(options), "application/json; charset=utf-8");

string Text(JsonNode? node) => node?.ToString() ?? "";

bool Flag(JsonNode? node) => node is JsonValue value && value.TryGetValue<bool>(out var flag) && flag;

string NewRevision() => Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();

string Now() => DateTime.UtcNow.ToString("O");

void Write(string name, JsonObject value)
{
    var path = Path.Combine(data, name);
    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    File.WriteAllText(path, value.ToJsonString(options));
}

JsonObject LoadBook(string id)
{
    var path = Path.Combine(data, "books", id + ".json");
    if (!Regex.IsMatch(id, "^[0-9a-f]+$") || !File.Exists(path)) throw new EngineException(404, "找不到作品：" + id);
    return JsonNode.Parse(File.ReadAllText(path))!.AsObject();
}

void SaveBook(JsonObject record) => Write(Path.Combine("books", Text(record["book"]!["id"]) + ".json"), record);

JsonObject LoadModels()
{
    var path = Path.Combine(data, "models.json");
    return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))!.AsObject()
        : new JsonObject { ["providers"] = new JsonArray(), ["routes"] = new JsonObject() };
}

// The key itself never leaves the engine: the config carries has_key instead.
JsonObject PublicConfig(JsonObject config)
{
    var copy = config.DeepClone().AsObject();
    foreach (var provider in copy["providers"]!.AsArray().OfType<JsonObject>())
    {
        provider["has_key"] = Text(provider["api_key"]).Length > 0;
        provider.Remove("api_key");
    }
    return copy;
}

(JsonObject Provider, JsonObject Model)? FindModel(JsonObject config, string route)
{
    var parts = route.Split('/', 2);
    var provider = config["providers"]!.AsArray().OfType<JsonObject>().FirstOrDefault(p => Text(p["id"]) == parts[0]);
    var model = (provider?["models"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(m => parts.Length == 2 && Text(m["id"]) == parts[1]);
    return provider is null || model is null ? null : (provider, model);
}

string Compose(Skill skill, JsonObject inputs)
{
    if (skill.Id == "outline")
    {
        if (!int.TryParse(Text(inputs["from_chapter"]), out var from) || !int.TryParse(Text(inputs["count"]), out var count) || from < 1 || count < 1)
            throw Bad("起始章和章数须为正整数。");
        var basis = Text(inputs["foundation"]).Trim().Split('\n')[0].Trim();
        return string.Join("\n", Enumerable.Range(from, count).Select(no => $"第{no}章 {basis[..Math.Min(30, basis.Length)]}（{no - from + 1}/{count}）"));
    }
    return string.Join("\n", skill.Inputs.Where(input => Text(inputs[input.Key]).Trim().Length > 0)
        .Select(input => $"{input.Label}：{Text(inputs[input.Key]).Trim()}")
        .Prepend($"【{skill.Name}】"));
}

JsonObject Draft(JsonObject record, int no)
{
    var draft = record["drafts"]![no.ToString()];
    return new JsonObject
    {
        ["book_id"] = Text(record["book"]!["id"]),
        ["no"] = no,
        ["text"] = Text(draft?["text"]),
        ["exists"] = draft is not null,
        ["revision"] = Text(draft?["revision"]),
        ["source"] = "draft",
    };
}

JsonObject ShortStory(JsonObject record) => record["story"] is JsonObject story
    ? new JsonObject { ["story"] = story.DeepClone(), ["revision"] = Text(record["story_revision"]) }
    : throw Bad("这部作品不是短篇。");

JsonObject State(JsonObject record, int chapter)
{
    var book = record["book"]!;
    var version = (int)record["blueprint_version"]!;
    var outline = record["outline"]!.AsArray();
    var opening = record["openings"]![chapter.ToString()];
    var target = (int)book["target_chapters"]!;
    var state = new JsonObject
    {
        ["revision"] = Text(record["revision"]),
        ["plan_summary"] = new JsonObject
        {
            ["total_words"] = (int)book["total_words_target"]!,
            ["chapter_words"] = (int)book["chapter_words_target"]!,
            ["target_chapters"] = target,
            ["remaining_chapters"] = Math.Max(0, target - record["drafts"]!.AsObject().Count),
        },
        ["blueprint"] = Text(record["blueprint"]),
        ["outline_rows"] = new JsonArray(outline.Where(row => (int)row!["blueprint_version"]! == version).Select(row => row!.DeepClone()).ToArray()),
        ["opening"] = Text(opening?["text"]),
        ["stale_outline_count"] = outline.Count(row => (int)row!["blueprint_version"]! != version),
        ["opening_stale"] = opening is not null && (int)opening["blueprint_version"]! != version,
    };
    if (record["story"] is JsonObject story)
    {
        // A short story's state carries the story and takes the story's revision.
        var stages = shortStages.Select(stage => (stage.Label, Done: Text(story[stage.Key]).Trim().Length > 0)).ToArray();
        state["revision"] = Text(record["story_revision"]);
        state["story"] = story.DeepClone();
        state["summary"] = new JsonObject
        {
            ["words"] = new JsonObject { ["target"] = story["target_words"]?.DeepClone(), ["actual"] = Text(story["draft"]).Count(c => !char.IsWhiteSpace(c)) },
            ["stages"] = new JsonArray(stages.Select(stage => (JsonNode)new JsonObject { ["label"] = stage.Label, ["done"] = stage.Done }).ToArray()),
            ["missing"] = new JsonArray(stages.Where(stage => !stage.Done).Select(stage => (JsonNode)("缺少" + stage.Label)).ToArray()),
        };
    }
    return state;
}

static EngineException Bad(string message) => new(400, message);

sealed record Skill(string Id, string Name, string Route, string Output, SkillInput[] Inputs);

sealed record SkillInput(string Key, string Label, string Type = "textarea", bool Required = false, string Hint = "", string Default = "", string[]? Options = null);

sealed class EngineException(int status, string message) : Exception(message)
{
    public int Status => status;
}
