namespace MelnoLia.Auth.Models;

public enum ColorBlindPalette
{
    None,
    Deuteranopia,
    Protanopia,
    Tritanopia
}

/// <summary>
/// Medium is declared first, so it is zero and the default, not Small.
/// </summary>
public enum TextScale
{
    Medium,
    Small,
    Large,
    ExtraLarge
}

public enum CursorSize
{
    Normal,
    Large,
    ExtraLarge
}

public enum ScreenReaderVerbosity
{
    Standard,
    Verbose
}

public enum ContrastLevel
{
    Standard,
    High,
    Max
}
