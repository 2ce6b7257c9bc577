/*
 * Prepares a game start so that its standard output and error are redirected, then reads both
 * streams line by line. Any line that pairs a graphics API word with an error word is flagged, and
 * each line is passed on to the log through Write. Prepare must run on the start info before the
 * process starts and Capture after it, since asynchronous reads need the redirection in place.
 * GraphicsFailure is cleared by Prepare and only ever set afterwards. GraphicsInfo is a separate
 * static registry probe for the first display adapter's driver.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace elreLix.Launcher
{
    /// <summary>
    /// The game's startup log, kept in the same place as the crash reports, with
    /// the game's standard output and error lines.
    /// </summary>
    internal sealed partial class GameLaunchLog
    {
        private readonly object _gate = new();
        private readonly string _path;

        public GameLaunchLog(string installDirectory)
        {
            Directory = valvoVex.Diagnostics.CrashReports.DirectoryFor(installDirectory);
            _path = Path.Combine(Directory, "launcher-startup.log");
        }

        public string Directory { get; }

        /// <summary>
        /// Whether the game's output reported a graphics failure since the last start.
        /// </summary>
        public bool GraphicsFailure { get; private set; }

        /// <summary>The first display adapter's DriverDesc and DriverVersion.</summary>
        public static (string Adapter, string Driver) GraphicsInfo()
        {
            if (!OperatingSystem.IsWindows())
                return ("unknown", "unknown");

            try
            {
                using var display = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");

                foreach (string name in display?.GetSubKeyNames() ?? [])
                {
                    // Only four-digit subkeys such as 0000 are adapters; the class key's other
                    // subkeys are skipped.
                    if (name.Length != 4 || !name.All(char.IsDigit))
                        continue;

                    using var adapter = display!.OpenSubKey(name);
                    if (adapter?.GetValue("DriverDesc") is not string device || device.Length == 0)
                        continue;

                    // The first adapter with a non-empty description wins, and a missing or
                    // non-string version becomes "unknown".
                    return adapter.GetValue("DriverVersion") is string version
                        ? (device, version) : (device, "unknown");
                }
            }
            catch (Exception e) when (e is System.Security.SecurityException
                                       or UnauthorizedAccessException or IOException)
            {
            }

            return ("unknown", "unknown");
        }

        public void Prepare(ProcessStartInfo start)
        {
            GraphicsFailure = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.CreateNoWindow = true;
        }

        public void Capture(Process game)
        {
            game.OutputDataReceived += (_, e) => Line("stdout", e.Data);
            game.ErrorDataReceived += (_, e) => Line("stderr", e.Data);
            game.BeginOutputReadLine();
            game.BeginErrorReadLine();
        }

        private void Line(string stream, string? line)
        {
            // A null line marks the end of that stream.
            if (line == null)
                return;

            // Graphics API lines that report an error.
            string lower = line.ToLowerInvariant();
            // Worked: "Vulkan device creation failed" lowercases to contain both vulkan and
            // failed, so it sets the flag. "GPU memory 4096 MB" has no error word and is only
            // logged.
            if ((lower.Contains("d3d12") || lower.Contains("directx")
                 || lower.Contains("vulkan") || lower.Contains("gpu"))
                && (lower.Contains("error") || lower.Contains("failed") || lower.Contains("unsupported")))
            {
                GraphicsFailure = true;
            }

            // Only the first 2048 characters of a line are logged, after the stream name and a
            // space.
            Write(stream + " " + line[..Math.Min(line.Length, 2048)]);
        }
    }
}
