/*
 * Tests for GraphicsAdvisor: a written preset is recognised again, the fog and video-config knobs
 * follow the preset rules, and the recommendation reads the best adapter of a hardware snapshot.
 */
using elreLix.Domain;
using elreLix.Launcher;

namespace Launcher.Tests;

public class GraphicsAdvisorTests
{
    private const long GiB = 1_073_741_824L;

    [Fact]
    public void ApplyThenCurrentGivesEveryNamedPresetBackAndCustomWritesNothing()
    {
        // One config goes through every preset and back, so each Apply must overwrite what the
        // previous one wrote.
        var settings = GameSettings.Empty();
        foreach (var preset in GraphicsPresets.Named.Concat(GraphicsPresets.Named.Reverse()))
        {
            GraphicsAdvisor.Apply(settings, preset);
            Assert.Equal(preset, GraphicsAdvisor.Current(settings));
        }

        var before = settings.Lines.ToArray();
        GraphicsAdvisor.Apply(settings, GraphicsPreset.Custom);
        Assert.Equal(before, settings.Lines);
    }

    [Fact]
    public void FogIsKeptFromMediumUpAndForcedOffForLowEndAndLow()
    {
        foreach (var preset in GraphicsPresets.Named)
        {
            var settings = GameSettings.Empty();
            settings.Set("graphics", "volumetric_fog", "true");
            GraphicsAdvisor.Apply(settings, preset);
            Assert.Equal(preset is GraphicsPreset.LowEnd or GraphicsPreset.Low ? "false" : "true",
                settings.Get("graphics", "volumetric_fog"));
        }
    }

    [Fact]
    public void KnobsMoveIntoLowEndAndBackToTheDefaults()
    {
        var settings = GameSettings.Empty();
        settings.Set("video", "crowd", "3");
        settings.Set("video", "upscale", "0");
        settings.Set("video", "upscale_quality", "2");
        settings.Set("video", "fps", "5");
        // The dialog's own frame cap (60), which no preset touches.
        settings.Set("graphics", "fps_limit", "2");

        // Hand-set values that are not low-end ones survive a named preset.
        GraphicsAdvisor.Apply(settings, GraphicsPreset.High);
        Assert.Equal(["3", "0", "2", "5"], Knobs(settings));

        GraphicsAdvisor.Apply(settings, GraphicsPreset.LowEnd);
        Assert.Equal(["2", "1", "1", "2"], Knobs(settings));

        // Leaving low-end resets only what is still at its low-end value: the crowd changed by
        // hand stays.
        settings.Set("video", "crowd", "3");
        GraphicsAdvisor.Apply(settings, GraphicsPreset.Medium);
        Assert.Equal(["3", "0", "1", "0"], Knobs(settings));
        Assert.Equal("2", settings.Get("graphics", "fps_limit"));
    }

    [Fact]
    public void RecommendJudgesByTheBestAdapterMemoryAndCores()
    {
        // Plenty of memory and cores, so only the adapter decides the first two.
        var integrated = new Hardware([new GraphicsAdapter("Intel(R) UHD Graphics 770", 16 * GiB)], 32 * GiB, 16);
        Assert.Equal(GraphicsPreset.LowEnd, GraphicsAdvisor.Recommend(integrated));

        var none = new Hardware([], 32 * GiB, 16);
        Assert.Equal(GraphicsPreset.LowEnd, GraphicsAdvisor.Recommend(none));

        // The dedicated card is chosen over the onboard one listed first.
        var strong = new Hardware(
            [new GraphicsAdapter("Intel(R) UHD Graphics 770", 2 * GiB), new GraphicsAdapter("Dedicated 4080", 16 * GiB)],
            32 * GiB, 16);
        Assert.Equal(GraphicsPreset.Ultra, GraphicsAdvisor.Recommend(strong));
    }

    private static string?[] Knobs(GameSettings settings) =>
    [
        settings.Get("video", "crowd"), settings.Get("video", "upscale"),
        settings.Get("video", "upscale_quality"), settings.Get("video", "fps"),
    ];
}
