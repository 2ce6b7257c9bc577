/*
 * Reads and rewrites the game's INI-style display config and its driver override file as a list of
 * raw lines. Get and Set touch only the matching key line, and Save writes everything else back
 * untouched, comments included. Static helpers choose the resolution lists offered for a screen
 * and the config paths a save goes to, and they back up and delete a config for a reset.
 * GameUpdateGuard separately finds game processes running from an install directory and returns
 * them to the caller to own and dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace elreLix.Launcher
{
    /// <summary>
    /// The game's display config (settings.cfg), edited line by line so the game's
    /// own comments are kept, and the override file that selects the rendering
    /// driver.
    /// </summary>
    internal sealed class GameSettings
    {
        /// <summary>A copy of the config kept when it is reset to the defaults.</summary>
        public const string BackupFileName = "settings.backup.cfg";

        /// <summary>Marker of the standard graphics migration.</summary>
        public const string StandardGraphicsMigration = "standard_graphics_20261108";

        /// <summary>Every value the game reads.</summary>
        private const string FileName = "settings.cfg";

        /// <summary>
        /// A manual override beside the game. It carries keys the config does not,
        /// such as the rendering driver below.
        /// </summary>
        private const string OverrideFileName = "override.cfg";
        private const string DriverSection = "rendering";
        private const string DriverKey = "rendering_device/driver.windows";
        private const string DefaultResolution = "1920x1080";

        private readonly List<string> _lines;

        /// <summary>
        /// Fixed 16:9 presets, from HD to 4K.
        /// </summary>
        private static readonly string[] Resolutions =
        [
            "1280x720", "1366x768", "1600x900", "1920x1080", "2560x1440", "3840x2160",
        ];

        /// <summary>The fixed 16:9 presets that fit the screen, smallest first.</summary>
        public static string[] ResolutionsFor(int screenWidth, int screenHeight)
        {
            // Both width and height must fit the screen, inclusive. Worked: a 1920x1200 screen
            // keeps the presets up to 1920x1080 and adds 1920x1200, giving 1280x720 through
            // 1920x1080 and then 1920x1200 after the sort.
            var sizes = Resolutions.Select(Parse).Where(size => size.Width <= screenWidth && size.Height <= screenHeight).ToList();

            // The screen's own size is always offered.
            if (!sizes.Contains((screenWidth, screenHeight)))
                sizes.Add((screenWidth, screenHeight));

            // Sorting by width and then height puts an added screen size in order among the
            // presets.
            return [.. sizes.OrderBy(size => size.Width).ThenBy(size => size.Height)
                            .Select(size => $"{size.Width}x{size.Height}")];
        }

        /// <summary>
        /// The default window size: 1920 x 1080 when it is smaller than the screen,
        /// else the largest preset that is, else the screen's own size.
        /// </summary>
        public static string DefaultResolutionFor(int screenWidth, int screenHeight)
        {
            // Here a preset must be strictly smaller in both directions, unlike in ResolutionsFor.
            // Worked: a 1920x1080 screen keeps presets only up to 1600x900 and gets 1600x900. A
            // 2560x1440 screen gets 1920x1080. A 1280x720 screen keeps nothing and gets 1280x720.
            var sizes = Resolutions.Select(Parse).Where(size => size.Width < screenWidth && size.Height < screenHeight).ToList();

            if (sizes.Count == 0)
                return $"{screenWidth}x{screenHeight}";

            if (sizes.Contains(Parse(DefaultResolution)))
                return DefaultResolution;

            var largest = sizes.MaxBy(size => size.Width * size.Height);
            return $"{largest.Width}x{largest.Height}";
        }

        private static (int Width, int Height) Parse(string resolution)
        {
            // Expects WIDTHxHEIGHT, and only the fixed presets and the default are passed here;
            // int.Parse throws on any other form.
            string[] halves = resolution.Split('x');
            return (int.Parse(halves[0]), int.Parse(halves[1]));
        }

        private GameSettings(IEnumerable<string> lines) => _lines = [.. lines];

        public static GameSettings Load(string path) =>
            new GameSettings(File.Exists(path) ? File.ReadAllLines(path) : Array.Empty<string>());

        /// <summary>An empty config.</summary>
        public static GameSettings Empty() => new GameSettings(Array.Empty<string>());

        /// <summary>
        /// A copy without the given sections, each from its header to the next one. Lines before
        /// the first header and every other section are kept as they are.
        /// </summary>
        public GameSettings Without(IEnumerable<string> sections)
        {
            var kept = new List<string>();
            bool dropped = false;
            foreach (var line in _lines)
            {
                // A header is found as in Get and Set.
                if (line.TrimStart().StartsWith('['))
                    dropped = sections.Any(section => line.Trim() == "[" + section + "]");
                if (!dropped)
                    kept.Add(line);
            }

            return new GameSettings(kept);
        }

        /// <summary>The install's config.</summary>
        public static string InstallPath(string baseDir) => Path.Combine(baseDir, "Config", FileName);

        /// <summary>The per-user copy.</summary>
        public static string UserPath() => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "valvoVex", "Client", FileName);

        /// <summary>The install's override, kept beside its game.</summary>
        public static string OverridePath(string gameDir) => Path.Combine(gameDir, OverrideFileName);

        /// <summary>
        /// Every config a save is applied to: the install copy, and the user copy
        /// when one exists.
        /// </summary>
        public static IEnumerable<string> PathsToWrite(string baseDir, string userPath)
        {
            // Enumerated lazily: the user copy's existence is checked only when the caller reaches
            // it. The install path is yielded even if no file exists there yet.
            yield return InstallPath(baseDir);

            if (File.Exists(userPath))
                yield return userPath;
        }

        /// <summary>Lines as read (comments included), for display.</summary>
        public IReadOnlyList<string> Lines => _lines;

        public string? Get(string section, string key)
        {
            // The first header whose trimmed text is [section] is used.
            int header = _lines.FindIndex(line => line.Trim() == "[" + section + "]");
            if (header < 0)
                return null;

            // A section ends at the next line that starts with [ after its leading spaces, or at
            // the end of the file.
            for (int i = header + 1; i < _lines.Count && !_lines[i].TrimStart().StartsWith('['); i++)
            {
                // The key must start the line exactly, case-sensitive and with no space before =,
                // so "driver = x" is not found. The first such line wins, and its value is
                // trimmed.
                if (_lines[i].StartsWith(key + "=", StringComparison.Ordinal))
                    return _lines[i][(key.Length + 1)..].Trim();
            }

            return null;
        }

        /// <summary>
        /// Replaces the value in the config's own text, or appends the section or key
        /// if missing: other lines (the game's comments) are kept as they are.
        /// </summary>
        public void Set(string section, string key, string value)
        {
            int header = _lines.FindIndex(line => line.Trim() == "[" + section + "]");

            if (header < 0)
            {
                // A new section is set off from non-empty earlier content by one blank line, and
                // it gets a blank line after its header.
                if (_lines.Count > 0 && _lines[^1].Length > 0)
                    _lines.Add("");

                _lines.Add("[" + section + "]");
                _lines.Add("");
                _lines.Add(key + "=" + value);
                return;
            }

            int end = header + 1;
            while (end < _lines.Count && !_lines[end].TrimStart().StartsWith('['))
            {
                // Only the first matching key line is replaced, in place, so it keeps its
                // position.
                if (_lines[end].StartsWith(key + "=", StringComparison.Ordinal))
                {
                    _lines[end] = key + "=" + value;
                    return;
                }

                end++;
            }

            // Appended right after the section's last value, not after the blank
            // lines before the next header.
            int insert = end;
            // Worked: for the lines [a], x=1, blank, [b], setting y in [a] stops the scan at [b]
            // (index 3). It then steps back over the blank to index 2, giving [a], x=1, y=2,
            // blank, [b].
            while (insert > header + 1 && _lines[insert - 1].Length == 0)
                insert--;

            _lines.Insert(insert, key + "=" + value);
        }

        public void Save(string path)
        {
            // The parent folder is created first so the file can be written where no folder exists
            // yet; the file is then overwritten whole.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllLines(path, _lines);
        }

        /// <summary>
        /// Backs up the config beside it and removes it, so the game falls back to
        /// its defaults.
        /// </summary>
        public static void ResetToDefaults(string path)
        {
            if (!File.Exists(path))
                return;

            // One backup name is reused, so each reset overwrites the previous backup. The copy
            // runs before the delete, so a failed copy leaves the config in place.
            File.Copy(path, Path.Combine(Path.GetDirectoryName(path)!, BackupFileName), overwrite: true);
            File.Delete(path);
        }

        /// <summary>Whether the override already selects Vulkan.</summary>
        public static bool UsesVulkan(string gameDir) =>
            Load(OverridePath(gameDir)).Get(DriverSection, DriverKey) == "\"vulkan\"";

        /// <summary>Writes the rendering driver to the install's override file, Direct3D 12 when turning Vulkan off.</summary>
        public static void SetDriver(string gameDir, bool vulkan)
        {
            // Loading the existing override keeps its other sections and keys, while a missing
            // file starts empty and is created by Save. The value is written with its quotes, the
            // exact form UsesVulkan compares.
            var settings = Load(OverridePath(gameDir));
            settings.Set(DriverSection, DriverKey, vulkan ? "\"vulkan\"" : "\"d3d12\"");
            settings.Save(OverridePath(gameDir));
        }
    }

    /// <summary>
    /// Detects whether the game is running from its install directory. The update
    /// overwrites these files, and Windows keeps a running executable locked. A
    /// process whose path cannot be read fails the whole check, because a partial
    /// list cannot protect the files about to be replaced.
    /// </summary>
    internal static class GameUpdateGuard
    {
        public static List<Process> RunningIn(string directory)
        {
            // The full path without a trailing separator, so it compares equal to
            // Path.GetDirectoryName of each executable.
            string dir = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
            var running = new List<Process>();

            // Processes are matched by name only here. The directory test below keeps just this
            // install, and only an executable directly in it, not in a subfolder.
            foreach (var process in Process.GetProcessesByName("valvoVex_Game"))
            {
                try
                {
                    // Reading MainModule can throw for a process whose modules cannot be read, and
                    // the catch below turns that into a failed check.
                    string? path = process.MainModule?.FileName;

                    // Exited processes and those from another directory fall through and are
                    // disposed; the directory comparison ignores case.
                    if (!process.HasExited && path != null
                        && string.Equals(Path.GetDirectoryName(path), dir, StringComparison.OrdinalIgnoreCase))
                    {
                        // Kept undisposed: the caller owns every returned Process and must dispose
                        // it.
                        running.Add(process);
                        continue;
                    }
                }
                catch (Exception e) when (e is System.ComponentModel.Win32Exception
                    or InvalidOperationException)
                {
                    // The unreadable process may be this installation; do not return a partial list.
                    process.Dispose();
                    // The processes already collected are disposed here, since the caller never
                    // receives them.
                    foreach (var owned in running)
                        owned.Dispose();

                    throw new IOException("Cannot check a running game. Close the game before updating.", e);
                }

                process.Dispose();
            }

            return running;
        }
    }
}
