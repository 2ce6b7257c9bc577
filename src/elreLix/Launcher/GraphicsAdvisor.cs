/*
 * Joins the options dialog to the graphics presets. Current reads the picture settings from the
 * display config and names the preset they match, Recommend turns a hardware snapshot into a preset,
 * and Apply writes a preset's picture settings, terrain look, fog rule and video-config knobs into
 * the config in its key=value style. Custom is hand-tuned, so applying it writes nothing.
 */
using System.Globalization;
using elreLix.Domain;

namespace elreLix.Launcher;

internal static class GraphicsAdvisor
{
    /// <summary>The named preset the config's picture settings match, or Custom.</summary>
    public static GraphicsPreset Current(GameSettings settings)
    {
        // The view distance is written with the invariant culture, so it is read back the same way
        // whatever the player's locale; a missing value reads as 0 and matches no preset.
        float.TryParse(settings.Get("graphics", "view_distance"), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var viewDistance);

        return GraphicsPresets.Match(new(
            Level(settings, "shadows"), Level(settings, "ssao"),
            Flag(settings, "volumetric_fog"), Flag(settings, "bloom"), Flag(settings, "clouds"),
            Number(settings, "graphics", "anti_aliasing", GraphicsPresets.AaOff), viewDistance));
    }

    /// <summary>
    /// The preset for the machine, judged by its best adapter. Without an adapter there is no
    /// video memory to count, which the thresholds treat as the weakest card.
    /// </summary>
    public static GraphicsPreset Recommend(Hardware hardware)
    {
        var best = hardware.Best;
        return GraphicsPresets.Recommend(best?.Integrated ?? false, best?.MemoryBytes ?? 0,
            hardware.MemoryBytes, hardware.Cores);
    }

    /// <summary>Writes a named preset into the config; Custom leaves the config as it is.</summary>
    public static void Apply(GameSettings settings, GraphicsPreset preset)
    {
        // Of and LookOf fall back to High's values for Custom, and KnobsFor would hand the knobs
        // back unchanged, so nothing is written for it.
        if (preset == GraphicsPreset.Custom)
            return;

        var choice = GraphicsPresets.Of(preset);
        settings.Set("graphics", "shadows", ((int)choice.Shadows).ToString());
        settings.Set("graphics", "ssao", ((int)choice.Ssao).ToString());
        settings.Set("graphics", "bloom", Text(choice.Bloom));
        settings.Set("graphics", "clouds", Text(choice.Clouds));
        settings.Set("graphics", "anti_aliasing", choice.AntiAlias.ToString());
        settings.Set("graphics", "view_distance", choice.ViewDistance.ToString(CultureInfo.InvariantCulture));

        // Only the light presets force the fog off; the heavier ones keep the player's choice, so
        // Of's fog field is not written.
        if (GraphicsPresets.FogOf(preset) is { } fog)
            settings.Set("graphics", "volumetric_fog", Text(fog));

        var look = GraphicsPresets.LookOf(preset);
        settings.Set("graphics", "grass", ((int)look.Grass).ToString());
        settings.Set("graphics", "fx_layer", Text(look.FxLayer));
        settings.Set("graphics", "hd_maps", Text(look.HdMaps));
        settings.Set("graphics", "item_shine", Text(look.ItemShine));
        settings.Set("graphics", "capes", Text(look.Capes));

        // The knobs are read back first because leaving low-end only resets the values still at
        // their low-end setting. The frame cap knob is the video config's own fps key, apart from
        // the dialog's fps_limit, which Save sets from the combo box and the preset leaves alone.
        var defaults = GraphicsPresets.DefaultKnobs;
        var knobs = GraphicsPresets.KnobsFor(preset, new(
            Number(settings, "video", "crowd", defaults.Crowd),
            Number(settings, "video", "upscale", defaults.Upscale),
            Number(settings, "video", "upscale_quality", defaults.UpscaleQuality),
            Number(settings, "video", "fps", defaults.Fps)));
        settings.Set("video", "crowd", knobs.Crowd.ToString());
        settings.Set("video", "upscale", knobs.Upscale.ToString());
        settings.Set("video", "upscale_quality", knobs.UpscaleQuality.ToString());
        settings.Set("video", "fps", knobs.Fps.ToString());
    }

    // Written the way the dialog writes its check boxes.
    private static string Text(bool value) => value ? "true" : "false";

    // As the dialog reads vsync and sound: anything but exactly "false", a missing key included,
    // is on.
    private static bool Flag(GameSettings settings, string key) => settings.Get("graphics", key) != "false";

    private static QualityLevel Level(GameSettings settings, string key) =>
        (QualityLevel)Number(settings, "graphics", key, (int)QualityLevel.Off);

    // A missing or unparsable value takes the fallback, as the dialog's fps_limit does.
    private static int Number(GameSettings settings, string section, string key, int fallback) =>
        int.TryParse(settings.Get(section, key), out var value) ? value : fallback;
}
