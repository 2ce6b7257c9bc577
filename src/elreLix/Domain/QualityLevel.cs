/*
 * Four ordered quality levels, Off through High, numbered 0 to 3.
 */
namespace elreLix.Domain;

public enum QualityLevel
{
    Off, Low, Medium, High
}
