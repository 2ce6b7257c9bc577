/*
 * The launcher window as Program runs it, with launcher.cfg beside the exe (here the tests' own
 * folder): it starts, creates its folders and tells of an update server it cannot reach, its home
 * button says when no browser opens, a press on it leaves it open, and its close button closes it.
 * Updated from the patch-server stand-in, START starts a game of another name and the window closes.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using elreLix.Launcher;

namespace Launcher.Tests;

// Windows Forms under Mono wants one window-making test at a time.
[Collection("Windows Forms")]
public sealed class MainFormTests : IDisposable
{
    private static readonly string ConfigPath = Path.Combine(AppContext.BaseDirectory, "launcher.cfg");
    private readonly string _shipped = File.ReadAllText(ConfigPath);

    public void Dispose() => File.WriteAllText(ConfigPath, _shipped);

    internal static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>Shows the window and runs its message loop until START is enabled.</summary>
    internal static MainForm ShowUntilStartEnabled(string config)
    {
        File.WriteAllText(ConfigPath, config);
        var form = new MainForm();
        form.Show();
        var clock = Stopwatch.StartNew();
        while (!Button(form, 355).Enabled && clock.Elapsed < TimeSpan.FromSeconds(30))
            Application.DoEvents();
        return form;
    }

    internal static ImageButton Button(MainForm form, int x) => form.Controls.OfType<ImageButton>().Single(button => button.Left == x);

    private static string Status(MainForm form) => form.Controls.OfType<Label>().Single().Text;

    [Fact]
    public void StartCreatesTheFoldersAndReportsAnUnreachableServerWithStartEnabled()
    {
        using var form = ShowUntilStartEnabled($"url=http://127.0.0.1:{FreePort()}/");

        Assert.Equal("Cannot reach the update server (ConnectionError). Press START to retry.", Status(form));
        Assert.Equal(new Size(800, 560), form.ClientSize);
        foreach (var folder in new[] { "Config", "Screenshots", "Symbols", "CrashReport", Path.Combine("Content", "Updates") })
            Assert.True(Directory.Exists(Path.Combine(AppContext.BaseDirectory, folder)), folder);
        Assert.Contains(Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "CrashReport"), "*.json"),
            report => File.ReadAllText(report).Contains("\"Category\":\"update-failed\""));
    }

    [Fact]
    public void TheHomeButtonSaysWhenNoBrowserOpensAPressOnTheWindowLeavesItOpenAndTheCloseButtonCloses()
    {
        var form = ShowUntilStartEnabled($"url=http://127.0.0.1:{FreePort()}/\nhomepage=http://127.0.0.1:{FreePort()}/");

        WindowPartsTests.Raise(Button(form, 487), "OnClick");
        Assert.Equal("Cannot open the home page.", Status(form));
        // The drag is Windows-only: elsewhere a press on the background must not end the launcher.
        WindowPartsTests.Raise(form, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0));
        Assert.False(form.IsDisposed);
        WindowPartsTests.Raise(Button(form, 765), "OnClick");
        Assert.True(form.IsDisposed);
    }

    [Fact]
    public void AnUpdatedInstallStartsAGameOfAnotherNameAndCloses()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "form-" + Guid.NewGuid().ToString("N"))).FullName;
        var installed = Path.Combine(AppContext.BaseDirectory, "Binaries", "other_game.exe");
        // The untracked game inherits this, so the file it creates shows that it started.
        var started = Path.Combine(dir, "started");
        Environment.SetEnvironmentVariable("VALVOVEX_READY_FILE", started);
        try
        {
            Directory.CreateDirectory(Path.Combine(dir, "game", "Binaries"));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "valvoVex_Game.exe"), Path.Combine(dir, "game", "Binaries", "other_game.exe"));
            Stubs.ReleaseTool.Make(Path.Combine(dir, "game"), Path.Combine(dir, "server", "live"), "1.4", 27, gameExe: "Binaries/other_game.exe");
            var port = FreePort();
            using var server = new Stubs.PatchServer(Path.Combine(dir, "server"), port);

            var form = ShowUntilStartEnabled($"url=http://127.0.0.1:{port}/");
            Assert.Equal(("Update Completed...", "valvoVex  v1.4  build 27"), (Status(form), form.Text));
            Assert.True(File.Exists(installed));
            WindowPartsTests.Raise(Button(form, 355), "OnClick");

            Assert.True(form.IsDisposed);
            var clock = Stopwatch.StartNew();
            while (!File.Exists(started) && clock.Elapsed < TimeSpan.FromSeconds(20)) Thread.Sleep(100);
            Assert.True(File.Exists(started));
        }
        finally
        {
            Environment.SetEnvironmentVariable("VALVOVEX_READY_FILE", null);
            File.Delete(installed);
            File.Delete(Path.Combine(AppContext.BaseDirectory, "launcher-cache.json"));
            Directory.Delete(dir, true);
        }
    }
}
