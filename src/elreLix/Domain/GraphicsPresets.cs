/*
 * Maps each named picture preset to the display-config values, terrain look, fog rule and
 * video-config knobs it writes. It recommends a preset from hardware figures, and reverses the
 * mapping by matching current settings back to a preset. Of, FogOf and Named feed Match, which
 * tries the presets lightest first. KnobsFor moves the video-config values between the low-end set
 * and the defaults, and Recommend is a chain of thresholds checked from the weakest hardware up.
 * Everything is static, with no state beyond constant tables.
 */
namespace elreLix.Domain
{
    /// <summary>
    /// The picture settings presets kept as tested starting points, and the knobs they
    /// (and the latest-patch defaults) set that live in the game's video config rather
    /// than the display config. Pure table lookups.
    /// </summary>
    public static class GraphicsPresets
    {
        /// <summary>Named presets in display order: from the lightest to the heaviest.</summary>
        public static readonly GraphicsPreset[] Named =
        [
            GraphicsPreset.LowEnd, GraphicsPreset.Low, GraphicsPreset.Medium,
            GraphicsPreset.High, GraphicsPreset.Ultra,
        ];

        // Anti-aliasing codes from the display config (Graphics.AntiAliasing).
        public const int AaOff = 0;
        public const int AaFxaa = 1;
        public const int AaMsaa2X = 2;
        public const int AaMsaa4X = 3;

        // Old-hardware preset levels (view distance tiers).
        private const float ViewNear = 0.5f;   // close
        private const float ViewMid = 0.75f;   // medium
        private const float ViewFar = 1.0f;    // far
        private const float ViewTolerance = 0.01f;

        // Video-config levels written by the presets.
        private const int CrowdBalanced = 1;
        private const int CrowdBoost = 2;

        // Upscaler and its quality level.
        private const int UpscaleOff = 0;
        private const int UpscaleFsr1 = 1;
        private const int UpscaleQualityLevel = 1;

        // Frame rate cap levels.
        private const int FpsUnlimited = 0;
        private const int Fps60 = 2;

        /// <summary>Memory thresholds of the hardware recommendation.</summary>
        private const long GiB = 1_073_741_824L;
        /// <summary>
        /// Thresholds are in bytes: this one is 3.5 GiB, and UltraVideoBytes is 7.5 GiB (7.5 ×
        /// 1,073,741,824 = 8,053,063,680).
        /// </summary>
        public const long LowEndVideoBytes = 3_758_096_384L;
        private const long UltraVideoBytes = 8_053_063_680L;

        /// <summary>
        /// LowEnd gets a readable label, and every other preset shows its enum name, so Custom
        /// shows "Custom".
        /// </summary>
        public static string Label(GraphicsPreset preset) =>
            preset == GraphicsPreset.LowEnd ? "Low-end PC" : preset.ToString();

        /// <summary>The picture settings a named preset writes.</summary>
        public static GraphicsChoice Of(GraphicsPreset preset) => preset switch
        {
            GraphicsPreset.LowEnd => new(QualityLevel.Off, QualityLevel.Off, false, false, false, AaFxaa, ViewNear),
            GraphicsPreset.Low => new(QualityLevel.Low, QualityLevel.Off, false, false, false, AaOff, ViewNear),
            GraphicsPreset.Medium => new(QualityLevel.Medium, QualityLevel.Low, false, true, true, AaFxaa, ViewMid),
            GraphicsPreset.Ultra => new(QualityLevel.High, QualityLevel.High, false, true, true, AaMsaa4X, ViewFar),
            _ => new(QualityLevel.Medium, QualityLevel.Medium, false, true, true, AaMsaa2X, ViewFar),
        };

        /// <summary>Presets that turn the volumetric fog off: low-end and Low.</summary>
        public static bool TurnsOffFog(GraphicsPreset preset) =>
            preset == GraphicsPreset.LowEnd || preset == GraphicsPreset.Low;

        /// <summary>The terrain/water look of each preset.</summary>
        public static GraphicsLook LookOf(GraphicsPreset preset) => preset switch
        {
            GraphicsPreset.LowEnd => new(QualityLevel.Off, false, false, false, false),
            GraphicsPreset.Low => new(QualityLevel.Off, true, true, true, true),
            GraphicsPreset.Medium => new(QualityLevel.Medium, true, true, true, true),
            _ => new(QualityLevel.High, true, true, true, true),
        };

        /// <summary>Low-end and Low force volumetric fog off; the other presets
        /// leave it as it is (null = leave it).</summary>
        public static bool? FogOf(GraphicsPreset preset) =>
            TurnsOffFog(preset) ? false : null;

        /// <summary>Video config values for a preset. Custom keeps the current ones.</summary>
        public static GraphicsKnobs KnobsFor(GraphicsPreset preset, GraphicsKnobs current)
        {
            // Entering low-end always replaces all four knobs, whatever the current values are.
            if (preset == GraphicsPreset.LowEnd)
                return LowEndKnobs;

            // Custom changes nothing, so a hand-tuned video config is returned as it was.
            if (preset == GraphicsPreset.Custom)
                return current;

            // Leaving low-end restores the defaults of the values still at their
            // low-end setting; the upscaler and its quality level go together.
            bool defaultPath = current.Upscale == LowEndKnobs.Upscale;

            // Worked: current (2, 1, 1, 2) equals LowEndKnobs and becomes (1, 0, 1, 0), the
            // defaults. Current (3, 0, 2, 1) holds no low-end value and comes back unchanged. The
            // upscale quality follows only the upscaler test, so (1, 1, 3, 0) becomes (1, 0, 1,
            // 0).
            return new(current.Crowd == LowEndKnobs.Crowd ? DefaultKnobs.Crowd : current.Crowd,
                       defaultPath ? DefaultKnobs.Upscale : current.Upscale,
                       defaultPath ? DefaultKnobs.UpscaleQuality : current.UpscaleQuality,
                       current.Fps == LowEndKnobs.Fps ? DefaultKnobs.Fps : current.Fps);
        }

        /// <summary>
        /// The preset a PC's hardware can run. Integrated graphics and cards with
        /// little video memory always get the low-end preset.
        /// </summary>
        public static GraphicsPreset Recommend(bool integrated, long videoBytes, long memoryBytes, int cores)
        {
            // The checks run from the weakest hardware to the strongest, and the first one that
            // fails decides. Worked: a dedicated 4 GiB card with 8 GiB RAM and 4 cores passes the
            // first two tests and stops at the 11 GiB memory test, giving Medium.
            if (integrated || videoBytes < LowEndVideoBytes)
                return GraphicsPreset.LowEnd;

            if (memoryBytes < 7 * GiB || cores < 4)
                return GraphicsPreset.Low;

            if (memoryBytes < 11 * GiB)
                return GraphicsPreset.Medium;

            // Ultra needs all three of at least 7.5 GiB video memory, 15 GiB RAM and 8 cores. An 8
            // GiB card with 16 GiB RAM and 6 cores stops here at High.
            if (videoBytes < UltraVideoBytes || memoryBytes < 15 * GiB || cores < 8)
                return GraphicsPreset.High;

            return GraphicsPreset.Ultra;
        }

        /// <summary>
        /// The named preset the given picture settings match, or Custom. The fog is
        /// compared only where the preset forces it, and the view distance within a
        /// tolerance.
        /// </summary>
        public static GraphicsPreset Match(GraphicsChoice choice)
        {
            // Named is walked lightest first, so when several presets fit, the lighter one is
            // returned.
            foreach (var preset in Named)
            {
                var expected = Of(preset);
                // For Medium and heavier presets FogOf is null, so any fog value passes; Low-end
                // and Low require fog off.
                bool fogMatches = FogOf(preset) is { } fog ? choice.VolumetricFog == fog : true;

                if (!fogMatches)
                    continue;

                // Copying the choice's view distance and fog into the expected value makes the
                // record equality compare only the other fields. The view distance is then checked
                // on its own, so 0.755 matches the 0.75 tier but 0.8 does not.
                var compared = expected with { ViewDistance = choice.ViewDistance, VolumetricFog = choice.VolumetricFog };
                if (System.Math.Abs(expected.ViewDistance - choice.ViewDistance) <= ViewTolerance && compared == choice)
                    return preset;
            }

            // Reached when no named preset fits, including a Low-end or Low layout with the fog
            // on.
            return GraphicsPreset.Custom;
        }

        /// <summary>
        /// These are initialized along with the other static fields before any of them is first
        /// read, so KnobsFor always sees them set. Both share the same upscale quality, so
        /// switching between them changes only the crowd, upscaler and frame cap.
        /// </summary>
        public static readonly GraphicsKnobs LowEndKnobs = new(CrowdBoost, UpscaleFsr1, UpscaleQualityLevel, Fps60);
        public static readonly GraphicsKnobs DefaultKnobs = new(CrowdBalanced, UpscaleOff, UpscaleQualityLevel, FpsUnlimited);
    }
}
