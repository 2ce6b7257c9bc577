/*
 * The writing half of GameLaunchLog: appends one line, stamped with the local time, to
 * launcher-startup.log in the report folder. The launcher writes its own steps from the UI thread
 * while the game's output lines arrive on pool threads, so every append takes the log's gate.
 */
using System;
using System.IO;

namespace elreLix.Launcher
{
    internal sealed partial class GameLaunchLog
    {
        public void Write(string line)
        {
            // Under the gate, two appends never interleave within one line.
            lock (_gate)
                File.AppendAllText(_path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}{Environment.NewLine}");
        }
    }
}
