/*
 * Describes one controller input action as a JSON event. The attributes fix the wire names, and
 * the type and source are filled in by default.
 */
using System.Text.Json.Serialization;

namespace Quaberex.ControllerService.Runtime.Input;

public sealed class ControllerInputActionEvent
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = "controller_input_action";

    [JsonPropertyName("source")]
    public string Source { get; init; } = ControllerInputRouter.Source;

    [JsonPropertyName("sequence")]
    public long Sequence { get; init; }

    [JsonPropertyName("actionSequence")]
    public long ActionSequence { get; init; }

    [JsonPropertyName("action")]
    public string Action { get; init; } = "";

    [JsonPropertyName("binding")]
    public string Binding { get; init; } = "";

    [JsonPropertyName("pressed")]
    public bool Pressed { get; init; }

    /// <summary>
    /// Defaults to an empty array rather than null.
    /// </summary>
    [JsonPropertyName("heldActions")]
    public string[] HeldActions { get; init; } = Array.Empty<string>();

    [JsonPropertyName("timestamp")]
    public long Timestamp { get; init; }

    [JsonPropertyName("reportTimestamp")]
    public long ReportTimestamp { get; init; }

    [JsonPropertyName("emittedAt")]
    public long EmittedAt { get; init; }

    /// <summary>
    /// This is the only property with a public setter, so it can be stamped after the event has
    /// been built.
    /// </summary>
    [JsonPropertyName("sidecarWriteStartedAt")]
    public long SidecarWriteStartedAt { get; set; }

    [JsonPropertyName("reportAgeMs")]
    public long ReportAgeMs { get; init; }
}
