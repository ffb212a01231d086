/*
 * Holds each button's pressed state as a boolean, plus the D-pad direction as a name, serialized
 * under camel-case JSON keys.
 */
using System.Text.Json.Serialization;

namespace Quaberex.ControllerService.Runtime.Parsing;

/// <summary>
/// All face/system buttons plus D-pad. Kept separate from sticks/triggers
/// so a partial parse is still useful (status toast doesn't need stick state).
/// </summary>
public sealed class NormalizedButtons {
    [JsonPropertyName("cross")]
    public bool Cross { get; init; }

    [JsonPropertyName("circle")]
    public bool Circle { get; init; }

    [JsonPropertyName("square")]
    public bool Square { get; init; }

    [JsonPropertyName("triangle")]
    public bool Triangle { get; init; }

    [JsonPropertyName("l1")]
    public bool L1 { get; init; }

    [JsonPropertyName("r1")]
    public bool R1 { get; init; }

    [JsonPropertyName("l2Button")]
    public bool L2Button { get; init; }

    [JsonPropertyName("r2Button")]
    public bool R2Button { get; init; }

    [JsonPropertyName("l3")]
    public bool L3 { get; init; }

    [JsonPropertyName("r3")]
    public bool R3 { get; init; }

    [JsonPropertyName("create")]
    public bool Create { get; init; }

    [JsonPropertyName("options")]
    public bool Options { get; init; }

    [JsonPropertyName("ps")]
    public bool Ps { get; init; }

    /// <summary>
    /// Set from bit 0x02 of the third button byte; it is the click of the touchpad, independent of
    /// the touch contacts.
    /// </summary>
    [JsonPropertyName("touchpadButton")]
    public bool TouchpadButton { get; init; }

    /// <summary>
    /// Defaults to neutral, the same name DpadName returns for hat values 8 to 15, so an unparsed
    /// state reads as no direction.
    /// </summary>
    [JsonPropertyName("dpad")]
    public string Dpad { get; init; } = "neutral";
}
