/*
 * The handshake by which a started game confirms that it is ready. Prepare names a fresh ready file
 * in the temp folder and passes its path to the game in the VALVOVEX_READY_FILE environment
 * variable; the game creates that file once it is ready. A file works between processes under Mono
 * too, where named events and mutexes are not shared, and it stays, so a game that reports ready
 * and exits at once is still confirmed. ConfirmAsync polls for the file and fails when the game
 * exits first, when the time runs out, or when the token is cancelled. Dispose deletes the file.
 * The failure messages are short because the window shows them after "Cannot start the game. " on
 * its one status line.
 */
using System.Diagnostics;

namespace elreLix.Launcher;

internal sealed class LaunchSession(TimeSpan? timeout = null) : IDisposable
{
    /// <summary>
    /// A first start can load and compile shaders for a long while on a slow machine, so the
    /// default waits two minutes before calling the start failed.
    /// </summary>
    private readonly TimeSpan _timeout = timeout ?? TimeSpan.FromMinutes(2);
    private string? _readyFile;

    public void Prepare(ProcessStartInfo startInfo)
    {
        // A new name per launch, so a file left by an earlier game can never confirm this one.
        _readyFile = Path.Combine(Path.GetTempPath(), "valvoVex-ready-" + Guid.NewGuid().ToString("N"));
        startInfo.Environment["VALVOVEX_READY_FILE"] = _readyFile;
    }

    public async Task ConfirmAsync(Process game, CancellationToken token)
    {
        var clock = Stopwatch.StartNew();
        // The file is checked again after the exit, so a game that reported ready and exited
        // within one poll counts as started; its exit is then the caller's to observe.
        while (!File.Exists(_readyFile))
        {
            if (game.HasExited && !File.Exists(_readyFile)) throw new GameExitedBeforeReadyException(game.ExitCode);
            if (clock.Elapsed > _timeout) throw new TimeoutException($"No ready report in {_timeout.TotalSeconds:0} s.");
            await Task.Delay(100, token);
        }
    }

    public void Dispose()
    {
        if (_readyFile != null) File.Delete(_readyFile);
    }
}

/// <summary>
/// An InvalidOperationException, so OnStart's filter catches it; ExitCode becomes the report's code.
/// </summary>
internal sealed class GameExitedBeforeReadyException(int exitCode)
    : InvalidOperationException($"Game exited early (code {exitCode}).")
{
    public int ExitCode { get; } = exitCode;
}
