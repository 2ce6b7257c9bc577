/*
 * Holds the player's graphics settings as three immutable record structs whose equality compares
 * every field.
 */
namespace elreLix.Domain;

public readonly record struct GraphicsChoice(
	QualityLevel Shadows,
	QualityLevel Ssao,
	bool VolumetricFog,
	bool Bloom,
	bool Clouds,
	int AntiAlias,
	float ViewDistance);

public readonly record struct GraphicsLook(
	QualityLevel Grass,
	bool FxLayer,
	bool HdMaps,
	bool ItemShine,
	bool Capes);

public readonly record struct GraphicsKnobs(
	int Crowd,
	int Upscale,
	int UpscaleQuality,
	int Fps);
