/*
 * Runs one book through staged, model-assisted writing in a WPF window. It loads the creation
 * skills, the local model configuration and the book's creation state from the DesktopSidecar
 * engine, builds input fields for the chosen stage and chapter, asks the engine to run that stage,
 * and shows the result for editing. The result reaches the book only when the author adopts it as
 * stage material or saves it as a chapter draft. Both of those paths first compare the state
 * revision captured at generation time with the current one. Edits are parked per stage and
 * chapter when the author switches stages, and the _working, _loading and _restoring flags keep
 * event handlers from retriggering loads or marking programmatic changes as pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using MOWrite.Desktop;
using DataTextBox = System.Windows.Controls.TextBox;

namespace MOWrite.Desktop;

/// <summary>
/// The whole UI is built in code by BuildUi. The window's data arrives asynchronously in LoadAsync
/// once the window has loaded.
/// </summary>
internal sealed class CreationWindow : Window
    {
        /// <summary>
        /// Every read, model run and write in this window goes through this engine. The window
        /// keeps no storage of its own beyond the in-memory stage drafts.
        /// </summary>
        private readonly DesktopSidecar _engine;
        /// <summary>
        /// Form "short" selects the short-story skill set, forces chapter 1 and routes adoption
        /// into the short-story record. Any other form follows the chapter-based long-book path.
        /// </summary>
        private readonly BookSummary _book;
        /// <summary>
        /// Skill id to preselect. When it is null, PopulateSkills picks a default that depends on
        /// the book's form.
        /// </summary>
        private readonly string? _initialSkill;
        private readonly ComboBox _stage = new() { MinWidth = 300 };
        /// <summary>
        /// Parsed on demand rather than bound. A non-numeric or out-of-range entry is corrected to
        /// 1 when a stage loads.
        /// </summary>
        private readonly DataTextBox _chapter = new() { Width = 90, Text = "1" };
        private readonly ComboBox _model = new() { MinWidth = 280 };
        private readonly ComboBox _budgetMode = new() { MinWidth = 120 };
        /// <summary>
        /// Used only when the budget mode is manual. GenerateAsync accepts integers from 256 to
        /// 65536 and rejects anything else before calling the engine.
        /// </summary>
        private readonly DataTextBox _maxTokens = new() { Width = 100, Text = "8192" };
        private readonly StackPanel _inputs = new();
        /// <summary>
        /// Holds the generated text, which the author may edit before adopting or saving. The
        /// edited text, not the engine's original, is what gets written.
        /// </summary>
        private readonly DataTextBox _output = new()
        {
            MinHeight = 260, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            FontFamily = new System.Windows.Media.FontFamily("Microsoft YaHei UI"), FontSize = 15
        };
        private readonly TextBlock _stateText = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brush("#596C72") };
        private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brush("#687B80"), MinWidth = 260 };
        private readonly Button _generate = new() { Content = "生成阶段产物", MinWidth = 110 };
        /// <summary>
        /// Adopt and save-draft start disabled. They are enabled only for a result whose status is
        /// "success" and whose stage permits that action.
        /// </summary>
        private readonly Button _adopt = new() { Content = "采用阶段材料", MinWidth = 105, IsEnabled = false };
        private readonly Button _saveDraft = new() { Content = "保存为草稿", MinWidth = 105, IsEnabled = false };
        /// <summary>
        /// Route is the key looked up in the model config's "routes" object to find the stage's
        /// default model. Inputs is a cloned array of field definitions that drives BuildInputs.
        /// </summary>
        private sealed record SkillChoice(string Id, string Name, string Route, string Output, JsonElement Inputs);
        /// <summary>
        /// Value is "providerId/modelId", or an empty string for the stage-default entry. Model is
        /// a cloned snapshot of the model's JSON, read for prices and context size, and is null for
        /// the default entry.
        /// </summary>
        private sealed record ModelChoice(string Value, string Label, string? Series, JsonElement? Model);
        private sealed record BudgetOption(string Value, string Label);
        /// <summary>
        /// Maps each input key to its control, including hidden plan fields. Both ReadInputValues
        /// and the stage-draft snapshot read the fields back from here.
        /// </summary>
        private readonly Dictionary<string, FrameworkElement> _inputControls = new(StringComparer.Ordinal);
        private JsonElement _skills;
        /// <summary>
        /// Current creation state from the engine. Its "revision" is captured at generation time
        /// and checked again before anything is written.
        /// </summary>
        private JsonElement _state;
        private JsonElement _modelConfig;
        /// <summary>
        /// Last run's result, or default (ValueKind Undefined) when there is nothing adoptable.
        /// Callers test ValueKind == Object before reading it.
        /// </summary>
        private JsonElement _result;
        /// <summary>
        /// _working blocks handlers and closing during a request. _loading suppresses the
        /// stage-change handler during initial population. _defaultRouteAvailable records whether
        /// the stage's configured route matches a listed, usable model.
        /// </summary>
        private bool _working, _loading, _defaultRouteAvailable;
        private long _resultSequence;
        /// <summary>
        /// _loadedChapter is the chapter whose inputs are shown. _loadSequence increments on every
        /// stage load so that a slower, older load can detect it was superseded and discard its
        /// results.
        /// </summary>
        private int _loadedChapter, _loadSequence;
        /// <summary>
        /// _activeStageKey has the form "skillId:chapter", for example "outline:3". It stays empty
        /// until the first stage load, so nothing is parked before then.
        /// </summary>
        private string _generatedSourceRevision = "", _activeStageKey = "";
        /// <summary>
        /// _pendingEdits tracks unadopted changes so that closing can warn. _restoring is set while
        /// code fills controls, so those changes don't count as edits.
        /// </summary>
        private bool _pendingEdits, _restoring;
        /// <summary>
        /// Parked per-stage snapshots keyed like _activeStageKey. An entry is removed after a
        /// successful adopt or save for that key.
        /// </summary>
        private readonly Dictionary<string, StageDraft> _stageDrafts = new();
        private sealed record StageDraft(
            Dictionary<string, string> Inputs,
            string Output,
            JsonElement Result,
            string SourceRevision,
            bool Pending);

        /// <summary>
        /// The initial chapter only seeds the chapter box. Short books are reset to chapter 1 when
        /// the stage loads.
        /// </summary>
        public CreationWindow(DesktopSidecar engine, BookSummary book,
            string? initialSkill = null, int initialChapter = 1)
        {
            _engine = engine;
            _book = book;
            _initialSkill = initialSkill;
            _chapter.Text = initialChapter.ToString();
            AutomationProperties.SetAutomationId(_chapter, "CreationChapter");
            AutomationProperties.SetAutomationId(_stage, "CreationStage");
            Title = (book.Form == "short" ? "短篇创作流程 · " : "长篇创作流程 · ") + book.Title;
            Width = 1100; Height = 850; MinWidth = 820; MinHeight = 650;
            // Owner is the application's main window when one exists; otherwise it is null and the
            // window centres without an owner.
            Owner = Application.Current?.MainWindow;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(242, 246, 245));
            // Closing can be cancelled while a request is running or when unadopted edits exist.
            Closing += OnClosing;
            BuildUi();
            // The output's change handler is attached after BuildUi, so it shares the same
            // suppression flags as the input handlers.
            _output.TextChanged += (_, _) => { if (!_restoring && !_working) _pendingEdits = true; };
            // Data loading waits until the window is shown, so status messages and the first stage
            // load have visible controls to update.
            Loaded += async (_, _) => await LoadAsync();
        }

        private void BuildUi()
        {
            // The footer is added to the root before the scroll viewer because DockPanel fills its
            // remaining space with the last child; reversing the order would let the scroll area
            // cover the footer.
            var root = new DockPanel { Margin = new Thickness(20) };
            var foot = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 14, 0, 0) };
            DockPanel.SetDock(foot, Dock.Bottom);
            var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right };
            var close = new Button { Content = "关闭", MinWidth = 76, Margin = new Thickness(0, 0, 8, 0) };
            close.Click += (_, _) => Close();
            _generate.Click += async (_, _) => await GenerateAsync();
            _adopt.Click += async (_, _) => await AdoptAsync();
            _saveDraft.Click += async (_, _) => await SaveDraftAsync();
            actions.Children.Add(_generate); actions.Children.Add(_adopt);
            actions.Children.Add(_saveDraft); actions.Children.Add(close);
            DockPanel.SetDock(actions, Dock.Right);
            // The action buttons are docked right before the status text is added, so the status
            // text fills the remaining width of the footer.
            foot.Children.Add(actions); foot.Children.Add(_status);
            root.Children.Add(foot);

            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            var stack = new StackPanel { Margin = new Thickness(0, 0, 4, 0) };
            scroll.Content = stack;
            root.Children.Add(scroll);
            stack.Children.Add(new TextBlock { Text = "创作阶段", FontSize = 22, FontWeight = FontWeights.SemiBold,
                Foreground = Brush("#18333B"), Margin = new Thickness(0, 0, 0, 3) });
            stack.Children.Add(new TextBlock { Text = _book.Form == "short"
                    ? "短篇素材按构思 → 人物 → 节拍 → 钩子 → 正文 → 精修 → 复盘传递。候选先核对，再采用到短篇记录。"
                    : "长篇材料按蓝图 → 详纲 → 黄金开篇 → 正文传递。生成的阶段产物先供作者核对；采用或保存后才写入作品。",
                Foreground = Brush("#668087"), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12) });
            stack.Children.Add(new TextBlock { Text = "当前已采用材料", FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 4, 0, 4) });
            stack.Children.Add(new Expander { Header = "查看已采用材料", Content = _stateText, IsExpanded = false });

            var sel = new WrapPanel { Margin = new Thickness(0, 12, 0, 6), VerticalAlignment = VerticalAlignment.Center };
            sel.Children.Add(Label("阶段")); sel.Children.Add(_stage);
            sel.Children.Add(Label("章节")); sel.Children.Add(_chapter);
            // Stage changes reload only when idle and past initial loading. The string check skips
            // the moment when the selection is cleared.
            _stage.SelectionChanged += async (_, _) =>
            {
                if (!_working && !_loading && _stage.SelectedValue is string) await LoadStageAsync();
            };
            // A chapter change is applied on focus loss only when the text parses and differs from
            // the loaded chapter. For example, typing "3" while chapter 2 is loaded reloads, while
            // "abc" is ignored here.
            _chapter.LostFocus += async (_, _) =>
            {
                if (!_working && !_loading && int.TryParse(_chapter.Text, out var n) && n != _loadedChapter)
                    await LoadStageAsync();
            };
            stack.Children.Add(sel);
            stack.Children.Add(new TextBlock { Text = "任务输入",
                FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 4) });
            stack.Children.Add(_inputs);
            var modelPanel = new WrapPanel {
                Margin = new Thickness(0, 12, 0, 4), VerticalAlignment = VerticalAlignment.Center };
            modelPanel.Children.Add(Label("模型"));
            modelPanel.Children.Add(_model);
            _budgetMode.ItemsSource = new[] {
                new BudgetOption("auto", "自动安全上限"),
                new BudgetOption("manual", "手动上限") };
            _budgetMode.DisplayMemberPath = nameof(BudgetOption.Label);
            _budgetMode.SelectedValuePath = nameof(BudgetOption.Value);
            _budgetMode.SelectedValue = "auto";
            _maxTokens.IsEnabled = false;
            // Keeps the token box editable only in manual mode. SetWorking reapplies the same rule
            // after a request ends.
            _budgetMode.SelectionChanged += (_, _) => _maxTokens.IsEnabled =
                Equals(_budgetMode.SelectedValue, "manual");
            modelPanel.Children.Add(Label("输出预算"));
            modelPanel.Children.Add(_budgetMode);
            modelPanel.Children.Add(_maxTokens);
            stack.Children.Add(new Expander { Header = "模型与输出设置", Content = modelPanel,
                IsExpanded = false, Margin = new Thickness(0, 10, 0, 8) });
            stack.Children.Add(new TextBlock { Text = "模型费用由当前本机配置的模型供应商收取。运行前会显示模型和已配置参考价；价格未知时按未知处理。",
                Foreground = Brush("#A56A32"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 8) });
            stack.Children.Add(new TextBlock { Text = "生成结果 · 可编辑，未采用",
                FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 4) });
            stack.Children.Add(_output);

            Content = root;
        }

        /// <summary>
        /// The _loading flag keeps the SelectionChanged events raised by PopulateSkills and
        /// PopulateModels from starting stage loads early. After the flag is cleared, the first
        /// stage is loaded explicitly.
        /// </summary>
        private async Task LoadAsync()
        {
            try
            {
                _loading = true;
                var skillsTask = _engine.ListCreationSkillsAsync();
                // Short books always read chapter 1. Long books read the chapter currently in the
                // box.
                var stateTask = _engine.ReadCreationStateAsync(
                    _book.Id, _book.Form == "short" ? 1 : ReadChapter());
                var modelTask = _engine.ReadModelConfigAsync();
                // The three reads run concurrently. Any failure surfaces here and is reported in
                // the status line.
                await Task.WhenAll(skillsTask, stateTask, modelTask);
                // The skill array is cloned so that it stays valid independently of the response
                // document it came from.
                _skills = skillsTask.Result.GetProperty("skills").Clone();
                _modelConfig = modelTask.Result;
                PopulateSkills();
                PopulateModels();
                // State is assigned before RenderState, which reads _state directly.
                _state = stateTask.Result;
                RenderState();
                // The flag is cleared before the explicit stage load so that later user-driven
                // selection changes take effect. The finally block clears it again if loading
                // failed.
                _loading = false;
                await LoadStageAsync();
                _status.Text = "阶段与本机模型配置已载入。";
            }
            catch (Exception ex) { _status.Text = "读取创作流程失败：" + ex.Message; }
            finally { _loading = false; }
        }

        private void PopulateSkills()
        {
            // Fixed allow-lists per form filter the engine's skill list. Skills outside the list
            // never appear, and the engine's order is kept.
            var allowed = _book.Form == "short"
                ? new HashSet<string>(new[] {
                    "short-deconstruct", "short-concept", "n4-character",
                    "short-outline", "short-tension", "short-draft", "n8-deai", "short-review" }, StringComparer.Ordinal)
                : new HashSet<string>(new[] { "story-blueprint", "outline", "golden", "draft" }, StringComparer.Ordinal);
            // Read returns an empty string when "id" is missing, so such items are dropped.
            // GetProperty throws when name, route, output or inputs is absent, which fails the
            // whole load. The ?? fallbacks apply only to JSON null values.
            var choices = _skills.EnumerateArray().Where(item => allowed.Contains(Read(item, "id")))
                .Select(item => new SkillChoice(
                    item.GetProperty("id").GetString() ?? "",
                    item.GetProperty("name").GetString() ?? item.GetProperty("id").GetString() ?? "",
                    item.GetProperty("route").GetString() ?? "draft",
                    item.GetProperty("output").GetString() ?? "text",
                    item.GetProperty("inputs").Clone()))
                .ToArray();
            _stage.ItemsSource = choices;
            _stage.DisplayMemberPath = nameof(SkillChoice.Name);
            _stage.SelectedValuePath = nameof(SkillChoice.Id);
            // Setting SelectedValue raises SelectionChanged, but _loading suppresses the handler,
            // so the first stage is loaded later by LoadAsync.
            _stage.SelectedValue = _initialSkill ?? (_book.Form == "short" ? "short-concept" : "story-blueprint");
        }

        private void PopulateModels()
        {
            _modelConfig.TryGetProperty("routes", out var routes);
            // Index 0 is the empty-value entry meaning "use the stage's default route".
            // SelectDefaultModel falls back to it.
            var models = new List<ModelChoice> { new("", "使用阶段默认路由", null, null) };
            if (_modelConfig.TryGetProperty("providers", out var providers))
            {
                foreach (var provider in providers.EnumerateArray())
                {
                    // A provider is listed only if it is enabled and either has a key or allows no
                    // key. GetBoolean throws if these properties are not JSON booleans.
                    var enabled = provider.TryGetProperty("enabled", out var p) && p.GetBoolean();
                    var hasKey = (provider.TryGetProperty("has_key", out var h) && h.GetBoolean()) ||
                        (provider.TryGetProperty("allow_no_key", out var a) && a.GetBoolean());
                    if (!enabled || !hasKey || !provider.TryGetProperty("models", out var arr)) continue;
                    var providerId = Read(provider, "id");
                    var providerName = Read(provider, "name", providerId);
                    foreach (var model in arr.EnumerateArray())
                    {
                        var modelId = Read(model, "id");
                        var series = provider.TryGetProperty("series", out var value) ? value.GetString() : null;
                        var snapshot = model.Clone();
                        // For example, provider "p" with model "m" yields the value "p/m", which
                        // is also the format expected in the config's routes.
                        models.Add(new ModelChoice($"{providerId}/{modelId}", $"{providerName} · {Read(model, "label", modelId)}",
                            series, snapshot));
                    }
                }
            }
            _model.ItemsSource = models;
            _model.DisplayMemberPath = nameof(ModelChoice.Label);
            _model.SelectedValuePath = nameof(ModelChoice.Value);
            _model.SelectionChanged += (_, _) => UpdateStatus();
        }

        /// <summary>
        /// Parks the outgoing stage's inputs and output, then loads state for the new stage and
        /// chapter, rebuilds the inputs and restores any parked snapshot for the new key.
        /// </summary>
        private async Task LoadStageAsync()
        {
            if (_stage.SelectedItem is not SkillChoice skill) return;
            // The snapshot is stored under the previous key before anything changes. Combo values
            // are stored as their selected item's string, which is how they are reselected on
            // restore.
            if (_activeStageKey.Length > 0) _stageDrafts[_activeStageKey] = new(
                _inputControls.ToDictionary(x => x.Key, x => x.Value switch {
                    DataTextBox tb => tb.Text,
                    ComboBox cb => cb.SelectedItem?.ToString() ?? "",
                    _ => "" }),
                _output.Text, _result, _generatedSourceRevision, _pendingEdits);
            // Captured before any await so that the check after the engine calls can tell whether
            // a newer load started meanwhile.
            var sequence = ++_loadSequence;
            try
            {
                if (_book.Form == "short") _chapter.Text = "1";
                // A non-numeric entry, a chapter below 1, or a long book's chapter above
                // TargetChapters all become 1. For example, with 30 target chapters, "31" is
                // loaded as chapter 1.
                if (!int.TryParse(_chapter.Text, out var chapter) || chapter < 1 ||
                    (_book.Form == "long" && chapter > _book.TargetChapters))
                {
                    chapter = 1;
                }
                _chapter.Text = chapter.ToString();
                var state = await _engine.ReadCreationStateAsync(_book.Id, chapter);
                // Only the golden stage needs the chapter's existing draft text, to choose between
                // designing and diagnosing an opening.
                var existing = skill.Id == "golden" ? (await _engine.ReadDraftAsync(_book.Id, chapter)).Text : "";
                // A newer load has started, so this one leaves the window untouched and lets the
                // newer load win.
                if (sequence != _loadSequence) return;
                _loadedChapter = chapter;
                // Everything from here to the restore is programmatic, so the change handlers must
                // not mark pending edits.
                _restoring = true;
                _state = state;
                RenderState();
                // The previous result belongs to another stage or chapter, so it is cleared and
                // the buttons are disabled before a possible restore.
                _result = default;
                _output.Clear();
                _adopt.IsEnabled = _saveDraft.IsEnabled = false;
                BuildInputs(skill, chapter, existing);
                _activeStageKey = skill.Id + ":" + chapter;
                _pendingEdits = false;
                // Returning to a key restores its inputs, output, result and source revision. For
                // example, moving outline:3 → draft:3 → outline:3 brings back the outline work,
                // including a still-adoptable result.
                if (_stageDrafts.TryGetValue(_activeStageKey, out var draft))
                {
                    foreach (var value in draft.Inputs)
                        if (_inputControls.TryGetValue(value.Key, out var control))
                            if (control is DataTextBox tb) tb.Text = value.Value;
                            else if (control is ComboBox cb) cb.SelectedItem = value.Value;
                    _output.Text = draft.Output;
                    _result = draft.Result;
                    _generatedSourceRevision = draft.SourceRevision;
                    _pendingEdits = draft.Pending;
                    // Restored buttons follow the same rules as after generation: adopt for short
                    // books and for long stages other than draft, save-draft only for the long
                    // draft stage.
                    var canAdopt = _result.ValueKind == JsonValueKind.Object && Read(_result, "status") == "success";
                    _adopt.IsEnabled = canAdopt && (_book.Form == "short" || skill.Id != "draft");
                    _saveDraft.IsEnabled = canAdopt && _book.Form == "long" && skill.Id == "draft";
                }
                // Cleared before the model is selected, because selecting a model is not an input
                // edit.
                _restoring = false;
                SelectDefaultModel(skill);
                UpdateStatus();
            }
            catch (Exception ex) { if (sequence == _loadSequence) { _restoring = false; _status.Text = "载入阶段失败：" + ex.Message; } }
        }

        /// <summary>
        /// Each field comes from the skill's input definitions. Its default is then overridden from
        /// the creation state, and the later assignments below take precedence over earlier ones.
        /// </summary>
        private void BuildInputs(SkillChoice skill, int chapter, string existingText)
        {
            _inputs.Children.Clear();
            _inputControls.Clear();
            // The state must contain plan_summary and outline_rows; if either is missing,
            // GetProperty throws and the stage load reports a failure.
            var plan = _state.GetProperty("plan_summary");
            var blueprint = Read(_state, "blueprint");
            var rows = _state.GetProperty("outline_rows").EnumerateArray().ToArray();
            // Takes the highest "no" among adopted outline rows, counting rows without "no" as 0,
            // and 0 when there are no rows at all.
            var previous = rows.Select(row => row.TryGetProperty("no", out var n) ? n.GetInt32() : 0).DefaultIfEmpty(0).Max();
            // "story" is present in short-story state. When it is absent, opening stays default
            // and every story-derived default below is skipped.
            var opening = _state.TryGetProperty("story", out var story) ? story : default;
            // Joins logline and premise with newlines and skips empty parts. For example, with
            // only a premise, the brief is just the premise.
            var brief = opening.ValueKind == JsonValueKind.Object
                ? string.Join("\n", new[] { Read(opening, "logline"), Read(opening, "premise") }.Where(x => x.Length > 0))
                : "";
            var outline = opening.ValueKind == JsonValueKind.Object
                ? string.Join("\n", new[] { Read(opening, "beats"), Read(opening, "ending") }.Where(x => x.Length > 0))
                : "";
            var characters = opening.ValueKind == JsonValueKind.Object
                ? FormatShortCharacters(opening)
                : "";
            foreach (var input in skill.Inputs.EnumerateArray())
            {
                var key = Read(input, "key");
                var label = Read(input, "label", key);
                var kind = Read(input, "type", "textarea");
                var hint = Read(input, "hint");
                var value = Read(input, "default");
                if (key == "foundation" && skill.Id == "outline") value = blueprint;
                // Plan numbers are copied as their raw JSON text, so they reach the engine
                // unchanged.
                if (key is "total_words" or "chapter_words" or "target_chapters") value = plan.GetProperty(key).ToString();
                // The "plan_" prefix is stripped to find the plan key. For example,
                // "plan_remaining_chapters" reads plan_summary.remaining_chapters.
                if (key is "plan_total_words" or "plan_chapter_words" or "plan_target_chapters" or "plan_remaining_chapters") value = plan.GetProperty(key.Replace("plan_", "", StringComparison.Ordinal)).ToString();
                if (key == "from_chapter") value = chapter.ToString();
                // Remaining chapters are clamped to 1..10. With TargetChapters 30, chapter 25
                // gives 6 and chapter 5 gives 10; a chapter past the target still gives 1.
                if (key == "count") { var remaining = Math.Max(1, Math.Min(10, _book.TargetChapters - chapter + 1)); value = remaining.ToString(); }
                if (key == "handoff") value = Read(_state, "opening");
                if (opening.ValueKind == JsonValueKind.Object)
                {
                    if (key == "brief") value = brief;
                    if (key == "outline") value = outline;
                    if (key == "characters") value = characters;
                    if (key == "target_words") value = opening.GetProperty("target_words").ToString();
                    // The deai and review stages work on the polished text; every other short
                    // stage reads the draft.
                    if (key == "text") value = Read(opening, skill.Id is "n8-deai" or "short-review" ? "polish" : "draft");
                    if (key == "focus") value = Read(opening, "reference_notes");
                    if (key == "intent") value = brief;
                    if (key == "coverage") value = "已保存的短篇全文";
                    if (key == "ai_report") value = FormatShortChecks(opening);
                    if (key == "keep") value = Read(opening, "ending");
                    if (key == "direction") value = brief;
                    if (key == "constraints") value = $"目标字数 {opening.GetProperty("target_words")} 字；作者要求：{Read(opening, "character_notes")}";
                }
                // An empty or whitespace draft means there is no opening to diagnose, so the
                // golden stage designs a new one.
                if (key == "mode" && skill.Id == "golden") value = string.IsNullOrWhiteSpace(existingText)
                    ? "设计新开篇" : "诊断现有开篇";
                if (key == "draft" && skill.Id == "golden") value = existingText;
                var field = CreateInput(key, label, kind, value, hint, input, out var control);
                // Every control is registered, including the hidden plan fields, so
                // ReadInputValues sends them with the request.
                _inputControls[key] = control;
                // Plan fields are filled from the book plan and kept out of view; only the
                // remaining fields are added to the panel.
                if (key is not ("total_words" or "chapter_words" or "target_chapters" or
                    "plan_total_words" or "plan_chapter_words" or "plan_target_chapters" or "plan_remaining_chapters"))
                {
                    // A non-empty carried-over blueprint is shown collapsed, keeping the long text
                    // out of the way; an empty one is shown as an ordinary field.
                    if (key == "foundation" && !string.IsNullOrWhiteSpace(value))
                        _inputs.Children.Add(new Expander { Header = "查看带入的蓝图", Content = field });
                    else _inputs.Children.Add(field);
                }
            }
        }

        /// <summary>
        /// Returns a labelled container for layout and passes the actual editable control out
        /// separately, because the input map must hold the control rather than its wrapper.
        /// </summary>
        private FrameworkElement CreateInput(string key, string label, string kind, string value, string hint,
            JsonElement definition, out FrameworkElement inputControl)
        {
            var box = new StackPanel { Margin = new Thickness(0, 4, 0, 7) };
            // A definition whose "required" is true gets a trailing asterisk. The window itself
            // does not enforce required fields.
            box.Children.Add(new TextBlock { Text = label + (definition.TryGetProperty("required", out var req) && req.GetBoolean() ? " *" : ""),
                FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 3) });
            FrameworkElement input;
            if (kind == "select")
            {
                var combo = new ComboBox { MinWidth = 250 };
                var options = definition.TryGetProperty("options", out var opts)
                    ? opts.EnumerateArray().Select(option => option.GetString() ?? "").ToArray() : Array.Empty<string>();
                combo.ItemsSource = options;
                // The prefilled value is selected only if it is one of the options; otherwise the
                // first option is selected, or nothing when there are no options.
                combo.SelectedItem = options.Contains(value) ? value : options.FirstOrDefault();
                input = combo;
            }
            else
            {
                // "textarea" gives a taller multi-line box. Any other non-select type gets a
                // single-line box that still wraps.
                input = new DataTextBox { Text = value, MinHeight = kind == "textarea" ? 72 : 30,
                    AcceptsReturn = kind == "textarea", TextWrapping = TextWrapping.Wrap,
                    VerticalScrollBarVisibility = kind == "textarea" ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled,
                    Padding = new Thickness(7) };
            }
            inputControl = input;
            // Author changes mark pending edits. Changes made while restoring or during a request
            // are ignored.
            if (input is DataTextBox textBox)
                textBox.TextChanged += (_, _) => { if (!_restoring && !_working) _pendingEdits = true; };
            else if (input is ComboBox selector)
                selector.SelectionChanged += (_, _) => { if (!_restoring && !_working) _pendingEdits = true; };
            box.Children.Add(input);
            if (hint.Length > 0) box.Children.Add(new TextBlock { Text = hint, Foreground = Brush("#77878B"),
                TextWrapping = TextWrapping.Wrap, FontSize = 11 });
            return box;
        }

        /// <summary>
        /// Looks up the stage's route in the config's "routes". It is selected only if that exact
        /// value is among the listed models; otherwise the default entry at index 0 is selected.
        /// For example, routes {"draft":"p/m"} with "p/m" listed selects it.
        /// </summary>
        private void SelectDefaultModel(SkillChoice skill)
        {
            // GetProperty throws when the model config has no "routes". Within LoadStageAsync that
            // surfaces as a stage-load failure.
            var routes = _modelConfig.GetProperty("routes");
            var defaultRoute = routes.TryGetProperty(skill.Route, out var value) ? value.GetString() : "";
            _defaultRouteAvailable = !string.IsNullOrEmpty(defaultRoute) &&
                (_model.ItemsSource as IEnumerable<ModelChoice>)?.Any(x => x.Value == defaultRoute) == true;
            if (_defaultRouteAvailable) _model.SelectedValue = defaultRoute;
            else _model.SelectedIndex = 0;
        }

        /// <summary>
        /// Summarises the selected model and its configured reference prices in the status line.
        /// Unknown prices show as unknown, and the currency defaults to CNY.
        /// </summary>
        private void UpdateStatus()
        {
            if (_model.SelectedItem is not ModelChoice model)
            {
                _status.Text = _defaultRouteAvailable
                    ? "使用阶段默认模型路由。"
                    : "本阶段没有可用模型；请先在模型中心启用并配置模型。";
                return;
            }
            // The default entry is unusable when the stage's route is missing or not among the
            // enabled models.
            if (model.Value.Length == 0 && !_defaultRouteAvailable)
            {
                _status.Text = "阶段默认路由不可用；请选择启用且凭据可用的模型。";
                return;
            }
            var currency = model.Model?.TryGetProperty("price_currency", out var c) == true
                ? c.GetString() ?? "CNY" : "CNY";
            var priceIn = model.Model?.TryGetProperty("price_in", out var pi) == true
                ? pi.ToString() : "未知";
            var priceOut = model.Model?.TryGetProperty("price_out", out var po) == true
                ? po.ToString() : "未知";
            var context = model.Model?.TryGetProperty("context_window", out var ctx) == true
                ? " · 上下文 " + ctx + " tokens" : " · 上下文未配置";
            // The default entry has a null Model, so its prices and context always display as
            // unknown or unconfigured.
            _status.Text = (model.Value.Length == 0
                ? $"所选阶段默认路由；费用参考价/百万 Token：输入 {priceIn}、输出 {priceOut} {currency}{context}"
                : $"{model.Label} · 参考价/百万 Token：输入 {priceIn}、输出 {priceOut} {currency}{context}");
        }

        /// <summary>
        /// Reads every registered control, hidden plan fields included. Unknown control types yield
        /// an empty string.
        /// </summary>
        private Dictionary<string, string> ReadInputValues()
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (id, control) in _inputControls)
                values[id] = control switch { DataTextBox tb => tb.Text, ComboBox cb => cb.SelectedItem?.ToString() ?? "", _ => "" };
            return values;
        }

        /// <summary>
        /// Validates the chapter and the model route, asks for confirmation, runs the skill, then
        /// shows the result without writing anything to the book.
        /// </summary>
        private async Task GenerateAsync()
        {
            if (_working || _stage.SelectedItem is not SkillChoice skill) return;
            if (_book.Form == "short") _chapter.Text = "1";
            if (!int.TryParse(_chapter.Text, out var chapter) || chapter < 1 ||
                (_book.Form == "long" && chapter > _book.TargetChapters))
            { _status.Text = "章节号超出作品规划。"; return; }
            // A chapter typed but not yet applied reloads the inputs first, and the author must
            // click again. This keeps a request from using another chapter's inputs.
            if (chapter != _loadedChapter)
            {
                await LoadStageAsync();
                _status.Text = "已载入新章节材料。请核对输入后再次确认生成。";
                return;
            }

            var selectedRoute = _model.SelectedValue as string ?? "";
            if (selectedRoute.Length == 0 && !_defaultRouteAvailable)
            {
                _status.Text = "请先在模型中心启用本阶段默认模型，或在此选择一个可用模型。";
                return;
            }
            // The default route is resolved here only to show its label and price in the
            // confirmation. The request itself sends a null model and leaves the choice to the
            // engine.
            var route = selectedRoute;
            if (route.Length == 0 && _stage.SelectedItem is SkillChoice currentSkill &&
                _modelConfig.GetProperty("routes").TryGetProperty(currentSkill.Route, out var defaultRoute))
                route = defaultRoute.GetString() ?? "";
            var models = _model.ItemsSource as IEnumerable<ModelChoice>;
            var selectedModel = models?.FirstOrDefault(x => x.Value == route);
            var snapshot = selectedModel?.Model;
            var displayModel = selectedModel?.Label ?? route;
            var currency = snapshot?.TryGetProperty("price_currency", out var c) == true
                ? c.GetString() ?? "CNY" : "CNY";
            var priceIn = snapshot?.TryGetProperty("price_in", out var pi) == true
                ? pi.ToString() : "未知";
            var priceOut = snapshot?.TryGetProperty("price_out", out var po) == true
                ? po.ToString() : "未知";
            var message = "将向所选模型发送本页任务输入和本机作品上下文。" +
                $"模型：{displayModel}。" +
                $"配置参考价/百万 Token：输入 {priceIn}，输出 {priceOut} {currency}。实际费用以服务商账单为准。确认发起？";
            if (MessageBox.Show(this, message, "确认模型调用",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            SetWorking(true, "正在请求模型；结果尚未写入作品。");
            try
            {
                bool manual = Equals(_budgetMode.SelectedValue, "manual");
                int? manualTokens = null;
                if (manual)
                {
                    // Validation failures throw inside the try block, so they appear as a
                    // generation failure and leave the book untouched.
                    if (!int.TryParse(_maxTokens.Text, out var tokens) || tokens < 256 || tokens > 65_536)
                        throw new InvalidOperationException("手动输出上限须为 256 至 65536 的整数。");
                    manualTokens = int.Parse(_maxTokens.Text);
                }
                // The revision is captured before the request; AdoptAsync, AdoptShortAsync and
                // SaveDraftAsync require the current revision to still match it.
                var sourceRevision = _state.GetProperty("revision").GetString() ?? "";
                var result = await _engine.RunCreationSkillAsync(
                    _book.Id, skill.Id, chapter, ReadInputValues(),
                    model: selectedRoute.Length == 0 ? null : selectedRoute,
                    budgetMode: manual ? "manual" : "auto",
                    maxTokens: manualTokens);
                _result = result;
                _generatedSourceRevision = sourceRevision;
                // A fresh result counts as an unadopted edit, so closing the window warns about
                // it.
                _pendingEdits = true;
                _output.Text = Read(result, "text");
                var status = Read(result, "status");
                var error = Read(result, "error");
                _status.Text = status == "success"
                    ? $"生成完成 · {Read(result, "provider")}/{Read(result, "model")} · 结果仅在此预览，尚未采用或保存。{FormatUsage(result)}"
                    : "生成未完整完成；已返回部分产物供恢复核对，不可直接采用。" + (error.Length > 0 ? "\n" + error : "");
                _adopt.Content = _book.Form == "short" ? "采用到短篇" : "采用阶段材料";
                // Only a "success" result can be adopted, and only for the listed stages. Partial
                // results stay viewable but cannot be adopted.
                _adopt.IsEnabled = status == "success" &&
                    (_book.Form == "long"
                        ? skill.Id is "story-blueprint" or "outline" or "golden"
                        : skill.Id is "short-deconstruct" or "short-concept" or "short-outline" or "short-tension"
                            or "n4-character" or "short-review" or "short-draft" or "n8-deai");
                _saveDraft.IsEnabled = status == "success" && _book.Form == "long" && skill.Id == "draft";
                _resultSequence++;
            }
            catch (Exception ex)
            {
                _status.Text = "生成失败，作品未修改：" + ex.Message;
            }
            finally
            {
                // Restores the controls but keeps the status message just set. The adopt and save
                // buttons keep the states assigned above.
                SetWorking(false, _status.Text);
            }
        }

        /// <summary>
        /// Writes the edited output as long-book stage material, or hands off to AdoptShortAsync
        /// for short books.
        /// </summary>
        private async Task AdoptAsync()
        {
            if (_working || _stage.SelectedItem is not SkillChoice skill || _result.ValueKind != JsonValueKind.Object) return;
            // Both the chapter box and the result's own chapter must equal the loaded chapter, so
            // a result is never adopted into another chapter.
            if (ReadChapter() != _loadedChapter || _result.GetProperty("chapter").GetInt32() != _loadedChapter)
            { _status.Text = "章节已经变化，请重新载入阶段材料并生成后再采用。"; return; }
            var text = _output.Text;
            if (string.IsNullOrWhiteSpace(text)) { _status.Text = "结果为空，无法采用。"; return; }
            if (_book.Form == "short")
            {
                await AdoptShortAsync(skill);
                return;
            }
            // Maps the skill to the stage name sent to the engine. The draft skill maps to an
            // empty stage, and its adopt button is kept disabled for long books.
            var stage = skill.Id switch
            {
                "story-blueprint" => "blueprint",
                "outline" => "outline",
                "golden" => "opening",
                _ => "",
            };
            var extra = stage == "outline" ? "采用后会校验连续章号和篇幅范围。" : "采用后会按阶段版本写入本机创作流程记录。";
            var confirm = MessageBox.Show(this,
                $"{extra}\n\n是否采用当前编辑后的材料？", "确认采用", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;
            SetWorking(true, "正在采用阶段材料…");
            try
            {
                var chapter = ReadChapter();
                var expectedRevision = _state.GetProperty("revision").GetString() ?? "";
                // If the state changed since generation, adoption is refused and the candidate
                // stays in the preview.
                if (expectedRevision != _generatedSourceRevision)
                    throw new InvalidOperationException("候选的来源材料已变化，请核对最新材料后重新生成。");
                _state = await _engine.AdoptCreationMaterialAsync(
                    _book.Id, stage, skill.Id, text, chapter, expectedRevision, allowStale: true);
                // The engine's response wraps the new state under "state". It is cloned so it
                // stays valid after the response document.
                _state = _state.GetProperty("state").Clone();
                RenderState();
                _result = default;
                _adopt.IsEnabled = false;
                _pendingEdits = false;
                // The parked snapshot for this stage and chapter is discarded, so restoring the
                // key later won't bring back the adopted result.
                _stageDrafts.Remove(_activeStageKey);
                _status.Text = "阶段材料已采用并保存；模型结果不会自动进入正文。";
            }
            catch (Exception ex) { _status.Text = "采用失败，阶段记录未修改：" + ex.Message; }
            finally { SetWorking(false, _status.Text); }
        }

        /// <summary>
        /// Saves the output as the chapter's draft only when the state revision still matches and
        /// the chapter has no draft yet.
        /// </summary>
        private async Task SaveDraftAsync()
        {
            if (_working || string.IsNullOrWhiteSpace(_output.Text)) return;
            // The result must belong to the chapter currently in the box; otherwise nothing is
            // saved.
            if (_result.ValueKind != JsonValueKind.Object || ReadChapter() != _result.GetProperty("chapter").GetInt32())
            { _status.Text = "当前结果不属于所选章节，请重新生成后保存。"; return; }
            var confirm = MessageBox.Show(this,
                "正文只会保存为当前章节草稿，不覆盖正式稿。确认保存？", "保存为草稿",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;
            SetWorking(true, "正在读取最新草稿版本…");
            try
            {
                var chapter = ReadChapter();
                // Rereads the state instead of trusting _state, so changes made elsewhere since
                // generation are detected.
                var current = await _engine.ReadCreationStateAsync(_book.Id, chapter);
                if (Read(current, "revision") != _generatedSourceRevision)
                    throw new InvalidOperationException("正文生成后阶段材料已变化，请核对后重新生成。");
                var draft = await _engine.ReadDraftAsync(_book.Id, chapter);
                // An existing draft is never overwritten. The author is sent back to the main
                // editor instead.
                if (draft.Exists) throw new InvalidOperationException("本章已有草稿。请返回主编辑区核对并处理版本，不会覆盖现有草稿。");
                await _engine.SaveDraftAsync(_book.Id, chapter, _output.Text, draft.Revision);
                _saveDraft.IsEnabled = false;
                _pendingEdits = false;
                _stageDrafts.Remove(_activeStageKey);
                _status.Text = "已保存为本机草稿；正式正文未更改。";
            }
            catch (Exception ex) { _status.Text = "草稿未保存，结果仍保留在预览中：" + ex.Message; }
            finally { SetWorking(false, _status.Text); }
        }

        /// <summary>
        /// Maps the skill to a pair (record field, stage name), writes the output into that field
        /// of the short-story record and marks the stage unconfirmed.
        /// </summary>
        private async Task AdoptShortAsync(SkillChoice skill)
        {
            var target = skill.Id switch
            {
                "short-deconstruct" => ("reference_notes", "reference"),
                "short-concept" => ("premise", "concept"),
                "n4-character" => ("character_notes", "characters"),
                "short-outline" => ("beats", "beats"),
                "short-tension" => ("hook_review", "hooks"),
                "short-draft" => ("draft", "draft"),
                "n8-deai" => ("polish", "polish"),
                "short-review" => ("review", "review"),
                _ => ("", ""),
            };
            if (target.Item1.Length == 0) throw new InvalidOperationException("此短篇 Skill 不能直接采用。");
            var confirm = MessageBox.Show(this,
                $"采用后会写入短篇的“{target.Item2}”材料，并标记为待作者确认。是否继续？",
                "确认采用候选", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;
            SetWorking(true, "正在核对短篇版本并保存候选…");
            try
            {
                var current = await _engine.ReadShortStoryAsync(_book.Id);
                // The stored story is reparsed into a mutable JsonObject so that single fields can
                // be replaced while the rest is kept.
                var story = System.Text.Json.Nodes.JsonNode.Parse(
                    current.GetProperty("story").GetRawText())!.AsObject();
                var revision = current.GetProperty("revision").GetString() ?? "";
                // The short-story record's own revision must still equal the one captured at
                // generation; otherwise nothing is saved.
                if (revision != _generatedSourceRevision)
                    throw new InvalidOperationException("生成后短篇材料已变化。候选已保留，请核对最新材料后重新生成，避免采用旧版本结果。");
                // The stored timestamp is dropped before saving, so the outgoing record carries no
                // "updated_at".
                story.Remove("updated_at");
                story[target.Item1] = _output.Text;
                story["stage"] = target.Item2;
                // Existing per-stage statuses are kept; only this stage's entry is replaced, with
                // confirmed set to false.
                var status = story["stage_status"] as System.Text.Json.Nodes.JsonObject ?? new();
                status[target.Item2] = new System.Text.Json.Nodes.JsonObject {
                    ["confirmed"] = false,
                    ["note"] = "已采用生成候选，待作者核对并确认。",
                    ["at"] = "",
                };
                story["stage_status"] = status;
                // The revision read above is sent back with the save.
                story["revision"] = revision;
                await _engine.SaveShortStoryAsync(_book.Id, story);
                // Short books keep their creation state under chapter 1, so the summary is
                // refreshed from that.
                var state = await _engine.ReadCreationStateAsync(_book.Id, 1);
                _state = state;
                RenderState();
                _result = default;
                _adopt.IsEnabled = false;
                _status.Text = "候选已保存到短篇阶段材料；请回工作区核对并确认阶段。";
                _pendingEdits = false;
                _stageDrafts.Remove(_activeStageKey);
            }
            catch (Exception ex) { _status.Text = "采用失败，短篇记录未覆盖：" + ex.Message; }
            finally { SetWorking(false, _status.Text); }
        }

        /// <summary>
        /// Fills the adopted-material summary. Short state needs story and summary; long state
        /// needs plan_summary, outline_rows, stale_outline_count and opening_stale, and a missing
        /// key throws.
        /// </summary>
        private void RenderState()
        {
            if (_book.Form == "short")
            {
                var story = _state.GetProperty("story");
                var summary = _state.GetProperty("summary");
                var words = summary.GetProperty("words");
                var stages = summary.GetProperty("stages");
                // Each stage line is its label followed by a done mark or a to-do mark.
                var stageLines = string.Join("\n", stages.EnumerateArray().Select(row =>
                    Read(row, "label") + (row.GetProperty("done").GetBoolean() ? " ✓" : " · 待补")));
                _stateText.Text = $"短篇目标 {words.GetProperty("target")} 字 · 正文 {words.GetProperty("actual")} 字 · 人物角色卡 {story.GetProperty("characters").GetArrayLength()} 张\n" +
                    $"{stageLines}\n发布检查：{string.Join("；", summary.GetProperty("missing").EnumerateArray().Select(x => x.GetString()))}";
                return;
            }
            var plan = _state.GetProperty("plan_summary");
            var lines = new List<string>
            {
                $"篇幅：{plan.GetProperty("total_words").GetInt32():N0} 字 · 每章 {plan.GetProperty("chapter_words").GetInt32():N0} 字 · {plan.GetProperty("target_chapters").GetInt32()} 章",
                "蓝图：" + (Read(_state, "blueprint").Length > 0 ? "已采用" : "尚未采用"),
                "详纲：" + _state.GetProperty("outline_rows").GetArrayLength() + " 章已采用",
                "本章黄金开篇：" + (Read(_state, "opening").Length > 0 ? "已采用" : "尚未采用"),
            };
            // Outline rows based on an older blueprint are counted separately, and a note is added
            // only when that count is above zero.
            var stale = _state.GetProperty("stale_outline_count").GetInt32();
            if (stale > 0) lines.Add($"有 {stale} 章详纲基于旧蓝图，已从当前有效详纲中排除。需重新核对。 ");
            if (_state.GetProperty("opening_stale").GetBoolean()) lines.Add("本章黄金开篇依赖已变化，不能作为当前有效要求。");
            _stateText.Text = string.Join("\n", lines);
        }

        /// <summary>
        /// Non-numeric text reads as 1. There is no range check here, so "0" reads as 0.
        /// </summary>
        private int ReadChapter() => int.TryParse(_chapter.Text, out var n) ? n : 1;

        /// <summary>
        /// Disables inputs during a request and re-enables them afterwards. Adopt and save are only
        /// ever turned off here; ending the request never re-enables them.
        /// </summary>
        private void SetWorking(bool working, string message)
        {
            _working = working;
            _generate.IsEnabled = !working; _stage.IsEnabled = !working;
            _chapter.IsEnabled = !working; _model.IsEnabled = !working;
            _inputs.IsEnabled = !working; _output.IsReadOnly = working;
            _budgetMode.IsEnabled = !working;
            // Even after the request ends, the token box stays disabled unless manual mode is
            // selected.
            _maxTokens.IsEnabled = !working && Equals(_budgetMode.SelectedValue, "manual");
            _adopt.IsEnabled = _adopt.IsEnabled && !working;
            _saveDraft.IsEnabled = _saveDraft.IsEnabled && !working;
            _status.Text = message;
        }

        /// <summary>
        /// A running request blocks closing outright. Otherwise the author is asked to confirm
        /// discarding unadopted work.
        /// </summary>
        private void OnClosing(object? sender, CancelEventArgs e)
        {
            if (_working)
            {
                e.Cancel = true;
                MessageBox.Show(this, "模型请求尚未结束；关闭窗口会中断连接。请等待请求完成。",
                    "正在生成", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Pending edits in parked snapshots count too, so switching stages does not hide
            // unsaved work from this check.
            if ((_pendingEdits || _stageDrafts.Values.Any(d => d.Pending)) && MessageBox.Show(this,
                "有未采用的候选或未保存的任务输入。关闭将丢弃本窗口内的编辑，确定关闭？",
                "未保存内容", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                e.Cancel = true;
        }

        private static TextBlock Label(string text) => new() { Text = text, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 5, 7) };
        /// <summary>
        /// Converts a colour string through WPF's BrushConverter.
        /// </summary>
        private static System.Windows.Media.Brush Brush(string color) =>
            (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(color)!;
        /// <summary>
        /// Returns a value only when the element is an object and the property is a JSON string.
        /// For example, {"no":3} read for "no" gives the fallback, not "3".
        /// </summary>
        private static string Read(JsonElement element, string key, string fallback = "")
        {
            return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(key, out var value) &&
                value.ValueKind == JsonValueKind.String ? value.GetString() ?? fallback : fallback;
        }
        /// <summary>
        /// Builds a usage suffix for the success status. For example, 1200 prompt and 800
        /// completion tokens with a known cost give " · 1200 输入 Token / 800 输出 Token · 参考费用
        /// &lt;cost&gt; CNY". Without "usage" it returns an empty string.
        /// </summary>
        private static string FormatUsage(JsonElement result)
        {
            if (!result.TryGetProperty("usage", out var usage)) return "";
            // A cost is shown only when cost_known is true and a cost property exists. The
            // currency defaults to CNY.
            var cost = usage.TryGetProperty("cost_known", out var known) && known.GetBoolean() &&
                usage.TryGetProperty("cost", out var value) ? "参考费用 " + value + " " + Read(usage, "currency", "CNY") : "费用未知";
            var tokens = usage.TryGetProperty("prompt_tokens", out var pt) &&
                pt.ValueKind == JsonValueKind.Number ? pt + " 输入 Token" : "输入用量未知";
            if (usage.TryGetProperty("completion_tokens", out var ct) &&
                ct.ValueKind == JsonValueKind.Number) tokens += " / " + ct + " 输出 Token";
            return " · " + tokens + " · " + cost;
        }
        /// <summary>
        /// Builds one line per character card. Labels with empty values are dropped by checking for
        /// a trailing colon. The character notes and one line per relationship follow, and empty
        /// lines are removed.
        /// </summary>
        private static string FormatShortCharacters(JsonElement story)
        {
            var lines = new List<string>();
            if (story.TryGetProperty("characters", out var characters))
            {
                foreach (var c in characters.EnumerateArray())
                    lines.Add(string.Join("；", new[] {
                        "姓名：" + Read(c, "name"), "身份：" + Read(c, "role"), "目标：" + Read(c, "goal"),
                        "阻碍：" + Read(c, "obstacle"), "代价：" + Read(c, "cost"), "人物弧：" + Read(c, "arc"),
                    }.Where(x => !x.EndsWith("："))));
            }
            lines.Add(Read(story, "character_notes"));
            if (story.TryGetProperty("relationships", out var relationships))
                foreach (var relationship in relationships.EnumerateArray())
                    lines.Add($"关系：{Read(relationship, "from")} → {Read(relationship, "to")}；{Read(relationship, "label")}；张力：{Read(relationship, "tension")}；变化：{Read(relationship, "change")}");
            return string.Join("\n", lines.Where(x => x.Length > 0));
        }
        /// <summary>
        /// Summarises only the last entry in quality_checks, taken as the most recent. A missing or
        /// empty array gives an empty string.
        /// </summary>
        private static string FormatShortChecks(JsonElement story)
        {
            if (!story.TryGetProperty("quality_checks", out var checks) ||
                checks.GetArrayLength() == 0) return "";
            var latest = checks[checks.GetArrayLength() - 1];
            return $"最近本地检测分数：{(latest.TryGetProperty("score", out var score) ? score.ToString() : "未知")}；{Read(latest, "verdict")}；{Read(latest, "notes")}";
        }
    }
