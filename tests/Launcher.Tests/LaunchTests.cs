/*
 * Tests of the confirmed game launch: the LaunchSession handshake with the game stand-in (ready,
 * early exit, timeout), the startup log's capture of the game's output, and the crash report that
 * a failed start or a non-zero exit records.
 */
using System.Diagnostics;
using System.Text.Json;
using elreLix.Launcher;
using valvoVex.Diagnostics;

namespace Launcher.Tests;

/// <summary>
/// Each test gets its own temporary folder, made by the constructor and deleted with everything in
/// it by Dispose, which xUnit calls after every test; only the crash-report and launch-log tests
/// write there.
/// </summary>
public sealed class LaunchTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "launch-tests-" + Guid.NewGuid().ToString("N"));

    public LaunchTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>The game stand-in copied beside the tests, with its behaviour set by environment.</summary>
    private static ProcessStartInfo Game(params (string Name, string Value)[] settings)
    {
        // UseShellExecute stays false because the Environment entries set on the next line only
        // reach a process started without the shell.
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "valvoVex_Game.exe")) { UseShellExecute = false };
        // Each pair becomes a variable of the child process only, so tests that set different
        // behaviours never see each other's values.
        foreach (var (name, value) in settings) start.Environment[name] = value;
        return start;
    }

    [Fact]
    public async Task ConfirmAsyncCompletesWhenTheGameReportsReady()
    {
        using var session = new LaunchSession(TimeSpan.FromSeconds(30));
        var start = Game(("GAME_STUB_RUN_MS", "20000"));
        // Prepare must see the start info before Process.Start, since anything it adds afterwards
        // would no longer reach the started game.
        session.Prepare(start);
        using var game = Process.Start(start)!;
        try { await session.ConfirmAsync(game, CancellationToken.None); }
        finally { game.Kill(); }
    }

    [Fact]
    public async Task ConfirmAsyncGivesTheExitCodeOfAGameThatExitsBeforeReady()
    {
        using var session = new LaunchSession(TimeSpan.FromSeconds(30));
        var start = Game(("GAME_STUB_READY", "no"), ("GAME_STUB_EXIT", "3"), ("GAME_STUB_RUN_MS", "0"));
        session.Prepare(start);
        using var game = Process.Start(start)!;
        // The exception carries the game's exit code, here 3 as set through GAME_STUB_EXIT.
        var error = await Assert.ThrowsAsync<GameExitedBeforeReadyException>(() => session.ConfirmAsync(game, CancellationToken.None));
        Assert.Equal(3, error.ExitCode);
    }

    [Fact]
    public async Task ConfirmAsyncTimesOutWhenTheGameNeverReports()
    {
        using var session = new LaunchSession(TimeSpan.FromSeconds(1));
        var start = Game(("GAME_STUB_READY", "no"), ("GAME_STUB_RUN_MS", "20000"));
        session.Prepare(start);
        using var game = Process.Start(start)!;
        // Assert.ThrowsAsync wants exactly TimeoutException, so a subclass or another error fails
        // the test.
        try { await Assert.ThrowsAsync<TimeoutException>(() => session.ConfirmAsync(game, CancellationToken.None)); }
        finally { game.Kill(); }
    }

    [Fact]
    public void RecordWritesAReportWithCategoryAndCodeWithoutAnException()
    {
        // Record is called with a category and a code but no exception; the report then gives
        // "none" as its error type.
        new CrashReports(_dir).Record("launcher", "game-exit", code: 3);
        // Assert.Single checks that exactly one .json report was written and returns its path.
        var report = JsonSerializer.Deserialize<CrashReport>(File.ReadAllBytes(Assert.Single(Directory.GetFiles(_dir, "*.json"))))!;
        Assert.Equal(("game-exit", 3, "none"), (report.Category, report.Code, report.ErrorType));
    }

    [Fact]
    public void LaunchLogFlagsAGraphicsErrorAndLogsTheOutputLines()
    {
        var log = new GameLaunchLog(_dir);
        var start = Game(("GAME_STUB_GPU_ERROR", "yes"), ("GAME_STUB_READY", "no"), ("GAME_STUB_RUN_MS", "0"));
        start.ArgumentList.Add("--host=example");
        log.Prepare(start);
        using var game = Process.Start(start)!;
        // Capture comes after Process.Start and before the wait, so the output is read while the
        // game runs.
        log.Capture(game);
        // The parameterless wait also waits until both output streams are read to their end.
        game.WaitForExit();
        Assert.True(log.GraphicsFailure);
        // Each captured line is written under its stream's name, so "stdout" and "stderr" lead the
        // lines the asserts look for.
        var text = File.ReadAllText(Path.Combine(log.Directory, "launcher-startup.log"));
        Assert.Contains("stdout valvoVex game stand-in, arguments: --host=example", text);
        Assert.Contains("stderr Vulkan device creation failed", text);
    }
}
