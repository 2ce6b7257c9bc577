/*
 * Graphics presets ordered LowEnd through Ultra, followed by a separate Custom value.
 */
namespace elreLix.Domain;

public enum GraphicsPreset
{
    LowEnd, Low, Medium, High, Ultra, Custom
}
