/*
 * A read-only snapshot of the mouse engine, built under its lock and serialized with the JSON
 * names below. The engine sets every property when it builds one, so the initializers only matter
 * for instances created directly, such as the empty debug snapshot.
 */
using System.Text.Json.Serialization;

namespace Quaberex.ControllerService.Runtime.Mouse;

public sealed class ControllerMouseStatus
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; init; }

    [JsonPropertyName("movement")]
    public string Movement { get; init; } = "dpad";

    [JsonPropertyName("clicksEnabled")]
    public bool ClicksEnabled { get; init; }

    [JsonPropertyName("analogEnabled")]
    public bool AnalogEnabled { get; init; }

    [JsonPropertyName("touchpadEnabled")]
    public bool TouchpadEnabled { get; init; }

    [JsonPropertyName("touchpadClickEnabled")]
    public bool TouchpadClickEnabled { get; init; }

    [JsonPropertyName("gyroEnabled")]
    public bool GyroEnabled { get; init; }

    /// <summary>
    /// Also false when a confidence is present but below medium.
    /// </summary>
    [JsonPropertyName("touchpadSupported")]
    public bool TouchpadSupported { get; init; }

    [JsonPropertyName("touchpadConfidence")]
    public string TouchpadConfidence { get; init; } = "none";

    [JsonPropertyName("touchpadTouched")]
    public bool TouchpadTouched { get; init; }

    [JsonPropertyName("touchpadLastX")]
    public int? TouchpadLastX { get; init; }

    [JsonPropertyName("touchpadLastY")]
    public int? TouchpadLastY { get; init; }

    /// <summary>
    /// The move computed from the last touchpad sample, even if it was not sent; it is zero inside
    /// the deadzone.
    /// </summary>
    [JsonPropertyName("touchpadLastDeltaX")]
    public int TouchpadLastDeltaX { get; init; }

    [JsonPropertyName("touchpadLastDeltaY")]
    public int TouchpadLastDeltaY { get; init; }

    [JsonPropertyName("touchpadSendInputCount")]
    public long TouchpadSendInputCount { get; init; }

    [JsonPropertyName("touchpadClickCount")]
    public long TouchpadClickCount { get; init; }

    [JsonPropertyName("touchpadLastClickSide")]
    public string? TouchpadLastClickSide { get; init; }

    [JsonPropertyName("lastDx")]
    public int LastDx { get; init; }

    [JsonPropertyName("lastDy")]
    public int LastDy { get; init; }

    [JsonPropertyName("dpadHeld")]
    public string DpadHeld { get; init; } = "neutral";

    /// <summary>
    /// Counts only successful moves, from every mode. The touchpad counter is a subset of it, and
    /// clicks are counted separately.
    /// </summary>
    [JsonPropertyName("sendInputCount")]
    public long SendInputCount { get; init; }

    [JsonPropertyName("lastSendInputAt")]
    public long? LastSendInputAt { get; init; }

    /// <summary>
    /// Cleared by the next successful send. A failed click records an error without stopping the
    /// engine.
    /// </summary>
    [JsonPropertyName("lastError")]
    public string? LastError { get; init; }

    [JsonPropertyName("lastStopReason")]
    public string? LastStopReason { get; init; }
}
