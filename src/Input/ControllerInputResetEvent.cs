/*
 * Carries the JSON payload sent when the router drops all held actions or finishes re-arming,
 * pairing the reason and the released actions with a snapshot of the arming state.
 * JsonPropertyName attributes fix the wire names, so renaming a C# property leaves the JSON
 * unchanged.
 */
using System.Text.Json.Serialization;

namespace Quaberex.ControllerService.Runtime.Input;

public sealed class ControllerInputResetEvent
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = "controller_input_reset";

    [JsonPropertyName("source")]
    public string Source { get; init; } = ControllerInputRouter.Source;

    /// <summary>
    /// Taken from the router's counter shared with action and state events, so it orders resets
    /// among all events; ResetSequence counts resets alone.
    /// </summary>
    [JsonPropertyName("sequence")]
    public long Sequence { get; init; }

    [JsonPropertyName("resetSequence")]
    public long ResetSequence { get; init; }

    [JsonPropertyName("reason")]
    public string Reason { get; init; } = "";

    [JsonPropertyName("releasedActions")]
    public string[] ReleasedActions { get; init; } = Array.Empty<string>();

    [JsonPropertyName("emittedAt")]
    public long EmittedAt { get; init; }

    [JsonPropertyName("nativeInputArmed")]
    public bool NativeInputArmed { get; init; }

    [JsonPropertyName("nativeInputArmState")]
    public string NativeInputArmState { get; init; } = "reset";

    [JsonPropertyName("nativeInputArmReason")]
    public string NativeInputArmReason { get; init; } = "";

    [JsonPropertyName("nativeInputWaitingForNeutral")]
    public bool NativeInputWaitingForNeutral { get; init; }

    /// <summary>
    /// Null when no neutral stretch is being timed, for example right after a reset.
    /// </summary>
    [JsonPropertyName("nativeInputNeutralSince")]
    public long? NativeInputNeutralSince { get; init; }

    [JsonPropertyName("nativeInputNeutralRequiredMs")]
    public int NativeInputNeutralRequiredMs { get; init; }

    [JsonPropertyName("nativeInputBlockedWhileRearmingCount")]
    public long NativeInputBlockedWhileRearmingCount { get; init; }

    [JsonPropertyName("nativeInputLastBlockedWhileRearmingAction")]
    public string NativeInputLastBlockedWhileRearmingAction { get; init; } = "none";
}
