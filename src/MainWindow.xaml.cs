/*
 * Hosts the writing workbench web app in a WebView2 control and guards its lifecycle. In local
 * mode it starts a DesktopWebHost and browses to the origin that host returns; in remote mode it
 * browses to the saved HTTPS workspace origin. After navigation it polls the page with scripts
 * until every required module entry and marker element is present, or waits first for a remote
 * sign-in page to clear. Navigations away from the workbench origin are cancelled and handed to
 * the system shell. Closing and switching workspaces first query the page for running tasks,
 * transfers and unsaved edits, and flush chat history.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;

namespace MOWrite.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Only the length of this list is read in C#; the verification scripts carry their own copies
    /// of the same names, so all three lists must change together.
    /// </summary>
    private static readonly string[] RequiredViews = ["health", "studio", "short", "autopilot", "chat", "market", "cards", "codex", "scenes", "memos", "story", "foreshadows", "archive", "cover", "research", "styles", "ai", "tasks", "models", "rules", "cost", "license", "settings", "furnace"];
    /// <summary>
    /// Cancelled only when the window really closes, which aborts pending startup and verification
    /// waits.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Null in remote mode and after a failed start; only a local host carries the Sidecar engine
    /// that native windows need.
    /// </summary>
    private DesktopWebHost? _host;
    /// <summary>
    /// Scheme, host and port of this address decide which navigations stay inside the view.
    /// </summary>
    private Uri? _origin;
    /// <summary>
    /// Set for the whole of LoadWorkbenchAsync so Loaded, Retry and workspace switching cannot run
    /// two starts at once.
    /// </summary>
    private bool _initializing;
    /// <summary>
    /// True while a remote sign-in page is shown; the NavigationCompleted handler then re-checks
    /// each finished navigation.
    /// </summary>
    private bool _awaitingRemoteSignIn;
    private bool _checkingRemoteSignIn;
    /// <summary>
    /// Incremented on every start so a sign-in check from an earlier start can see it is stale and
    /// leave the current flags and error panel alone.
    /// </summary>
    private int _workspaceEpoch;
    private bool _closing;
    /// <summary>
    /// _closing marks a close check in progress; _allowClose lets the second Close call through
    /// without asking again.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Stays empty unless the navigation smoke test ran; then it holds "seeded" or "restored".
    /// </summary>
    private string _smokePersistence = "";
    private WorkspaceProfile _workspaceProfile = WorkspaceProfile.Local;

    public MainWindow()
    {
        InitializeComponent();
        // UIA exposes this real WebView2 as a Document, which per-control UIA
        // testids cannot reach. Name the container and the status it carries so
        // external UI automation can reach the desktop shell too.
        System.Windows.Automation.AutomationProperties.SetAutomationId(AppView, "MainWebView");
        System.Windows.Automation.AutomationProperties.SetAutomationId(WebAppStatus, "WebAppStatus");
        System.Windows.Automation.AutomationProperties.SetAutomationId(WorkspaceButton, "WorkspaceButton");
    }

    /// <summary>
    /// Both handlers are async void, so LoadWorkbenchAsync catches its own errors and reports them
    /// in the loading panel instead of throwing.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        await LoadWorkbenchAsync();
    }

    private async void Retry_Click(object sender, RoutedEventArgs e)
    {
        await LoadWorkbenchAsync();
    }

    private async Task LoadWorkbenchAsync()
    {
        if (_initializing)
        {
            return;
        }

        // The view is hidden and the previous host disposed before anything new starts, so a retry
        // never shows a half-loaded page or leaves an old host running.
        _initializing = true;
        _awaitingRemoteSignIn = false;
        _checkingRemoteSignIn = false;
        _workspaceEpoch++;
        RetryButton.Visibility = Visibility.Collapsed;
        StartupError.Visibility = Visibility.Collapsed;
        StartupMessage.Text = "正在启动本机写作引擎…";
        LoadingPanel.Visibility = Visibility.Visible;
        AppView.Visibility = Visibility.Collapsed;
        _host?.Dispose();
        _host = null;

        try
        {
            _workspaceProfile = WorkspaceProfile.Load();
            // Any mode other than "remote" is treated as local storage here and below.
            WorkspaceStorageLabel.Text = _workspaceProfile.Mode == "remote" ? "HTTPS 工作区" : "本机保存";
            // The WebView2 core is created once per window; later starts reuse it, so
            // ConfigureBrowser attaches its handlers only a single time.
            if (AppView.CoreWebView2 is null)
            {
                // Browser profile data lives under LocalApplicationData in a folder per
                // App.DataIdentity, which keeps the localStorage checked by the persistence smoke
                // test across launches.
                var runtimeDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MOWrite", "WebView2Data", App.DataIdentity);
                Directory.CreateDirectory(runtimeDataFolder);
                AppView.CreationProperties = new CoreWebView2CreationProperties
                {
                    UserDataFolder = runtimeDataFolder,
                    Language = "zh-CN"
                };
                await AppView.EnsureCoreWebView2Async();
                ConfigureBrowser(AppView.CoreWebView2 ?? throw new InvalidOperationException("WebView2 尚未完成初始化。"));
            }

            StartupMessage.Text = _workspaceProfile.Mode == "remote" ? "正在连接私人工作区…" : "正在连接完整工作台…";
            if (_workspaceProfile.Mode == "remote")
            {
                _host = null;
                // The trailing slash makes the remote origin a directory root for navigation.
                _origin = new Uri(_workspaceProfile.Origin + "/", UriKind.Absolute);
            }
            else
            {
                _host = new DesktopWebHost(AppContext.BaseDirectory);
                _origin = await _host.StartAsync(_lifetime.Token);
            }
            // Throws on a failed load, on the 30 second timeout, or when module verification
            // fails; all of these end in the catch below.
            await NavigateAndVerifyAsync(_origin, _lifetime.Token);

            LoadingPanel.Visibility = Visibility.Collapsed;
            AppView.Visibility = Visibility.Visible;
        }
        catch (Exception error)
        {
            _host?.Dispose();
            _host = null;
            StartupMessage.Text = "本机工作台暂时无法启动。";
            StartupError.Text = error is WebView2RuntimeNotFoundException
                ? "系统缺少 Microsoft Edge WebView2 Runtime。安装该运行环境后，点击“重新连接”即可继续。"
                : error.Message;
            StartupError.Visibility = Visibility.Visible;
            RetryButton.Visibility = Visibility.Visible;
            WebAppStatus.Text = "未连接";
        }
        finally
        {
            _initializing = false;
        }
    }

    /// <summary>
    /// Switches to a new workspace profile and, if that start fails, saves and reloads the previous
    /// profile; both errors are combined when the restore fails too.
    /// </summary>
    private async void Workspace_Click(object sender, RoutedEventArgs e)
    {
        WorkspaceProfile? previous = null;
        try
        {
            // Leaving the current page is subject to the same checks as closing the window.
            if (!await ConfirmWebWorkbenchCloseAsync())
            {
                return;
            }
            previous = WorkspaceProfile.Load();
            var window = new WorkspaceConnectionWindow(previous) { Owner = this };
            if (window.ShowDialog() != true || window.Result is null)
            {
                return;
            }
            window.Result.Save();
            _workspaceProfile = window.Result;
            await LoadWorkbenchAsync();
            // LoadWorkbenchAsync reports failure only through the error panel, so a visible error
            // is turned back into an exception to trigger the restore path.
            if (StartupError.Visibility == Visibility.Visible)
            {
                throw new InvalidOperationException(StartupError.Text);
            }
        }
        catch (Exception error)
        {
            // previous is null when the close check itself threw, and then nothing is restored.
            if (previous is not null)
            {
                try
                {
                    previous.Save();
                    _workspaceProfile = previous;
                    await LoadWorkbenchAsync();
                    if (StartupError.Visibility == Visibility.Visible)
                    {
                        throw new InvalidOperationException(StartupError.Text);
                    }
                }
                catch (Exception restoreError)
                {
                    error = new AggregateException(error, restoreError);
                }
            }
            // The message says the current page stays open in every failure case, including when
            // the restore also failed.
            MessageBox.Show(this, "工作区切换未完成，当前页面保持打开。\n" + error.Message, "MO write", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Called once after the core is created; it wires navigation filtering, the remote sign-in
    /// watcher, native window requests from the page and new-window handling.
    /// </summary>
    private void ConfigureBrowser(CoreWebView2 browser)
    {
        browser.Settings.AreDevToolsEnabled = false;
        browser.Settings.AreDefaultContextMenusEnabled = true;
        browser.Settings.IsStatusBarEnabled = false;
        browser.NavigationStarting += (_, args) =>
        {
            // Allowed only when scheme, host and port match _origin; before _origin is set every
            // navigation is cancelled.
            if (IsLocalWorkbenchUrl(args.Uri))
            {
                return;
            }
            args.Cancel = true;
            // OpenExternal ignores anything that is not https or mailto, so such links are
            // cancelled and go nowhere.
            OpenExternal(args.Uri);
        };
        browser.NavigationCompleted += async (_, args) =>
        {
            // The watcher runs only after startup finished, while a remote sign-in page is
            // pending, when no earlier check is still running, and for successful loads.
            if (_initializing || !_awaitingRemoteSignIn || _checkingRemoteSignIn || _workspaceProfile.Mode != "remote" || !args.IsSuccess)
            {
                return;
            }
            var epoch = _workspaceEpoch;
            _checkingRemoteSignIn = true;
            try
            {
                // Still on the sign-in page: stay in waiting mode and check again on the next
                // completed navigation.
                if (await IsRemoteSignInPageAsync())
                {
                    return;
                }
                await VerifyCompleteWorkbenchAsync(_lifetime.Token);
                // The flag is cleared only if no new start began while verification was awaited.
                if (epoch == _workspaceEpoch)
                {
                    _awaitingRemoteSignIn = false;
                }
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
            {
            }
            catch (Exception error)
            {
                // Errors from a superseded start or during closing are dropped so they do not
                // overwrite the current state.
                if (epoch != _workspaceEpoch || _closing)
                {
                    return;
                }
                _awaitingRemoteSignIn = false;
                StartupMessage.Text = "远端工作区尚未就绪。";
                StartupError.Text = error.Message;
                StartupError.Visibility = Visibility.Visible;
                RetryButton.Visibility = Visibility.Visible;
                // The loading panel with Retry is shown again over the page when the workspace
                // fails verification after sign-in.
                LoadingPanel.Visibility = Visibility.Visible;
                WebAppStatus.Text = "未连接";
            }
            finally
            {
                if (epoch == _workspaceEpoch)
                {
                    _checkingRemoteSignIn = false;
                }
            }
        };
        // The page asks for the native model center and creation windows. They talk to the local
        // engine, so in the remote workspace (no local engine) the request is ignored.
        browser.WebMessageReceived += async (_, args) =>
        {
            // No local host means remote mode or a failed start; then the message is ignored
            // silently.
            if (_host?.Sidecar is not { } engine)
            {
                return;
            }
            try
            {
                // Expected shapes are {"open":"models"} or
                // {"open":"creation","book":...,"skill":...,"chapter":...}; a missing "open" or a
                // wrongly typed value throws and ends in the warning box below.
                using var message = JsonDocument.Parse(args.WebMessageAsJson);
                var request = message.RootElement;
                // Unknown "open" values match no case and are ignored.
                switch (request.GetProperty("open").GetString())
                {
                    case "models":
                        new ModelCenterWindow(engine).Show();
                        break;
                    case "creation":
                        // A null book id is passed on as an empty string.
                        var book = await engine.ReadBookAsync(request.GetProperty("book").GetString() ?? "");
                        new CreationWindow(engine, book,
                            request.TryGetProperty("skill", out var skill) ? skill.GetString() : null,
                            request.TryGetProperty("chapter", out var chapter) ? chapter.GetInt32() : 1).Show();
                        break;
                }
            }
            catch (Exception error)
            {
                MessageBox.Show(this, "无法打开窗口。\n" + error.Message, "MO write", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        };
        // External links stay outside the workbench window.
        browser.NewWindowRequested += (_, args) =>
        {
            // Every new-window request is swallowed, same-origin ones included, so only https and
            // mailto targets open, and only in the system browser.
            args.Handled = true;
            OpenExternal(args.Uri);
        };
    }

    /// <summary>
    /// Navigates and waits for the result, then either enters remote sign-in waiting mode or
    /// verifies the full workbench.
    /// </summary>
    private async Task NavigateAndVerifyAsync(Uri address, CancellationToken cancellationToken)
    {
        // Continuations run asynchronously so awaiting code does not run inline inside the
        // WebView2 event callback.
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnNavigationCompleted(object? _, CoreWebView2NavigationCompletedEventArgs args)
        {
            if (args.IsSuccess)
            {
                completion.TrySetResult(true);
            }
            else
            {
                // A failed load becomes an exception carrying the WebView2 error status.
                completion.TrySetException(new InvalidOperationException("完整工作台页面加载失败：" + args.WebErrorStatus));
            }
        }

        // The handler is attached before the navigation starts so a fast completion cannot be
        // missed. It is removed in finally so later navigations do not touch a completed task.
        // Navigate also starts a navigation when the view already shows this address, where
        // setting an unchanged Source would not.
        AppView.NavigationCompleted += OnNavigationCompleted;
        try
        {
            AppView.CoreWebView2!.Navigate(address.AbsoluteUri);
            // WaitAsync throws TimeoutException after 30 seconds and OperationCanceledException
            // when the window closes.
            await completion.Task.WaitAsync(TimeSpan.FromSeconds(30), cancellationToken);
            // In sign-in mode the method returns without verification, so the caller still reveals
            // the view and the user can sign in there.
            if (_workspaceProfile.Mode == "remote" && await IsRemoteSignInPageAsync())
            {
                _awaitingRemoteSignIn = true;
                WebAppStatus.Text = "请先登录工作区";
                System.Windows.Automation.AutomationProperties.SetHelpText(WebAppStatus, "登录后自动连接写作台；也可以切换回本机工作区。");
                return;
            }
            await VerifyCompleteWorkbenchAsync(cancellationToken);
        }
        finally
        {
            AppView.NavigationCompleted -= OnNavigationCompleted;
        }
    }

    /// <summary>
    /// ExecuteScriptAsync returns a JSON-encoded result; the script forces a boolean, so only a
    /// literal true counts as the sign-in page.
    /// </summary>
    private async Task<bool> IsRemoteSignInPageAsync()
    {
        if (_workspaceProfile.Mode != "remote" || AppView.CoreWebView2 is null)
        {
            return false;
        }
        var raw = await AppView.CoreWebView2.ExecuteScriptAsync("!!document.querySelector('meta[name=mowrite-workspace-signin][content=enabled]')");
        using var document = JsonDocument.Parse(raw);
        return document.RootElement.ValueKind == JsonValueKind.True;
    }

    /// <summary>
    /// Polls up to 40 times with 250 ms pauses, about ten seconds plus script time, because the
    /// page builds its navigation after the load event.
    /// </summary>
    private async Task VerifyCompleteWorkbenchAsync(CancellationToken cancellationToken)
    {
        string? lastState = null;
        for (var attempt = 0; attempt < 40; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The script returns JSON.stringify output, so the result comes back as a JSON string
            // that holds JSON, which is why it is parsed twice below.
            var raw = await AppView.CoreWebView2!.ExecuteScriptAsync("""
                (() => {
                  const views = Array.from(document.querySelectorAll('.nav-btn[data-view]')).map(x => x.dataset.view);
                  const required = ['health','studio','short','autopilot','chat','market','cards','codex','scenes','memos','story','foreshadows','archive','cover','research','styles','ai','tasks','models','rules','cost','license','settings','furnace'];
                  const missing = required.filter(x => !views.includes(x));
                  const markers = {
                    ideas: !!document.querySelector('#cardsHost'),
                    settlement: !!document.querySelector('#settlementPanel'),
                    settings: !!document.querySelector('#view-settings'),
                    models: !!document.querySelector('#provGrid'),
                    autopilot: !!document.querySelector('#autoCreate'),
                    short: !!document.querySelector('#shortWorkspace'),
                    skills: !!document.querySelector('#skillSelect'),
                    theme: !!document.querySelector('#btnTheme'),
                    furnace: !!document.querySelector('#view-furnace')
                  };
                  return JSON.stringify({modules: views.length, missing, markers});
                })()
                """);
            using var outer = JsonDocument.Parse(raw);
            // A non-string result is kept as raw text, so a null result reads as "null" and is
            // parsed again.
            lastState = outer.RootElement.ValueKind == JsonValueKind.String ? outer.RootElement.GetString() : outer.RootElement.GetRawText();
            if (!string.IsNullOrWhiteSpace(lastState))
            {
                using var state = JsonDocument.Parse(lastState);
                // Fewer nav buttons than required means the page is still building, and the loop
                // waits. Once the count reaches 24, missing views or markers are final and throw
                // at once without further polling.
                if (state.RootElement.TryGetProperty("modules", out var module) && module.GetInt32() >= RequiredViews.Length)
                {
                    var missing = state.RootElement.GetProperty("missing").EnumerateArray()
                        .Select(x => x.GetString()).Where(x => x is not null).Cast<string>().ToArray();
                    var markers = state.RootElement.GetProperty("markers");
                    // Each marker must be a literal true; a missing or false property counts as
                    // absent.
                    var absentMarkers = new[] { "ideas", "settlement", "settings", "models", "autopilot", "short", "skills", "theme", "furnace" }
                        .Where(name => !markers.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.True)
                        .ToArray();
                    if (missing.Length == 0 && absentMarkers.Length == 0)
                    {
                        // The navigation test runs before the help text is built so the
                        // persistence result it sets is included.
                        if (string.Equals(Environment.GetEnvironmentVariable("MOWRITE_VERIFY_NAV"), "1", StringComparison.Ordinal))
                        {
                            await VerifyNavigationAsync(cancellationToken);
                        }
                        // Apart from the module count and persistence value, the help text is a
                        // fixed string.
                        var helpText = $"全量模块：{module.GetInt32()}；ideas=true;story=true;settings=true;models=true;autopilot=true;short=true;skills=true;theme=true;furnace=true;persistence={_smokePersistence}";
                        System.Windows.Automation.AutomationProperties.SetHelpText(WebAppStatus, helpText);
                        WebAppStatus.Text = _workspaceProfile.Mode == "remote" ? "远端已就绪" : "已就绪";
                        if (string.Equals(Environment.GetEnvironmentVariable("MOWRITE_VERIFY_NAV"), "1", StringComparison.Ordinal))
                        {
                            var result = JsonSerializer.Serialize(new { modules = module.GetInt32(), persistence = _smokePersistence, navigation = "passed" });
                            // The result file is written to the data root only when
                            // MOWRITE_VERIFY_NAV is "1".
                            File.WriteAllText(Path.Combine(App.ResolveDataRoot(), "desktop-smoke-result.json"), result);
                        }
                        return;
                    }
                    throw new InvalidOperationException("完整工作台缺少功能入口：" + string.Join(", ", missing.Concat(absentMarkers)));
                }
            }
            await Task.Delay(250, cancellationToken);
        }
        throw new TimeoutException("工作台页面已打开，但功能模块没有完成初始化。");
    }

    /// <summary>
    /// Smoke test that switches through every required view in the page, then returns to the
    /// starting view and records whether each became active.
    /// </summary>
    private async Task VerifyNavigationAsync(CancellationToken cancellationToken)
    {
        // The script starts the async check and returns at once; results are published to a window
        // global that is polled below, because ExecuteScriptAsync does not wait for the promise.
        await AppView.CoreWebView2!.ExecuteScriptAsync("""
            window.__MOWRITE_NAV_CHECK = null;
            (async () => {
              const required = ['health','studio','short','autopilot','chat','market','cards','codex','scenes','memos','story','foreshadows','archive','cover','research','styles','ai','tasks','models','rules','cost','license','settings','furnace'];
              const results = [];
              const start = window.W.S.view;
              for (const view of required) {
                try {
                  await window.W.switchView(view);
                  const node = document.querySelector('#view-' + view);
                  results.push({view, active: window.W.S.view === view && !!node && node.classList.contains('active'), error: ''});
                } catch (error) {
                  results.push({view, active: false, error: String(error)});
                }
              }
              await window.W.switchView(start);
              window.__MOWRITE_NAV_CHECK = JSON.stringify(results);
            })().catch(error => { window.__MOWRITE_NAV_CHECK = JSON.stringify([{view:'desktop-navigation',active:false,error:String(error)}]); });
            'navigation-check-started'
            """);
        string? json = null;
        // Up to 80 polls at 250 ms, about twenty seconds; an empty global means the check is still
        // running.
        for (var attempt = 0; attempt < 80; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var envelope = await AppView.CoreWebView2.ExecuteScriptAsync("window.__MOWRITE_NAV_CHECK || ''");
            using var outer = JsonDocument.Parse(envelope);
            json = outer.RootElement.ValueKind == JsonValueKind.String ? outer.RootElement.GetString() : null;
            if (!string.IsNullOrWhiteSpace(json))
            {
                break;
            }
            await Task.Delay(250, cancellationToken);
        }
        // A null result means no poll ever returned a string, which becomes a timeout.
        using var results = JsonDocument.Parse(json ?? throw new TimeoutException("桌面导航测试未完成。"));
        // Each failing view is reported as "view: error"; a failed switch records its error text,
        // an inactive view an empty one.
        var failures = results.RootElement.EnumerateArray()
            .Where(item => !item.GetProperty("active").GetBoolean())
            .Select(item => item.GetProperty("view").GetString() + ": " + item.GetProperty("error").GetString())
            .ToArray();
        if (failures.Length > 0)
        {
            throw new InvalidOperationException("桌面模块导航验收失败：" + string.Join("；", failures));
        }
        // The first run with a fresh profile writes the key and reports "seeded"; a later run that
        // finds it reports "restored", showing the profile survived a restart.
        var persistence = await AppView.CoreWebView2.ExecuteScriptAsync("""(() => { const key = 'mowrite.desktop.persistence-smoke'; const old = localStorage.getItem(key); localStorage.setItem(key, 'verified'); return old === 'verified' ? 'restored' : 'seeded'; })()""");
        _smokePersistence = JsonSerializer.Deserialize<string>(persistence) ?? "";
    }

    /// <summary>
    /// Compares only scheme, host and port with the current origin; paths and queries are not
    /// checked.
    /// </summary>
    private bool IsLocalWorkbenchUrl(string value)
    {
        return _origin is not null
            && Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && string.Equals(uri.Scheme, _origin.Scheme, StringComparison.OrdinalIgnoreCase)
            && string.Equals(uri.Host, _origin.Host, StringComparison.OrdinalIgnoreCase)
            && uri.Port == _origin.Port;
    }

    private static void OpenExternal(string value)
    {
        // Only absolute https and mailto addresses are handed to the shell; http and every other
        // scheme are dropped.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeMailto))
        {
            return;
        }
        try
        {
            // A missing shell handler raises Win32Exception, which is ignored so a link click
            // cannot crash the window.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Win32Exception)
        {
        }
    }

    /// <summary>
    /// The event cannot wait for async work, so every close is cancelled first; after the checks
    /// pass, _allowClose is set and Close runs again, passing straight through.
    /// </summary>
    private async void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_allowClose)
        {
            return;
        }

        e.Cancel = true;
        // A close request during a running check is cancelled without starting a second check.
        if (_closing)
        {
            return;
        }

        _closing = true;
        try
        {
            if (!await ConfirmWebWorkbenchCloseAsync())
            {
                return;
            }
            // Cancelling first stops pending waits before the host and the view are disposed.
            _lifetime.Cancel();
            _host?.Dispose();
            _host = null;
            _allowClose = true;
            AppView.Dispose();
            Close();
        }
        catch (Exception error)
        {
            MessageBox.Show(this, "关闭前检查未完成，工作台保持打开。\n" + error.Message, "MO write", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // After a refused or failed check _closing is reset so the user can try closing again.
            if (!_allowClose)
            {
                _closing = false;
            }
        }
    }

    /// <summary>
    /// Returns true when the page may be left. Backup transfer and running AI tasks block outright;
    /// chat must flush within about 15 seconds; unsaved long or short edits then ask the user to
    /// save, discard or cancel.
    /// </summary>
    private async Task<bool> ConfirmWebWorkbenchCloseAsync()
    {
        // With no browser core there is no page state to lose.
        if (AppView.CoreWebView2 is null)
        {
            return true;
        }

        // Each flag is coerced to a boolean and guarded against a missing W object, so a page that
        // did not finish loading reports all false.
        const string stateScript = "JSON.stringify({running:!!(window.W&&W.S&&W.S.running),transfer:!!(window.W&&W.webdavBusy&&W.webdavBusy()),longDirty:!!(window.W&&W.S&&W.S.dirty&&document.querySelector('#outputText')?.value.trim()),shortDirty:!!(window.W&&W.shortIsDirty&&W.shortIsDirty())})";
        var rawState = await AppView.CoreWebView2.ExecuteScriptAsync(stateScript);
        using var outer = JsonDocument.Parse(rawState);
        var text = outer.RootElement.ValueKind == JsonValueKind.String
            ? outer.RootElement.GetString()
            : outer.RootElement.GetRawText();
        using var state = JsonDocument.Parse(text!);
        var root = state.RootElement;
        if (root.GetProperty("transfer").GetBoolean())
        {
            MessageBox.Show(this, "云端备份仍在传输或校验。请等待完成后再关闭，以免上传结果无法确认。", "MO write", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        if (root.GetProperty("running").GetBoolean())
        {
            MessageBox.Show(this, "AI 任务仍在运行。请先停止或等待任务结束，再关闭 MO write。", "MO write", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        // The flush status is published in a window global because the returned promise is not
        // awaited; a page without flushChat resolves to "saved" at once.
        await AppView.CoreWebView2.ExecuteScriptAsync("window.__moChatFlush='pending';Promise.resolve().then(()=>window.W&&W.flushChat?W.flushChat():null).then(()=>window.__moChatFlush='saved').catch(()=>window.__moChatFlush='failed')");
        var chatSaved = false;
        for (var attempt = 0; attempt < 60; attempt++)
        {
            // The raw result is JSON-encoded, so the comparisons include the quotes.
            var flushState = await AppView.CoreWebView2.ExecuteScriptAsync("window.__moChatFlush");
            if (flushState == "\"saved\"")
            {
                chatSaved = true;
                break;
            }
            if (flushState == "\"failed\"")
            {
                break;
            }
            // Up to 60 polls of 250 ms; no cancellation token is used, so the check runs out even
            // after a close has been requested.
            await Task.Delay(250);
        }
        if (!chatSaved)
        {
            MessageBox.Show(this, "对话记录尚未写入本机，工作台保持打开。请检查保存错误，必要时先导出对话。", "MO write", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        // The dirty flags come from the state read before the chat flush.
        if (!root.GetProperty("longDirty").GetBoolean() && !root.GetProperty("shortDirty").GetBoolean())
        {
            return true;
        }

        var choice = MessageBox.Show(this, "检测到尚未保存的编辑内容。选择“是”保存后退出，“否”放弃修改退出，或“取消”继续工作。", "保存编辑内容", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
        if (choice == MessageBoxResult.Cancel)
        {
            return false;
        }
        if (choice == MessageBoxResult.No)
        {
            return true;
        }

        // Saving clicks the page's own save buttons, then waits until both dirty flags clear, up
        // to 60 polls of 250 ms.
        await AppView.CoreWebView2.ExecuteScriptAsync("if(window.W&&W.shortIsDirty&&W.shortIsDirty())document.querySelector('#shortSave')?.click();if(window.W&&W.S&&W.S.dirty)document.querySelector('#btnSaveDraft')?.click()");
        for (var attempt = 0; attempt < 60; attempt++)
        {
            await Task.Delay(250);
            var rawCurrent = await AppView.CoreWebView2.ExecuteScriptAsync(stateScript);
            using var currentOuter = JsonDocument.Parse(rawCurrent);
            var currentText = currentOuter.RootElement.ValueKind == JsonValueKind.String
                ? currentOuter.RootElement.GetString()
                : currentOuter.RootElement.GetRawText();
            using var currentState = JsonDocument.Parse(currentText!);
            var current = currentState.RootElement;
            if (!current.GetProperty("longDirty").GetBoolean() && !current.GetProperty("shortDirty").GetBoolean())
            {
                return true;
            }
        }
        // Reached when edits stay dirty after about 15 seconds; the page stays open.
        MessageBox.Show(this, "保存仍未完成，工作台保持打开。请检查页面底部的保存状态。", "MO write", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }
}
