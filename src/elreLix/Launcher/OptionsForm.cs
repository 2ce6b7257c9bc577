/*
 * Shows the game's settings in a fixed-size dialog and writes the player's choices back to disk.
 * The constructor reads each value from the user settings file, falling back to the install file,
 * and selects it in a combo box or check box. Save writes every settings path and then the
 * renderer driver. Reset restores the defaults of the video, graphics and audio sections but keeps
 * display mode, resolution, renderer and the other sections, such as key bindings.
 * Both stop while a process from the game directory is running. The dialog closes with OK only
 * after a write succeeds; on an I/O or access failure it shows a message and stays open.
 */
using System.Text.RegularExpressions;
using elreLix.Domain;

namespace elreLix.Launcher;

/// <summary>
/// Edits the game settings that have a real control: display mode,
/// resolution, renderer, frame limit, graphics quality, vsync and sound.
/// </summary>
internal sealed class OptionsForm : Form
{
    // 0 windowed, 1 borderless, anything else exclusive.
    private static readonly string[] Modes =
        ["Windowed", "Borderless Fullscreen", "Fullscreen"];
    // Vulkan also needs a driver file in the game directory (SetDriver).
    private static readonly string[] Renderers = ["Direct3D 12", "Vulkan"];
    // 0 means unlimited.
    private static readonly string[] FpsLimits =
        ["Unlimited", "30", "60", "120", "144", "240"];
    // From least to most demanding, with Custom last.
    private static readonly GraphicsPreset[] Qualities =
    [
        GraphicsPreset.LowEnd, GraphicsPreset.Low, GraphicsPreset.Medium,
        GraphicsPreset.High, GraphicsPreset.Ultra, GraphicsPreset.Custom];
    // The sections whose keys Default Settings returns to the game's defaults.
    private static readonly string[] SettingSections = ["video", "graphics", "audio"];
    /// <summary>
    /// An index into FpsLimits rather than a frame rate, so 0 selects "Unlimited".
    /// </summary>
    private const int DefaultFpsLimit = 0;

    private readonly string _baseDir;
    private readonly string _gameDir;
    private readonly ComboBox _mode = new();
    private readonly ComboBox _resolution = new();
    private readonly ComboBox _renderer = new();
    private readonly ComboBox _fps = new();
    private readonly ComboBox _quality = new();
    // The preset in force when the dialog opened, so that saving rewrites
    // the graphics keys only when the preset was actually chosen rather
    // than kept.
    private int _initialQuality;
    private readonly Label _detected = new() { ForeColor = Color.FromArgb(200, 190, 150) };
    private readonly CheckBox _vsync = new() { Text = "VSync" };
    private readonly CheckBox _sound = new() { Text = "Sound" };

    public OptionsForm(string baseDir, string gameExe)
    {
        _baseDir = baseDir;
        // The directory holding the game executable; it is used both for the renderer driver file
        // and for the running-process check.
        _gameDir = Path.GetDirectoryName(Path.Combine(baseDir, gameExe))!;
        Text = "Options";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = false;
        ClientSize = new Size(380, 330);
        BackColor = Color.FromArgb(24, 20, 30);
        ForeColor = Color.White;
        Font = new Font("Verdana", 9f);

        // One read per file the form can write, not one per field.
        var install = GameSettings.Load(GameSettings.InstallPath(baseDir));
        var user = GameSettings.Load(GameSettings.UserPath());
        // User first, falling back to the install file.
        string Read(string section, string key) =>
            user.Get(section, key) ?? install.Get(section, key);

        AddRow("Display mode", _mode, Modes, 20);
        // Every resolution the desktop supports rather than a fixed set.
        var primary = Screen.PrimaryScreen?.Bounds.Size ?? new Size(1920, 1080);
        var resolutions = GameSettings.ResolutionsFor(primary.Width, primary.Height);
        AddRow("Resolution", _resolution, resolutions, 56);
        AddRow("Renderer", _renderer, Renderers, 92);
        AddRow("FPS limit", _fps, FpsLimits, 128);
        AddRow("Graphics quality", _quality, Array.ConvertAll(Qualities, GraphicsPresets.Label), 164);
        _quality.Width = 110;

        var detect = new Button { Text = "Auto Detect", Bounds = new Rectangle(266, 163, 94, 26) };
        detect.Click += (_, _) => AutoDetect();
        _detected.Bounds = new Rectangle(20, 196, 340, 34);
        _vsync.Bounds = new Rectangle(150, 236, 90, 22);
        _sound.Bounds = new Rectangle(250, 236, 90, 22);

        // A missing or unparsable value leaves mode at 0 (windowed), and the clamp maps an
        // out-of-range value such as 7 to 2 and -1 to 0.
        int.TryParse(Read("video", "mode"), out var mode);
        _mode.SelectedIndex = Math.Clamp(mode, 0, Modes.Length - 1);
        // Produces a string such as "2560x1440"; if both keys are missing it is just "x", which
        // fails the pattern below and falls through to the default resolution.
        var current = $"{Read("video", "width")}x{Read("video", "height")}";
        var selected = Array.IndexOf(resolutions, current);
        // An odd size from another machine is kept and selectable, rather
        // than silently becoming another entry.
        if (selected < 0 && Regex.IsMatch(current, @"^\d+x\d+$"))
            selected = _resolution.Items.Add(current);
        _resolution.SelectedIndex = selected >= 0
            ? selected : Array.IndexOf(resolutions,
                GameSettings.DefaultResolutionFor(primary.Width, primary.Height));
        // Either source is enough to select Vulkan: a driver file already present in the game
        // directory, or a renderer key of "1".
        _renderer.SelectedIndex = GameSettings.UsesVulkan(_gameDir)
            || Read("graphics", "renderer") == "1" ? 1 : 0;
        // The stored value is an index into FpsLimits, not a frame rate, so "3" means 120;
        // anything unparsable or out of range selects Unlimited.
        _fps.SelectedIndex = int.TryParse(Read("graphics", "fps_limit"), out var fps)
            && fps >= 0 && fps < FpsLimits.Length ? fps : DefaultFpsLimit;
        // Anything other than exactly "false", including a missing key, counts as on.
        _vsync.Checked = Read("video", "vsync") != "false";
        _sound.Checked = Read("audio", "enabled") != "false";
        // The preset is judged from one whole file, the user file when it exists and the install
        // file otherwise, rather than key by key as Read does.
        var preset = GraphicsAdvisor.Current(
            File.Exists(GameSettings.UserPath()) ? user : install);
        _quality.SelectedIndex = _initialQuality = QualityIndex(preset);

        var reset = new Button { Text = "Default Settings", Bounds = new Rectangle(20, 280, 140, 30) };
        var save = new Button { Text = "Save", Bounds = new Rectangle(196, 280, 80, 30) };
        var cancel = new Button { Text = "Cancel", Bounds = new Rectangle(282, 280, 80, 30), DialogResult = DialogResult.Cancel };
        reset.Click += (_, _) => ResetToDefaults();
        save.Click += (_, _) => Save();
        AcceptButton = save;
        CancelButton = cancel;
        Controls.AddRange([detect, _detected, _vsync, _sound, reset, save, cancel]);
    }

    /// <summary>
    /// A preset not found in Qualities gives -1, which Math.Max turns into 0 (LowEnd).
    /// </summary>
    private static int QualityIndex(GraphicsPreset preset) => Math.Max(0, Array.IndexOf(Qualities, preset));

    private void AddRow(string label, ComboBox box, string[] items, int top)
    {
        // A drop-down list allows no free typing, so SelectedItem is always one of the added
        // strings, which Write depends on when it splits the resolution on 'x'.
        box.DropDownStyle = ComboBoxStyle.DropDownList;
        box.Items.AddRange(items);
        box.Bounds = new Rectangle(150, top, 210, 24);
        // The label is placed 4 pixels lower than its box so the two texts line up.
        Controls.Add(new Label { Text = label, Bounds = new Rectangle(20, top + 4, 125, 20) });
        Controls.Add(box);
    }

    /// <summary>
    /// Only changes the controls; nothing reaches disk until Save. Because Save applies a preset
    /// only when its index differs from the one the dialog opened with, a recommendation equal to
    /// the current preset rewrites nothing.
    /// </summary>
    private void AutoDetect()
    {
        var hardware = Hardware.Detect();
        var level = GraphicsAdvisor.Recommend(hardware);
        _quality.SelectedIndex = QualityIndex(level);
        if (level is GraphicsPreset.LowEnd or GraphicsPreset.Low)
            _fps.SelectedIndex = 2; // 60
        _detected.Text = $"{hardware.Describe()}\nRecommended: {level}. Press Save to apply.";
    }

    private bool GameIsRunning()
    {
        // Any process running from the game directory blocks Save and Reset, which stop as soon as
        // this returns true.
        if (GameUpdateGuard.RunningIn(_gameDir).Count == 0)
            return false;
        MessageBox.Show(this, "Close the game before changing its settings.",
            "Options", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return true;
    }

    /// <summary>
    /// Writes only the keys that Save and Reset share: display mode, resolution, renderer and the
    /// migration flag. Reset relies on this to keep those choices. "1920x1080" splits into width
    /// "1920" and height "1080".
    /// </summary>
    private void Write(GameSettings settings)
    {
        var size = ((string)_resolution.SelectedItem!).Split('x');
        settings.Set("video", "mode", _mode.SelectedIndex.ToString());
        settings.Set("video", "width", size[0]);
        settings.Set("video", "height", size[1]);
        settings.Set("graphics", "renderer", _renderer.SelectedIndex.ToString());
        settings.Set("migrations", GameSettings.StandardGraphicsMigration, "true");
    }

    /// <summary>
    /// Index 1 in Renderers is Vulkan, so any other selection passes false.
    /// </summary>
    private void ApplyDriver() =>
        GameSettings.SetDriver(_gameDir, _renderer.SelectedIndex == 1);

    private void Save()
    {
        // Nothing is written while the game runs; the dialog stays open.
        if (GameIsRunning())
            return;
        try
        {
            // Every file the game reads, not only the one it reads first.
            foreach (var path in GameSettings.PathsToWrite(_baseDir, GameSettings.UserPath()))
            {
                // Each file is loaded and saved on its own, so keys this dialog does not touch
                // stay as they were in that file. If a later path fails, files already saved stay
                // written.
                var settings = GameSettings.Load(path);
                Write(settings);
                settings.Set("graphics", "fps_limit", _fps.SelectedIndex.ToString());
                settings.Set("video", "vsync", _vsync.Checked ? "true" : "false");
                settings.Set("audio", "enabled", _sound.Checked ? "true" : "false");
                // Quality writes only when it was changed, so saving the
                // other settings leaves those keys untouched.
                if (_quality.SelectedIndex != _initialQuality)
                    GraphicsAdvisor.Apply(settings, Qualities[_quality.SelectedIndex]);
                settings.Save(path);
            }
            // The driver file changes only after every settings file has been written.
            ApplyDriver();
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, $"Settings could not be saved: {failure.Message}",
                "Options", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        DialogResult = DialogResult.OK;
    }

    private void ResetToDefaults()
    {
        if (GameIsRunning())
            return;
        // Any answer other than OK leaves both files and the driver unchanged.
        if (MessageBox.Show(this,
            "Every game setting returns to its default. Display mode, " +
            "resolution and renderer stay as selected here; key bindings and " +
            "window positions are kept.\n\nThe current settings are kept as " +
            "settings.backup.cfg.",
            "Default Settings", MessageBoxButtons.OKCancel, MessageBoxIcon.Question)
            != DialogResult.OK)
            return;
        try
        {
            var user = GameSettings.UserPath();
            // Recorded before either reset runs, so the display keys are written to the user file
            // only when the player already had one.
            var withProfile = File.Exists(user);
            // Read before the resets remove the files. Only the sections of the game settings go,
            // so key bindings, window positions and every other section are written back, with
            // display mode, resolution, renderer and the migration flag added by Write.
            var install = GameSettings.Load(GameSettings.InstallPath(_baseDir)).Without(SettingSections);
            var profile = GameSettings.Load(user).Without(SettingSections);
            GameSettings.ResetToDefaults(GameSettings.InstallPath(_baseDir));
            GameSettings.ResetToDefaults(user);
            Write(install);
            install.Save(GameSettings.InstallPath(_baseDir));
            if (withProfile)
            {
                Write(profile);
                profile.Save(user);
            }
            ApplyDriver();
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, $"Settings could not be reset: {failure.Message}",
                "Options", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        DialogResult = DialogResult.OK;
    }
}
