/*
 * Describes the JSON state snapshot the router builds on request, joining its arming state and
 * held actions with the last usable controller report and timing marks from reading the report
 * through writing it out. JsonPropertyName attributes fix the wire names.
 */
using System.Text.Json.Serialization;

namespace Quaberex.ControllerService.Runtime.Input;

public sealed class ControllerInputStateEvent
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = "controller_input_state";

    [JsonPropertyName("source")]
    public string Source { get; init; } = ControllerInputRouter.Source;

    [JsonPropertyName("sequence")]
    public long Sequence { get; init; }

    [JsonPropertyName("stateSequence")]
    public long StateSequence { get; init; }

    [JsonPropertyName("reportSequence")]
    public long ReportSequence { get; init; }

    [JsonPropertyName("reportAgeMs")]
    public long ReportAgeMs { get; init; }

    [JsonPropertyName("reportTimestamp")]
    public long ReportTimestamp { get; init; }

    [JsonPropertyName("readStartedAt")]
    public long ReadStartedAt { get; init; }

    [JsonPropertyName("readCompletedAt")]
    public long ReadCompletedAt { get; init; }

    [JsonPropertyName("stateCreatedAt")]
    public long StateCreatedAt { get; init; }

    /// <summary>
    /// Unlike the init-only fields these three are settable, and the router leaves them null, so
    /// later stages can stamp them after creation.
    /// </summary>
    [JsonPropertyName("sinkInvokedAt")]
    public long? SinkInvokedAt { get; set; }

    [JsonPropertyName("sidecarWriteStartedAt")]
    public long? SidecarWriteStartedAt { get; set; }

    [JsonPropertyName("jsonWrittenAt")]
    public long? JsonWrittenAt { get; set; }

    [JsonPropertyName("armed")]
    public bool Armed { get; init; }

    /// <summary>
    /// Stricter than Armed: also false while waiting for neutral or after a reset whose reason was
    /// a parser failure.
    /// </summary>
    [JsonPropertyName("healthy")]
    public bool Healthy { get; init; }

    [JsonPropertyName("waitingForNeutral")]
    public bool WaitingForNeutral { get; init; }

    [JsonPropertyName("armState")]
    public string ArmState { get; init; } = "";

    [JsonPropertyName("armReason")]
    public string ArmReason { get; init; } = "";

    [JsonPropertyName("heldActions")]
    public string[] HeldActions { get; init; } = Array.Empty<string>();

    [JsonPropertyName("buttons")]
    public NativeControllerStateButtons Buttons { get; init; } = new();

    [JsonPropertyName("sticks")]
    public NativeControllerStateSticks Sticks { get; init; } = new();

    [JsonPropertyName("triggers")]
    public NativeControllerStateTriggers Triggers { get; init; } = new();

    /// <summary>
    /// Set from the same clock reading as StateCreatedAt.
    /// </summary>
    [JsonPropertyName("timestamp")]
    public long Timestamp { get; init; }
}
