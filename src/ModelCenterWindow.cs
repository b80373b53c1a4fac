/*
 * Builds a WPF window for editing the model providers, their model lists and the default task
 * routes that the desktop sidecar keeps in its local configuration. ReloadAsync reads the
 * configuration as a JsonElement into _config and fills the provider picker, the form fields and
 * the route combo boxes from it. The preset buttons only add an unsaved provider entry to the
 * picker. SaveAsync turns the form into a dictionary through BuildProvider, sends it with the
 * chosen routes to the sidecar, and replaces _config with the configuration it returns. The
 * _loading flag keeps selection and key-status handlers quiet while the code itself fills the
 * fields.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MOWrite.Desktop;

/// <summary>
/// Every control is created once as a field and laid out by BuildUi, so load and save code reads
/// and writes controls directly rather than through bindings.
/// </summary>
internal sealed class ModelCenterWindow : Window
{
    /// <summary>
    /// Does all reading and saving of the model configuration; the window never touches the
    /// configuration file itself.
    /// </summary>
    private readonly DesktopSidecar _engine;
    private readonly ComboBox _providerPicker = new() { MinWidth = 360 };
    private readonly TextBox _id = new() { MinWidth = 220 };
    private readonly TextBox _name = new() { MinWidth = 320 };
    private readonly ComboBox _series = new() { MinWidth = 210 };
    private readonly ComboBox _kind = new() { MinWidth = 210 };
    private readonly TextBox _baseUrl = new() { MinWidth = 460 };
    private readonly PasswordBox _key = new() { MinWidth = 320 };
    private readonly CheckBox _clearKey = new() { Content = "清除已保存 Key", VerticalAlignment = VerticalAlignment.Center };
    private readonly CheckBox _enabled = new() { Content = "启用提供方", VerticalAlignment = VerticalAlignment.Center };
    private readonly CheckBox _allowNoKey = new() { Content = "本地服务无需 Key", VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBox _models = new()
    {
        MinHeight = 160, AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        FontFamily = new FontFamily("Cascadia Mono"), FontSize = 12,
    };
    /// <summary>
    /// Maps each route key from RouteNames to its combo box; BuildUi fills it, and SaveAsync and
    /// SetRoutesFromConfig walk it.
    /// </summary>
    private readonly Dictionary<string, ComboBox> _routes = new();
    private readonly TextBlock _keyStatus = new() { Foreground = Brushes.DimGray, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _status = new() { Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap, MinWidth = 280 };
    /// <summary>
    /// Holds the last configuration that was read or returned by a save. It starts as a default
    /// JsonElement whose ValueKind is Undefined, which LoadSelectedProvider checks before reading
    /// anything.
    /// </summary>
    private JsonElement _config;
    /// <summary>
    /// While true, the picker's SelectionChanged handler and UpdateKeyStatus do nothing, so filling
    /// fields in code cannot reload a provider or set key text from half-filled state.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Whether the selected provider already has a stored key. Only the has_key flag reaches the
    /// window, never the key, so this drives the status text.
    /// </summary>
    private bool _keyConfigured;

    public ModelCenterWindow(DesktopSidecar engine)
    {
        _engine = engine;
        Title = "模型中心";
        Width = 980;
        Height = 820;
        MinWidth = 760;
        MinHeight = 650;
        // Application.Current can be null, and then the window has no owner and CenterOwner has
        // nothing to center on.
        Owner = Application.Current?.MainWindow;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(242, 246, 245));
        BuildUi();
        // Configuration is read only after the window is loaded, so the first read happens after
        // all controls exist.
        Loaded += async (_, _) => await ReloadAsync();
    }

    /// <summary>
    /// Builds the whole visual tree once. The footer is docked to the bottom before the scroll
    /// viewer is added, so the scroll viewer fills the remaining space and the buttons stay visible
    /// while the body scrolls.
    /// </summary>
    private void BuildUi()
    {
        var root = new DockPanel { Margin = new Thickness(20) };

        var footer = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 14, 0, 0) };
        DockPanel.SetDock(footer, Dock.Bottom);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var reload = AsyncButton("重新载入", ReloadAsync);
        var save = AsyncButton("保存模型配置", SaveAsync, primary: true);
        var close = new Button { Content = "关闭", MinWidth = 78, Margin = new Thickness(0, 0, 8, 0) };
        close.Click += (_, _) => Close();
        actions.Children.Add(reload);
        actions.Children.Add(save);
        actions.Children.Add(close);
        DockPanel.SetDock(actions, Dock.Right);
        footer.Children.Add(actions);
        footer.Children.Add(_status);
        root.Children.Add(footer);

        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var body = new StackPanel { Margin = new Thickness(0, 0, 4, 0) };
        scroll.Content = body;
        root.Children.Add(scroll);

        body.Children.Add(new TextBlock
        {
            Text = "模型中心", FontSize = 22, FontWeight = FontWeights.SemiBold,
            Foreground = Brush("#18333B"), Margin = new Thickness(0, 0, 0, 3),
        });
        body.Children.Add(new TextBlock
        {
            Text = "模型信息和本地凭据只写入本机配置。价格与能力是作者维护的声明，未知时请留空。",
            Foreground = Brush("#668087"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14),
        });

        body.Children.Add(Section("本机提供方"));
        var provider = new WrapPanel { Margin = new Thickness(0, 0, 0, 10), VerticalAlignment = VerticalAlignment.Center };
        provider.Children.Add(_providerPicker);
        // Reacts only to selections the user makes; code-driven changes set _loading first and
        // then load the provider themselves.
        _providerPicker.SelectionChanged += (_, _) => { if (!_loading) LoadSelectedProvider(); };
        provider.Children.Add(Button("新增国产模型", () => NewPreset("domestic")));
        provider.Children.Add(Button("新增 OpenAI", () => NewPreset("openai")));
        provider.Children.Add(Button("新增 Gemini", () => NewPreset("gemini")));
        provider.Children.Add(Button("新增自定义", () => NewPreset("custom")));
        provider.Children.Add(Button("新增本地模型", () => NewPreset("local")));
        body.Children.Add(provider);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // AddField appends one Auto row per call, so the row numbers must run 0, 1, 2 and so on in
        // call order to line up with the rows that exist.
        AddField(grid, 0, "提供方 ID", _id);
        AddField(grid, 1, "显示名称", _name);
        AddField(grid, 2, "模型系列", _series);
        AddField(grid, 3, "调用协议", _kind);
        AddField(grid, 4, "API 根地址", _baseUrl);
        var keyRow = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        keyRow.Children.Add(_key);
        keyRow.Children.Add(_clearKey);
        keyRow.Children.Add(_enabled);
        keyRow.Children.Add(_allowNoKey);
        keyRow.Children.Add(_keyStatus);
        AddField(grid, 5, "API Key", keyRow);
        body.Children.Add(grid);

        // Both combo boxes select by the Key string of KeyChoice, so SelectedValue can be set
        // straight from the series and kind strings in the JSON.
        _series.ItemsSource = Series;
        _series.DisplayMemberPath = nameof(KeyChoice.Label);
        _series.SelectedValuePath = nameof(KeyChoice.Key);
        _kind.ItemsSource = Kinds;
        _kind.DisplayMemberPath = nameof(KeyChoice.Label);
        _kind.SelectedValuePath = nameof(KeyChoice.Key);
        _id.IsReadOnly = true;
        _id.ToolTip = "提供方 ID 由预设生成，创建后不可修改。";
        // Ticking clear empties the key box, so a save never sends a new key and a clear request
        // together.
        _clearKey.Checked += (_, _) => { if (_clearKey.IsChecked == true) _key.Clear(); };
        // Typing a key unticks clear, for the same reason.
        _key.PasswordChanged += (_, _) => { if (_key.Password.Length > 0) _clearKey.IsChecked = false; UpdateKeyStatus(); };
        _clearKey.Checked += (_, _) => UpdateKeyStatus();
        _clearKey.Unchecked += (_, _) => UpdateKeyStatus();
        _enabled.Checked += (_, _) => UpdateKeyStatus();
        _enabled.Unchecked += (_, _) => UpdateKeyStatus();
        _allowNoKey.ToolTip = "仅 http://localhost、127.0.0.1 或 ::1 可不配置 Key；后端会再次验证地址。";

        body.Children.Add(Section("模型列表"));
        body.Children.Add(new TextBlock
        {
            Text = "每行：ID | 显示名 | 输入价 | 输出价 | 币种 | 生图 | 能力 | 输出上限 | 上下文\n能力可填 reasoning、structured_json、vision、long_context，逗号分隔；空白单价表示未知，不是零价。",
            Foreground = Brush("#668087"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8),
        });
        body.Children.Add(_models);

        body.Children.Add(Section("默认路由"));
        var routes = new Grid();
        // One equal-width column per route; the next loop puts route i in column i.
        for (var column = 0; column < RouteNames.Length; column++)
            routes.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (var index = 0; index < RouteNames.Length; index++)
        {
            var (key, label) = RouteNames[index];
            var panel = new StackPanel { Margin = new Thickness(0, 0, 10, 8) };
            panel.Children.Add(new TextBlock { Text = label, Foreground = Brush("#668087"), Margin = new Thickness(0, 0, 0, 3) });
            var route = new ComboBox { MinWidth = 150 };
            // Dictionary.Add throws on a repeated key, so every RouteNames key must be unique.
            _routes.Add(key, route);
            panel.Children.Add(route);
            Grid.SetColumn(panel, index);
            routes.Children.Add(panel);
        }
        body.Children.Add(routes);
        body.Children.Add(new TextBlock
        {
            Text = "本窗口不请求模型列表、不发送测试请求，也不校验供应商在线权限。",
            Foreground = Brush("#A56A32"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0),
        });

        Content = root;
    }

    /// <summary>
    /// Places a label in column 0 and the control in column 1 of a new row. Text and password boxes
    /// get extra padding; other controls keep their own padding.
    /// </summary>
    private void AddField(Grid grid, int row, string label, FrameworkElement control)
    {
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var text = new TextBlock
        {
            Text = label,
            Foreground = Brush("#668087"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 8),
            MinWidth = 100,
        };
        control.Margin = new Thickness(0, 0, 0, 8);
        if (control is Control input)
            input.Padding = control is TextBox or PasswordBox ? new Thickness(8, 6, 8, 6) : input.Padding;
        Grid.SetRow(text, row);
        Grid.SetColumn(text, 0);
        Grid.SetRow(control, row);
        Grid.SetColumn(control, 1);
        grid.Children.Add(text);
        grid.Children.Add(control);
    }

    private static TextBlock Section(string text) => new()
    {
        Text = text, FontSize = 14, FontWeight = FontWeights.SemiBold,
        Foreground = Brush("#18333B"), Margin = new Thickness(0, 16, 0, 8),
    };

    /// <summary>
    /// Parses a color string such as "#18333B" into a new brush on every call.
    /// </summary>
    private static Brush Brush(string color) => (Brush)new BrushConverter().ConvertFromString(color)!;

    private static Button Button(string label, System.Action action)
    {
        var button = new Button { Content = label, MinWidth = 80, Margin = new Thickness(0, 0, 8, 8) };
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// The click handler awaits the action, so the Task is observed. No exception handling happens
    /// here; ReloadAsync and SaveAsync catch their own errors and report them in _status.
    /// </summary>
    private static Button AsyncButton(string label, System.Func<System.Threading.Tasks.Task> action, bool primary = false)
    {
        var button = new Button { Content = label, MinWidth = 80, Margin = new Thickness(0, 0, 8, 8) };
        if (primary)
        {
            button.Background = Brush("#176B87");
            button.Foreground = Brushes.White;
        }
        button.Click += async (_, _) => await action();
        return button;
    }

    /// <summary>
    /// Reads the configuration, refills the picker and selects the first provider. When there are
    /// no providers, the domestic preset is loaded instead. Any failure, including a missing
    /// providers property, is shown in the status line and the form keeps whatever it held before.
    /// </summary>
    private async System.Threading.Tasks.Task ReloadAsync()
    {
        try
        {
            _loading = true;
            _config = await _engine.ReadModelConfigAsync();
            var providers = _config.GetProperty("providers").EnumerateArray().ToArray();
            _providerPicker.ItemsSource = providers.Select(p => new ProviderChoice(
                p.GetProperty("id").GetString() ?? "",
                p.GetProperty("name").GetString() ?? "")).ToArray();
            if (_providerPicker.Items.Count > 0)
            {
                // With _loading set, changing SelectedIndex does not run the SelectionChanged
                // handler, so the provider is loaded once by the explicit call that follows.
                _providerPicker.SelectedIndex = 0;
                LoadSelectedProvider();
            }
            else
                NewPreset("domestic");
            // Runs after the provider is loaded, because LoadSelectedProvider clears _loading and
            // route filling does not depend on it.
            SetRoutesFromConfig();
            _status.Text = "模型配置已读取；API Key 未回显。";
        }
        catch (System.Exception exception)
        {
            _status.Text = "读取模型配置失败：" + exception.Message;
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Builds one option list shared by all route combo boxes. It starts with an empty "不更改" entry
    /// and then adds one "providerId/modelId" entry per model of every provider. For example,
    /// provider "deepseek" named DeepSeek with a model "chat" that has no label gives the value
    /// "deepseek/chat" and the label "DeepSeek · chat".
    /// </summary>
    private void SetRoutesFromConfig()
    {
        var providers = _config.GetProperty("providers").EnumerateArray().ToArray();
        var options = new List<RouteChoice> { new("", "不更改") };
        foreach (var provider in providers)
        {
            // Providers without a models property add no route options.
            if (!provider.TryGetProperty("models", out var models)) continue;
            foreach (var model in models.EnumerateArray())
            {
                var id = provider.GetProperty("id").GetString() ?? "";
                var modelId = model.GetProperty("id").GetString() ?? "";
                options.Add(new($"{id}/{modelId}", $"{provider.GetProperty("name").GetString() ?? id} · {(model.TryGetProperty("label", out var label) ? label.GetString() : modelId)}"));
            }
        }
        foreach (var (key, combo) in _routes)
        {
            var current = _config.TryGetProperty("routes", out var routes) && routes.TryGetProperty(key, out var value)
                ? value.GetString()
                : "";
            combo.ItemsSource = options.ToArray();
            combo.DisplayMemberPath = nameof(RouteChoice.Label);
            combo.SelectedValuePath = nameof(RouteChoice.Value);
            // A stored route that matches none of the options, such as a deleted model, shows as
            // "不更改" rather than an empty selection. If it stays there, SaveAsync leaves that route
            // out.
            combo.SelectedValue = options.Any(o => o.Value == current) ? current : "";
        }
    }

    /// <summary>
    /// Copies the selected provider's JSON into the form. It returns early when nothing is
    /// selected, when _config is not a JSON object, or when no provider has the selected id; the
    /// last case covers an unsaved preset that is not in _config yet.
    /// </summary>
    private void LoadSelectedProvider()
    {
        if (_providerPicker.SelectedItem is not ProviderChoice selected
            || !_config.ValueKind.Equals(JsonValueKind.Object))
            return;
        if (!_config.TryGetProperty("providers", out var providers)) return;
        var provider = providers.EnumerateArray()
            .FirstOrDefault(p => p.GetProperty("id").GetString() == selected.Id);
        if (provider.ValueKind != JsonValueKind.Object) return;

        _loading = true;
        _id.Text = Read(provider, "id");
        _name.Text = Read(provider, "name");
        // Read falls back to "custom" and "openai" when the property is missing or is not a
        // string, so the combo boxes always have a known value.
        _series.SelectedValue = Read(provider, "series", "custom");
        _kind.SelectedValue = Read(provider, "kind", "openai");
        _baseUrl.Text = Read(provider, "base_url");
        _keyConfigured = provider.TryGetProperty("has_key", out var hasKey) && hasKey.GetBoolean();
        _clearKey.IsChecked = false;
        _enabled.IsChecked = provider.TryGetProperty("enabled", out var enabled) && enabled.GetBoolean();
        _allowNoKey.IsChecked = provider.TryGetProperty("allow_no_key", out var noKey) && noKey.GetBoolean();
        // Each model becomes one pipe-separated line in the column order that BuildProvider
        // parses, so loading and saving round-trip through the same text format.
        _models.Text = string.Join(System.Environment.NewLine,
            provider.GetProperty("models").EnumerateArray().Select(FormatModel));
        // The key box is always emptied because saved keys are never sent back. _loading is
        // cleared before UpdateKeyStatus so that the status text is refreshed.
        _key.Clear();
        _loading = false;
        UpdateKeyStatus();
    }

    /// <summary>
    /// Adds an unsaved provider built from the first preset of the given series. It stays only in
    /// the picker until SaveAsync sends it.
    /// </summary>
    private void NewPreset(string series)
    {
        var preset = Presets.Where(p => p.Series == series).ToArray()[0];
        var existing = _providerPicker.ItemsSource;
        var ids = existing?.Cast<ProviderChoice>()
            .Select(x => x.Id)
            .ToHashSet(System.StringComparer.OrdinalIgnoreCase) ?? new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        var id = preset.Id;
        var suffix = 2;
        while (ids.Contains(id)) id = preset.Id + "-" + suffix++;
        var choice = new ProviderChoice(id, preset.Name + (id == preset.Id ? "" : " " + (suffix - 1)));
        // The picker's existing choices are kept and the new one is appended last, then it is
        // selected under _loading so the SelectionChanged handler does not run.
        var choices = ids.Select(known => ((IEnumerable<ProviderChoice>)_providerPicker.ItemsSource).First(x => x.Id == known))
            .Append(choice)
            .ToArray();
        _loading = true;
        _providerPicker.ItemsSource = choices;
        _providerPicker.SelectedItem = choice;
        _id.Text = id;
        _name.Text = choice.Name;
        _series.SelectedValue = preset.Series;
        _kind.SelectedValue = preset.Kind;
        _baseUrl.Text = preset.BaseUrl;
        _keyConfigured = false;
        _key.Clear();
        _clearKey.IsChecked = false;
        _enabled.IsChecked = false;
        // Only the local series starts with the no-key option ticked. Every preset starts
        // disabled.
        _allowNoKey.IsChecked = series == "local";
        _models.Clear();
        _loading = false;
        UpdateKeyStatus();
        _status.Text = "预设已载入并保持停用。填写模型 ID、价格和预算后再启用。";
    }

    /// <summary>
    /// Builds the provider from the form, sends it with every route that has a non-empty selection,
    /// and rebuilds the picker from the returned configuration. Parse errors from BuildProvider and
    /// failures from the sidecar both end in the catch block with the prefix "未保存", and in that
    /// case the form is left as it was.
    /// </summary>
    private async System.Threading.Tasks.Task SaveAsync()
    {
        try
        {
            var provider = BuildProvider();
            var routes = new Dictionary<string, string>();
            foreach (var entry in _routes)
                if (entry.Value.SelectedValue is string route && route.Length > 0)
                    routes[entry.Key] = route;
            _config = await _engine.SaveModelConfigAsync(provider, routes);
            _providerPicker.ItemsSource = _config.GetProperty("providers").EnumerateArray().Select(p => new ProviderChoice(
                p.GetProperty("id").GetString() ?? "",
                p.GetProperty("name").GetString() ?? "")).ToArray();
            // Selecting by Id value lets the saved provider be found again in the newly built
            // choice list.
            _providerPicker.SelectedValuePath = nameof(ProviderChoice.Id);
            _providerPicker.SelectedValue = _id.Text;
            SetRoutesFromConfig();
            _key.Clear();
            // The key state comes from the configuration returned by the save, so a cleared or
            // newly stored key is shown the way the sidecar recorded it.
            _keyConfigured = HasKey(_id.Text);
            UpdateKeyStatus();
            _status.Text = "已保存到本机受保护配置；未发起模型调用。";
        }
        catch (System.Exception exception)
        {
            _status.Text = "未保存：" + exception.Message;
        }
    }

    /// <summary>
    /// Turns the form into the provider payload. Each non-blank line of the model list is one model
    /// with the cells "id | label | price in | price out | currency | image | capabilities | max
    /// output | context". For example, "m1 | M One | 0.5 | | usd | image | reasoning, vision |
    /// 8192" gives price_in 0.5, price_out null, price_currency "USD", image_generation true, two
    /// capabilities and max_output_tokens 8192, and no context_window.
    /// </summary>
    private Dictionary<string, object?> BuildProvider()
    {
        var id = _id.Text.Trim();
        var models = new List<object?>();
        foreach (var line in _models.Text.Split(["\r\n", "\n"], System.StringSplitOptions.RemoveEmptyEntries))
        {
            var cells = line.Split('|').Select(x => x.Trim()).ToArray();
            // Blank lines are already removed by the split, but a line of only spaces or one that
            // starts with "|" has an empty first cell and stops the save.
            if (cells.Length < 1 || string.IsNullOrWhiteSpace(cells[0]))
                throw new System.InvalidOperationException("模型 ID 不能为空。每个模型单独一行。");
            var row = new Dictionary<string, object?>
            {
                ["id"] = cells[0],
                ["label"] = At(cells, 1, cells[0]),
            };
            PutDecimal(row, "price_in", At(cells, 2));
            PutDecimal(row, "price_out", At(cells, 3));
            var currency = At(cells, 4).ToUpperInvariant();
            if (currency.Length > 0) row["price_currency"] = currency;
            if (At(cells, 5).Length > 0)
            {
                var raw = At(cells, 5).ToLowerInvariant();
                // Besides "image", the values "yes" and "true" are accepted in any letter case.
                var image = raw is "image" or "yes" or "true";
                if (!image) throw new System.InvalidOperationException("生图字段只接受 image 或留空。");
                row["image_generation"] = true;
            }
            var capabilities = At(cells, 6).Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
            if (capabilities.Length > 0) row["capabilities"] = capabilities;
            PutInteger(row, "max_output_tokens", At(cells, 7));
            PutInteger(row, "context_window", At(cells, 8));
            models.Add(row);
        }
        var value = new Dictionary<string, object?>
        {
            ["id"] = id,
            ["name"] = _name.Text.Trim(),
            ["series"] = _series.SelectedValue as string,
            ["kind"] = _kind.SelectedValue as string,
            ["base_url"] = _baseUrl.Text.Trim(),
            ["enabled"] = _enabled.IsChecked == true,
            ["allow_no_key"] = _allowNoKey.IsChecked == true,
            ["models"] = models,
        };
        // Clearing wins over a typed key. With neither set, the payload has no key fields, which
        // leaves a stored key as it is.
        if (_clearKey.IsChecked == true) value["clear_key"] = true;
        else if (_key.Password.Length > 0) value["api_key"] = _key.Password;
        return value;
    }

    /// <summary>
    /// Throws if _config has no providers array. It is called only after a save has returned a
    /// configuration.
    /// </summary>
    private bool HasKey(string id) => _config.GetProperty("providers").EnumerateArray()
        .Any(p => p.GetProperty("id").GetString() == id && p.TryGetProperty("has_key", out var value) && value.GetBoolean());

    /// <summary>
    /// Status priority is a typed key first, then a clear request, then a stored key, then none.
    /// </summary>
    private void UpdateKeyStatus()
    {
        if (_loading) return;
        _keyStatus.Text = _key.Password.Length > 0 ? "将更新 Key（保存后清空输入）"
            : _clearKey.IsChecked == true ? "保存时清除已存 Key"
            : _keyConfigured ? "已有 Key（不回显，留空则保留）" : "未配置 Key";
    }

    /// <summary>
    /// Writes one model back as a pipe-separated line in BuildProvider's column order. Missing
    /// properties become empty cells, so they are read as unknown when saved again.
    /// </summary>
    private static string FormatModel(JsonElement model)
    {
        var values = new[] { "id", "label", "price_in", "price_out", "price_currency" }
            .Select(key => model.TryGetProperty(key, out var value) ? value.ToString() : "").ToList();
        values.Add(model.TryGetProperty("image_generation", out var image) && image.GetBoolean() ? "image" : "");
        values.Add(model.TryGetProperty("capabilities", out var capabilities) && capabilities.ValueKind == JsonValueKind.Array
            ? string.Join(',', capabilities.EnumerateArray().Select(x => x.GetString())!)
            : "");
        values.Add(model.TryGetProperty("max_output_tokens", out var output) ? output.ToString() : "");
        values.Add(model.TryGetProperty("context_window", out var context) ? context.ToString() : "");
        return string.Join(" | ", values);
    }

    /// <summary>
    /// Returns the fallback for a missing property, a non-string value such as a number or null, or
    /// a null string.
    /// </summary>
    private static string Read(JsonElement value, string key, string fallback = "") =>
        value.TryGetProperty(key, out var item) && item.ValueKind == JsonValueKind.String
            ? item.GetString() ?? fallback
            : fallback;

    /// <summary>
    /// Cells arrive already trimmed, so an empty cell and a cell past the end of the line both give
    /// the fallback. For example, At(["m1"], 1, "m1") returns "m1", which is why an omitted label
    /// becomes the id.
    /// </summary>
    private static string At(string[] values, int index, string fallback = "") =>
        index < values.Length && values[index].Length > 0 ? values[index] : fallback;

    /// <summary>
    /// A blank price is stored as an explicit null rather than left out. Parsing uses the invariant
    /// culture, so "0.5" is accepted and "0,5" is rejected, and negative values are rejected too.
    /// </summary>
    private static void PutDecimal(Dictionary<string, object?> row, string key, string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            row[key] = null;
            return;
        }
        if (!decimal.TryParse(raw, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var value) || value < 0)
            throw new System.InvalidOperationException(key + " 必须是非负数字，或留空表示未知。输入请使用英文小数点。");
        row[key] = value;
    }

    /// <summary>
    /// A blank value leaves the key out of the row entirely. Otherwise the value must parse as an
    /// integer from 256 to 10,000,000 inclusive, so 255 or "8k" stops the save.
    /// </summary>
    private static void PutInteger(Dictionary<string, object?> row, string key, string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return;
        if (!int.TryParse(raw, out var value) || value is < 256 or > 10000000)
            throw new System.InvalidOperationException(key + " 必须为 256 至 10000000 的整数，或留空。");
        row[key] = value;
    }

    private static readonly KeyChoice[] Series =
    [
        new("domestic", "国产模型"),
        new("openai", "ChatGPT / OpenAI"),
        new("gemini", "Gemini"),
        new("local", "本地模型"),
        new("custom", "其他提供方"),
    ];
    private static readonly KeyChoice[] Kinds =
    [
        new("openai", "OpenAI 兼容"),
        new("anthropic", "Anthropic"),
        new("gemini", "Gemini 原生"),
    ];
    /// <summary>
    /// The keys are the route names sent in the save payload and looked up under "routes" in the
    /// configuration; the labels are only shown above each combo box.
    /// </summary>
    private static readonly (string Key, string Label)[] RouteNames =
    [
        ("outline", "灵感与大纲"),
        ("draft", "开篇与正文"),
        ("polish", "文字精修"),
        ("review", "诊断与复盘"),
    ];
    /// <summary>
    /// NewPreset takes the first entry whose series matches, so in this order the domestic button
    /// yields deepseek and the gemini button yields gemini-openai.
    /// </summary>
    private static readonly (string Id, string Name, string Series, string Kind, string BaseUrl)[] Presets =
    [
        ("deepseek", "DeepSeek", "domestic", "openai", "https://api.deepseek.com"),
        ("qwen-bailian", "通义千问 / 阿里云百炼", "domestic", "openai", "https://dashscope.aliyuncs.com/compatible-mode/v1"),
        ("zhipu-glm", "智谱 GLM", "domestic", "openai", "https://open.bigmodel.cn/api/paas/v4"),
        ("moonshot-kimi", "Kimi / Moonshot", "domestic", "openai", "https://api.moonshot.cn/v1"),
        ("tencent-hunyuan", "腾讯混元", "domestic", "openai", "https://api.hunyuan.cloud.tencent.com/v1"),
        ("doubao-ark", "豆包 / 火山方舟", "domestic", "openai", "https://ark.cn-beijing.volces.com/api/v3"),
        ("openai", "ChatGPT / OpenAI API", "openai", "openai", "https://api.openai.com/v1"),
        ("gemini-openai", "Gemini API", "gemini", "openai", "https://generativelanguage.googleapis.com/v1beta/openai"),
        ("gemini-native", "Gemini API（原生协议）", "gemini", "gemini", "https://generativelanguage.googleapis.com/v1beta"),
        ("custom-api", "自定义兼容接口", "custom", "openai", "https://api.example.com/v1"),
        ("ollama-local", "本地 Ollama", "local", "openai", "http://127.0.0.1:11434/v1"),
    ];
    /// <summary>
    /// The picker sets no DisplayMemberPath, so each item is shown through ToString as "Name · Id".
    /// </summary>
    private sealed record ProviderChoice(string Id, string Name)
    {
        public override string ToString() => Name + " · " + Id;
    }
    private sealed record KeyChoice(string Key, string Label);
    /// <summary>
    /// Route combo boxes display Label through DisplayMemberPath and store Value, the
    /// "providerId/modelId" string, or an empty string for no change.
    /// </summary>
    private sealed record RouteChoice(string Value, string Label)
    {
        public override string ToString() => Label;
    }
}
