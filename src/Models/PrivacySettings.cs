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

/// <summary>
/// A user's privacy choices. Every permission starts off, so nothing is collected without consent.
/// </summary>
public class PrivacySettings
{
    public bool AllowEmailCollection { get; set; }
    public bool AllowProfileData { get; set; }
    public bool AllowActivityTracking { get; set; }
    public bool AllowAnalytics { get; set; }

    /// <summary>
    /// When the user's data may be deleted; null keeps it indefinitely.
    /// </summary>
    public DateTime? DataRetentionExpiry { get; set; }

    public List<string> ConsentedFeatures { get; set; } = new();
    public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
}
