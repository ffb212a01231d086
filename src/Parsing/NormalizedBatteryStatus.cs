using System.Text.Json.Serialization;

namespace Quaberex.ControllerService.Runtime.Parsing;

/// <summary>
/// Battery/charging state derived from a DualSense report.
/// <see cref="Confidence"/> is "none" when the source byte is a static
/// marker (e.g. Bluetooth) rather than a real charge register, so the
/// renderer can distinguish a true full-battery from a clean port signal.
/// </summary>
public sealed class NormalizedBatteryStatus {
    [JsonPropertyName("level")]
    public int? Level { get; init; }

    [JsonPropertyName("isCharging")]
    public bool IsCharging { get; init; }

    [JsonPropertyName("isFull")]
    public bool IsFull { get; init; }

    /// <summary>
    /// Values used are "none" and "medium"; the default is "none" so an unset status is never
    /// mistaken for a real reading.
    /// </summary>
    [JsonPropertyName("confidence")]
    public string Confidence { get; init; } = "none";

    [JsonPropertyName("warning")]
    public string? Warning { get; init; }
}
