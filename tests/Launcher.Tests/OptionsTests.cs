/*
 * The options dialog on an install of its own: it reads the player's copy of the settings before
 * the install's, recognises the preset they hold, and Save writes the chosen preset and the other
 * choices to both copies and the renderer driver beside the game. Default Settings keeps a backup,
 * drops the game settings and keeps the other sections, such as key bindings.
 */
using elreLix.Domain;
using elreLix.Launcher;

namespace Launcher.Tests;

// Windows Forms under Mono wants one window-making test at a time.
[Collection("Windows Forms")]
public sealed class OptionsTests : IDisposable
{
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "options-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        Directory.Delete(_dir, true);
    }

    private static void WritePreset(string path, GraphicsPreset preset)
    {
        var settings = GameSettings.Load(path);
        settings.Set("graphics", "; kept comment", "");
        GraphicsAdvisor.Apply(settings, preset);
        settings.Save(path);
    }

    [Fact]
    public void SaveWritesTheChosenPresetToEverySettingsFileAndTheDriverBesideTheGame()
    {
        // Mono takes the player's folder from XDG_CONFIG_HOME, so the user copy lives in the test's folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_dir, "user"));
        WritePreset(GameSettings.InstallPath(_dir), GraphicsPreset.Low);
        WritePreset(GameSettings.UserPath(), GraphicsPreset.Medium);

        using var dialog = new OptionsForm(_dir, "Binaries/valvoVex_Game.exe");
        // Shown, as a button of a hidden form does not click.
        dialog.Show();
        var boxes = dialog.Controls.OfType<ComboBox>().ToList();
        var quality = boxes.Single(box => box.Items.Contains("Ultra"));
        Assert.Equal("Medium", quality.SelectedItem);
        quality.SelectedItem = "Ultra";
        boxes.Single(box => box.Items.Contains("Vulkan")).SelectedItem = "Vulkan";
        dialog.Controls.OfType<Button>().Single(button => button.Text == "Save").PerformClick();

        foreach (var path in new[] { GameSettings.InstallPath(_dir), GameSettings.UserPath() })
        {
            var saved = GameSettings.Load(path);
            Assert.Equal(GraphicsPreset.Ultra, GraphicsAdvisor.Current(saved));
            Assert.Equal("1", saved.Get("graphics", "renderer"));
            Assert.Contains("; kept comment=", saved.Lines);
        }
        Assert.True(GameSettings.UsesVulkan(Path.Combine(_dir, "Binaries")));
        Assert.Equal(DialogResult.OK, dialog.DialogResult);
    }

    [Fact]
    public void DefaultSettingsResetsTheGameSettingsAndKeepsTheOtherSections()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_dir, "user"));
        var path = GameSettings.UserPath();
        WritePreset(path, GraphicsPreset.High);
        var settings = GameSettings.Load(path);
        settings.Set("input", "jump", "Space");
        settings.Save(path);

        using var dialog = new OptionsForm(_dir, "Binaries/valvoVex_Game.exe");
        dialog.Show();
        // The confirmation is modal, so a timer in its message loop presses its OK.
        using var confirm = new System.Windows.Forms.Timer { Interval = 100 };
        confirm.Tick += (_, _) =>
        {
            foreach (var box in Application.OpenForms.Cast<Form>().Where(form => form.Text == "Default Settings").ToList())
                box.Controls.OfType<Button>().Single(button => button.Text == "OK").PerformClick();
        };
        confirm.Start();
        dialog.Controls.OfType<Button>().Single(button => button.Text == "Default Settings").PerformClick();
        confirm.Stop();

        var reset = GameSettings.Load(path);
        Assert.Equal("Space", reset.Get("input", "jump"));
        Assert.Null(reset.Get("graphics", "shadows"));
        Assert.Equal("0", reset.Get("graphics", "renderer"));
        var backup = GameSettings.Load(Path.Combine(Path.GetDirectoryName(path)!, GameSettings.BackupFileName));
        Assert.Equal(GraphicsPreset.High, GraphicsAdvisor.Current(backup));
        Assert.Equal(DialogResult.OK, dialog.DialogResult);
    }

    [Fact]
    public void DefaultSettingsKeepsABackupAndRemovesTheConfig()
    {
        var path = GameSettings.InstallPath(_dir);
        WritePreset(path, GraphicsPreset.High);
        var before = File.ReadAllText(path);

        GameSettings.ResetToDefaults(path);

        Assert.False(File.Exists(path));
        Assert.Equal(before, File.ReadAllText(Path.Combine(_dir, "Config", GameSettings.BackupFileName)));
    }
}
