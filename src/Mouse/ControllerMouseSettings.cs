/*
 * Holds mouse settings as bound from JSON, with defaults for any field the payload leaves out.
 * Merge layers new settings over the current ones and returns a fresh instance without changing
 * either.
 */
using System.Text.Json.Serialization;

namespace Quaberex.ControllerService.Runtime.Mouse;

public sealed class ControllerMouseSettings
{
    [JsonPropertyName("movement")]
    public string Movement { get; init; } = "dualsense_touchpad";

    [JsonPropertyName("clicksEnabled")]
    public bool ClicksEnabled { get; init; }

    [JsonPropertyName("analogEnabled")]
    public bool AnalogEnabled { get; init; }

    [JsonPropertyName("touchpadEnabled")]
    public bool TouchpadEnabled { get; init; }

    [JsonPropertyName("touchpadClickEnabled")]
    public bool TouchpadClickEnabled { get; init; }

    [JsonPropertyName("touchpadSensitivity")]
    public double TouchpadSensitivity { get; init; } = 1.0;

    [JsonPropertyName("touchpadMaxDelta")]
    public int TouchpadMaxDelta { get; init; } = 40;

    /// <summary>
    /// Zero is a valid deadzone; only negative values count as unset.
    /// </summary>
    [JsonPropertyName("touchpadDeadzone")]
    public int TouchpadDeadzone { get; init; } = 2;

    [JsonPropertyName("gyroEnabled")]
    public bool GyroEnabled { get; init; }

    [JsonPropertyName("speed")]
    public int Speed { get; init; } = 10;

    [JsonPropertyName("maxSpeed")]
    public int MaxSpeed { get; init; } = 26;

    [JsonPropertyName("acceleration")]
    public bool Acceleration { get; init; } = true;

    /// <summary>
    /// Booleans always take the new value, so an omitted flag turns that feature off. Movement
    /// keeps the current value when blank, and numeric fields keep it when non-positive (negative
    /// for the deadzone). Example: next.Speed 0 keeps Speed 10, while next.Speed 15 gives 15.
    /// </summary>
    public ControllerMouseSettings Merge(ControllerMouseSettings next) =>
        new()
        {
            Movement = string.IsNullOrWhiteSpace(next.Movement) ? Movement : next.Movement,
            ClicksEnabled = next.ClicksEnabled,
            AnalogEnabled = next.AnalogEnabled,
            TouchpadEnabled = next.TouchpadEnabled,
            TouchpadClickEnabled = next.TouchpadClickEnabled,
            TouchpadSensitivity = next.TouchpadSensitivity <= 0 ? TouchpadSensitivity : next.TouchpadSensitivity,
            TouchpadMaxDelta = next.TouchpadMaxDelta <= 0 ? TouchpadMaxDelta : next.TouchpadMaxDelta,
            TouchpadDeadzone = next.TouchpadDeadzone < 0 ? TouchpadDeadzone : next.TouchpadDeadzone,
            GyroEnabled = next.GyroEnabled,
            Speed = next.Speed <= 0 ? Speed : next.Speed,
            MaxSpeed = next.MaxSpeed <= 0 ? MaxSpeed : next.MaxSpeed,
            Acceleration = next.Acceleration
        };
}
