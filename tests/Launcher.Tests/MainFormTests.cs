/*
 * The launcher window as Program runs it, with launcher.cfg beside the exe (here the tests' own
 * folder): it starts, creates its folders and tells of an update server it cannot reach, its home
 * button says when no browser opens, and its close button closes it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using elreLix.Launcher;

namespace Launcher.Tests;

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

    internal static void Click(Control control) =>
        control.GetType().GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(control, [EventArgs.Empty]);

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
    public void TheHomeButtonSaysWhenNoBrowserOpensAndTheCloseButtonCloses()
    {
        var form = ShowUntilStartEnabled($"url=http://127.0.0.1:{FreePort()}/\nhomepage=http://127.0.0.1:{FreePort()}/");

        Click(Button(form, 487));
        Assert.Equal("Cannot open the home page.", Status(form));
        Click(Button(form, 765));
        Assert.True(form.IsDisposed);
    }
}
