/*
 * Runs the launcher window from start to game launch. When the window is shown, RunAsync fetches
 * the update manifest. It either hands off to a launcher update helper, or checks and downloads
 * outdated files and then enables START, while the news feed is refreshed alongside it. OnStart
 * either starts the game and closes at once, or runs a launch session that waits until the game is
 * confirmed ready and then watches its exit. Update failures, failed starts and non-zero exits go
 * to the launch log and to crash reports, which are then sent. One cancellation source, fired when
 * the form closes, stops all pending network and wait work.
 */
using System;
using System.Diagnostics;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using valvoVex.Diagnostics;

namespace elreLix.Launcher;

internal sealed class MainForm : Form
{
    private readonly LauncherConfig _config;
    private readonly Updater _updater;
    private readonly Label _status = new();
    private readonly ToolTip _statusTip = new();
    private readonly ProgressBar25 _progress = new();
    private readonly ImageButton _start = new("start.png", "start-hover.png");
    private readonly string _baseDir = AppContext.BaseDirectory;
    /// <summary>
    /// Cancelled by FormClosing; every network call and wait in this form takes its token.
    /// </summary>
    private readonly CancellationTokenSource _cancel = new();
    /// <summary>
    /// Set only after a full successful update pass; until then START reruns RunAsync instead of
    /// launching.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Guards RunAsync against re-entry, since both Shown and START can call it.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Taken from the manifest when it names one; otherwise the configured executable is used.
    /// </summary>
    private string? _gameExe;
    /// <summary>
    /// True only when the game file name is exactly valvoVex_Game.exe; it decides between the plain
    /// launch and the confirmed launch in OnStart.
    /// </summary>
    private bool _requiresLauncherSession;
    private readonly GameLaunchLog _launchLog;
    private readonly CrashReports _reports;
    /// <summary>
    /// The game process started by the confirmed launch, kept until ObserveExitAsync finishes with
    /// it; OnStart refuses a second launch while it has not exited.
    /// </summary>
    private Process? _runningGame;
    /// <summary>
    /// Used as both the back colour and the transparency key, so every pixel in this colour shows
    /// through the borderless window.
    /// </summary>
    private static readonly Color Key = Color.FromArgb(255, 0, 234);
    private static readonly Rectangle LegacyButtonArea = new(354, 493, 384, 38);
    private readonly NewsPanel _news = new() { Bounds = new Rectangle(356, 92, 398, 326), Visible = false };
    private readonly NewsDetail _detail = new();
    private readonly string _newsCache;
    private string _homepage;

    public MainForm()
    {
        _config = LauncherConfig.Load(Path.Combine(_baseDir, "launcher.cfg"));
        _updater = new Updater(_config, _baseDir);
        _homepage = _config.Homepage;
        _launchLog = new GameLaunchLog(_baseDir);
        _reports = new CrashReports(_launchLog.Directory);
        var graphics = GameLaunchLog.GraphicsInfo();
        _reports.GraphicsAdapter = graphics.Adapter;
        _reports.GraphicsDriver = graphics.Driver;
        // Not awaited, so pending reports are sent without delaying the window.
        _ = SendReportsAsync();
        // A folder that cannot be created because of an IO or permission error is skipped
        // silently, so startup never fails here.
        foreach (var directory in new[] { "Config", "Screenshots", "Symbols", "CrashReport", Path.Combine("Content", "Updates") })
            try { Directory.CreateDirectory(Path.Combine(_baseDir, directory)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        Text = "valvoVex Launcher";
        Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        var background = Art.Load("launcher-bg.png");
        ClientSize = background.Size;
        BackgroundImage = background;
        BackgroundImageLayout = ImageLayout.None;
        BackColor = Key;
        TransparencyKey = Key;
        DoubleBuffered = true;

        _status.Bounds = new Rectangle(372, 434, 380, 20);
        _status.BackColor = Color.Transparent;
        _status.ForeColor = Color.White;
        _status.Font = new Font("Verdana", 9f, FontStyle.Bold);
        _status.AutoEllipsis = true;
        _progress.Location = new Point(356, 456);
        _start.Location = new Point(355, 493);
        _start.Enabled = false;
        _start.Click += OnStart;
        var homepage = new ImageButton("home.png", "home-hover.png") { Location = new Point(487, 493) };
        homepage.Click += (_, _) => OpenHomepage();
        var options = new ImageButton("option.png", "option-hover.png") { Location = new Point(619, 493) };
        options.Click += (_, _) => { using var dialog = new OptionsForm(_baseDir, _gameExe ?? _config.GameExe); dialog.ShowDialog(this); };
        var close = new ImageButton("x.png", "x-hover.png") { Location = new Point(765, 20) };
        close.Click += (_, _) => Close();

        _newsCache = Path.Combine(_baseDir, "Config", "launcher-news.json");
        _detail.Bounds = new Rectangle(Point.Empty, ClientSize);
        _news.ItemClicked += ShowNews;
        // The cached feed is shown synchronously, so news appears before any network request;
        // RefreshNewsAsync replaces it later.
        ShowFeed(NewsFeed.LoadCache(_newsCache));
        Controls.AddRange([_detail, _news, _status, _progress, _start, homepage, options, close]);
        MouseDown += (_, e) => Drag(e);
        _status.MouseDown += (_, e) => Drag(e);
        // Both Shown handlers start together and interleave on the UI thread, so the update check
        // and the news refresh run side by side.
        Shown += async (_, _) => await RunAsync();
        Shown += async (_, _) => await RefreshNewsAsync();
        FormClosing += (_, _) => _cancel.Cancel();
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // After the background image is drawn, a dark solid fill covers the LegacyButtonArea strip
        // behind the bottom row of buttons.
        base.OnPaintBackground(e);
        using var mask = new SolidBrush(Color.FromArgb(15, 15, 18));
        e.Graphics.FillRectangle(mask, LegacyButtonArea);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Escape is consumed only while the news detail is open; otherwise the key takes its
        // normal path.
        if (keyData == Keys.Escape && _detail.Visible) { _detail.Hide(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private async Task RefreshNewsAsync()
    {
        // An empty NewsUrl disables refreshing; the cached feed stays.
        if (_config.NewsUrl.Length == 0) return;
        // Any network, parse or file error is swallowed, leaving whatever feed is already shown.
        try { ShowFeed(await NewsFeed.FetchAsync(_config.NewsUrl, _newsCache, _cancel.Token)); }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or InvalidDataException or System.Text.Json.JsonException or IOException or UnauthorizedAccessException) { }
    }

    private void ShowFeed(LauncherFeed feed)
    {
        _news.SetItems(feed.Items);
        _news.Visible = feed.Items.Count > 0;
        _homepage = feed.Homepage.Length > 0 && IsWebAddress(feed.Homepage) ? feed.Homepage : _config.Homepage;
    }

    private static bool IsWebAddress(string address)
    {
        return Uri.TryCreate(address, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);
    }

    private void ShowNews(NewsItem item)
    {
        // Captures how the whole form currently looks, and passes that image with the transparency
        // colour to the detail view.
        var background = new Bitmap(ClientSize.Width, ClientSize.Height);
        DrawToBitmap(background, new Rectangle(Point.Empty, ClientSize));
        _detail.Show(item, background, Key);
    }

    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern nint SendMessage(nint hWnd, int msg, int wParam, int lParam);
    private void Drag(MouseEventArgs e)
    {
        // Called from MouseDown on the form and on the status label; only the left button starts a
        // drag, and only on Windows, the one system with user32.
        if (e.Button != MouseButtons.Left || !OperatingSystem.IsWindows()) return;
        ReleaseCapture(); SendMessage(Handle, 0xA1, 2, 0);
    }

    private void OpenHomepage()
    {
        // Shell execute hands the address to the system, so a web address opens in the default
        // browser.
        try { Process.Start(new ProcessStartInfo(_homepage) { UseShellExecute = true }); }
        catch (Win32Exception) { SetStatus("Cannot open the home page."); }
    }
    /// <summary>
    /// The tooltip repeats the text, so a message cut off by AutoEllipsis can still be read in
    /// full.
    /// </summary>
    private void SetStatus(string text) { _status.Text = text; _statusTip.SetToolTip(_status, text); }
    protected override void Dispose(bool disposing) { if (disposing) _statusTip.Dispose(); base.Dispose(disposing); }

    private async Task RunAsync()
    {
        if (_busy) return;
        // START stays disabled and progress resets while a pass runs; every exit path below
        // re-enables START except the launcher hand-off.
        _busy = true; _ready = false; _start.Enabled = false; _progress.Value = 0;
        try
        {
            SetStatus("Connecting to the update server...");
            var manifest = await _updater.FetchManifestAsync(_cancel.Token);
            // For example version 1.4 and build 27 give "1.4+27", which tags every crash report.
            _reports.Version = $"{manifest.version}+{manifest.build}";
            Text = $"valvoVex  v{manifest.version}  build {manifest.build}";
            if (_updater.NeedsLauncherUpdate(manifest))
            {
                SetStatus("Updating Launcher...");
                // SingleOrDefault throws if the manifest lists the helper more than once; a
                // missing helper becomes an InvalidDataException and is reported as an update
                // failure.
                var helperFile = manifest.files.SingleOrDefault(file => file.path == "valvoVex_LauncherUpdate.exe")
                    ?? throw new InvalidDataException("Launcher update helper is missing from the patch.");
                // Only the helper is checked and, when it is outdated, downloaded; the other files
                // are left to the updated launcher.
                var helper = await _updater.FindOutdatedAsync(manifest with { files = [helperFile] }, static (_, _) => { }, _cancel.Token);
                if (helper.Count > 0) await _updater.DownloadAsync(helper, static (_, _, _) => { }, _cancel.Token);
                using var process = Process.Start(new ProcessStartInfo(Path.Combine(_baseDir, helperFile.path))
                {
                    WorkingDirectory = _baseDir, UseShellExecute = false
                }) ?? throw new InvalidOperationException("Cannot start the Launcher update.");
                // The launcher closes right after starting the helper and never reaches the normal
                // file check.
                Close();
                return;
            }

            // BeginInvoke posts each progress report to the UI thread, so the callback works
            // whatever thread it runs on. Progress is a fraction, so 30 of 120 files shows 0.25.
            var outdated = await _updater.FindOutdatedAsync(manifest, (done, total) => BeginInvoke(new Action(() =>
            {
                SetStatus($"Checking files ({done}/{total})");
                _progress.Value = done / (double)total;
            })), _cancel.Token);
            if (outdated.Count > 0)
            {
                // Files are only replaced once the running game has closed; if the user declines
                // or closing fails, the pass stops with START enabled to retry.
                if (!await CloseGameBeforeUpdateAsync())
                {
                    SetStatus("Close the game, then press START to update.");
                    _start.Enabled = true;
                    return;
                }
                SetStatus($"Preparing update for {outdated.Count} file(s)...");
                // The download reports from this thread, so Invoke shows each report at once; a
                // posted one could land after "Update Completed..." and overwrite it.
                await _updater.DownloadAsync(outdated, (done, all, speed) => Invoke(new Action(() =>
                {
                    _progress.Value = done / (double)all;
                    // For example 50 of 200 MB at 1,572,864 bytes per second shows "Updating...
                    // 25%  1.5 MB/s".
                    SetStatus($"Updating... {(int)(100.0 * done / all)}%  {FormatBytes((long)speed)}/s");
                })), _cancel.Token);
            }
            _gameExe = manifest.gameExe ?? _config.GameExe;
            _requiresLauncherSession = Path.GetFileName(_gameExe) == "valvoVex_Game.exe";
            _progress.Value = 1;
            SetStatus("Update Completed...");
            _ready = true;
            _start.Enabled = true;
        }
        catch (OperationCanceledException) when (_cancel.IsCancellationRequested) { }
        catch (Exception ex)
        {
            _launchLog.Write("Update failure: " + ex.GetType().Name);
            _reports.Record("launcher", "update-failed", ex, (ex as HttpRequestException)?.StatusCode is { } code ? (int)code : null);
            _ = SendReportsAsync();
            // An HTTP error with a status gives "Update server returned HTTP 404."; without a
            // status, the request error kind is shown. A cancel not caused by closing is shown as
            // a timeout.
            var message = ex is HttpRequestException http
                ? http.StatusCode is { } status ? $"Update server returned HTTP {(int)status}."
                    : $"Cannot reach the update server ({http.HttpRequestError})."
                : ex is OperationCanceledException ? "Update server connection timed out."
                : ex.Message;
            SetStatus(message + " Press START to retry.");
            _start.Enabled = true;
        }
        finally { _busy = false; }
    }

    private async Task<bool> CloseGameBeforeUpdateAsync()
    {
        // The running-game check uses the configured executable's folder, not the manifest's
        // gameExe.
        var gameDirectory = Path.GetDirectoryName(Path.Combine(_baseDir, _config.GameExe))!;
        var running = GameUpdateGuard.RunningIn(gameDirectory);
        try
        {
            if (running.Count == 0) return true;
            if (MessageBox.Show(this, "The game is running. Close it to check and install updates?",
                "valvoVex Update", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return false;
            SetStatus("Waiting for the game to close...");
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_cancel.Token);
            // Linked to the form's token, so the 20-second wait also ends when the window closes.
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            foreach (var process in running)
            {
                if (process.HasExited) continue;
                // A game that cannot be asked to close ends the wait at once with false.
                if (!process.CloseMainWindow()) return false;
                await process.WaitForExitAsync(timeout.Token);
            }
            return true;
        }
        catch (OperationCanceledException) when (!_cancel.IsCancellationRequested) { return false; }
        finally { foreach (var process in running) process.Dispose(); }
    }

    private async void OnStart(object? sender, EventArgs e)
    {
        if (_runningGame is { HasExited: false })
        {
            SetStatus("The game is still running or starting. Close it before trying again.");
            return;
        }
        // Until an update pass has succeeded, START retries the update instead of launching.
        if (!_ready) { await RunAsync(); return; }
        var game = Path.Combine(_baseDir, _gameExe ?? _config.GameExe);
        if (!File.Exists(game)) { SetStatus("Game executable is missing."); return; }
        var startInfo = new ProcessStartInfo(game) { WorkingDirectory = Path.GetDirectoryName(game)!, UseShellExecute = false };
        if (!string.IsNullOrWhiteSpace(_config.ServerHost))
        {
            // The host and dev flags follow a "--" separator and are added only when ServerHost is
            // set.
            startInfo.ArgumentList.Add("--");
            startInfo.ArgumentList.Add("--host=" + _config.ServerHost);
            startInfo.ArgumentList.Add("--dev=false");
        }

        _start.Enabled = false;
        Process? gameProcess = null;
        try
        {
            SetStatus("Starting the game...");
            _launchLog.Write($"Launch requested version={_reports.Version} os={Environment.OSVersion.Version} arch={RuntimeInformation.ProcessArchitecture}");
            // Any other executable is started without being tracked, and the launcher closes
            // immediately.
            if (!_requiresLauncherSession)
            {
                Process.Start(startInfo);
                Close();
                return;
            }
            using var session = new LaunchSession();
            session.Prepare(startInfo);
            _launchLog.Prepare(startInfo);
            gameProcess = Process.Start(startInfo) ?? throw new InvalidOperationException("Cannot start the game.");
            _runningGame = gameProcess;
            _launchLog.Write($"Game process started pid={gameProcess.Id}");
            _launchLog.Capture(gameProcess);
            // Completes only after the launch session confirms startup; failures arrive as the
            // exceptions handled below.
            await session.ConfirmAsync(gameProcess, _cancel.Token);
            _launchLog.Write("Game startup confirmed");
            Hide();
            Program.ReleaseSingleInstance();
            await ObserveExitAsync(gameProcess);
            // Cleared after a normal exit, so the finally block does not watch the same process a
            // second time.
            gameProcess = null;
            Close();
        }
        catch (Exception ex) when (ex is Win32Exception or IOException or OperationCanceledException
                                    or InvalidOperationException or TimeoutException)
        {
            _launchLog.Write("Launch failure " + ex.GetType().Name + ": " + ex.Message);
            // Nothing is reported when the failure comes from the window closing.
            if (!_cancel.IsCancellationRequested)
            {
                // The category is graphics-error when the log saw a graphics failure, otherwise
                // startup-timeout for a timeout and startup-failed for the rest. The code is the
                // early exit code or the Win32 native error.
                _reports.Record("launcher",
                    _launchLog.GraphicsFailure ? "graphics-error" : ex is TimeoutException ? "startup-timeout" : "startup-failed",
                    ex, ex is GameExitedBeforeReadyException exited ? exited.ExitCode : (ex as Win32Exception)?.NativeErrorCode);
                _ = SendReportsAsync();
            }
            SetStatus("Cannot start the game. " + ex.Message);
            _start.Enabled = true;
        }
        finally
        {
            // A game that started but failed confirmation is still watched, so its exit is logged
            // and _runningGame is cleared.
            if (gameProcess != null) _ = ObserveExitAsync(gameProcess);
        }
    }

    private async Task ObserveExitAsync(Process game)
    {
        try
        {
            await game.WaitForExitAsync();
            // The parameterless WaitForExit also waits for asynchronous output reading to finish,
            // so captured output is logged before the exit line.
            game.WaitForExit();
            // The exit code is logged as unsigned hex; -1 becomes 0xFFFFFFFF.
            _launchLog.Write($"Game exited code=0x{unchecked((uint)game.ExitCode):X8}");
            if (game.ExitCode != 0)
            {
                _reports.Record("launcher", _launchLog.GraphicsFailure ? "graphics-error" : "game-exit",
                    code: game.ExitCode);
                await SendReportsAsync();
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or Win32Exception)
        {
            _launchLog.Write("Exit observation failed: " + ex.GetType().Name);
        }
        finally
        {
            // _runningGame is cleared only if it still points at this process, so a newer launch
            // is not forgotten.
            if (ReferenceEquals(_runningGame, game)) _runningGame = null;
            game.Dispose();
        }
    }

    private Task SendReportsAsync() => _reports.SendPendingAsync();

    /// <summary>
    /// Binary units: 1,572,864 bytes is past 1 &lt;&lt; 20 but below 1 &lt;&lt; 30, so it is
    /// divided by 1,048,576 and shown as "1.5 MB"; values under 1024 stay in bytes.
    /// </summary>
    private static string FormatBytes(long bytes) => bytes >= 1 << 30 ? $"{bytes / 1.073741824e9:0.00} GB" :
        bytes >= 1 << 20 ? $"{bytes / 1.048576e6:0.0} MB" :
        bytes >= 1 << 10 ? $"{bytes / 1024.0:0} KB" : $"{bytes} B";
}
