/*
 * Serializable snapshot of one parsed report: controller and transport identity, report id as hex
 * text and its length, the nested input groups, and parser metadata. Every nested group defaults
 * to a new empty instance, so a state with IsParsed false still serializes complete objects
 * instead of nulls.
 */
using System.Text.Json.Serialization;

namespace Quaberex.ControllerService.Runtime.Parsing;

/// <summary>
/// Normalized input state produced by the per-controller report parser.
/// </summary>
public sealed class NormalizedControllerState {
    [JsonPropertyName("controllerType")]
    public string ControllerType { get; init; } = "Unknown";

    [JsonPropertyName("transport")]
    public string Transport { get; init; } = "Unknown";

    [JsonPropertyName("reportId")]
    public string ReportId { get; init; } = "";

    [JsonPropertyName("reportLength")]
    public int ReportLength { get; init; }

    [JsonPropertyName("buttons")]
    public NormalizedButtons Buttons { get; init; } = new();

    [JsonPropertyName("sticks")]
    public NormalizedSticks Sticks { get; init; } = new();

    [JsonPropertyName("triggers")]
    public NormalizedTriggers Triggers { get; init; } = new();

    [JsonPropertyName("touchpad")]
    public NormalizedTouchpadState Touchpad { get; init; } = new();

    [JsonPropertyName("battery")]
    public NormalizedBatteryStatus Battery { get; init; } = new();

    [JsonPropertyName("parsedAt")]
    public long ParsedAt { get; init; }

    [JsonPropertyName("isParsed")]
    public bool IsParsed { get; init; }

    [JsonPropertyName("parserName")]
    public string ParserName { get; init; } = "";

    [JsonPropertyName("parserConfidence")]
    public string ParserConfidence { get; init; } = "none";

    [JsonPropertyName("parserWarning")]
    public string? ParserWarning { get; init; }

    /// <summary>
    /// Copies every property into a new instance, replacing only Touchpad and leaving the original
    /// unchanged; nested objects are shared by reference. A property added to this class must be
    /// added here too, or the copy gets its default.
    /// </summary>
    public NormalizedControllerState WithTouchpad(NormalizedTouchpadState touchpad) => new() {
        ControllerType = ControllerType,
        Transport = Transport,
        ReportId = ReportId,
        ReportLength = ReportLength,
        Buttons = Buttons,
        Sticks = Sticks,
        Triggers = Triggers,
        Touchpad = touchpad,
        Battery = Battery,
        ParsedAt = ParsedAt,
        IsParsed = IsParsed,
        ParserName = ParserName,
        ParserConfidence = ParserConfidence,
        ParserWarning = ParserWarning
    };
}
