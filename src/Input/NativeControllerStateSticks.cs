using System.Text.Json.Serialization;
using Quaberex.ControllerService.Runtime.Parsing;

namespace Quaberex.ControllerService.Runtime.Input;

/// <summary>
/// Raw 0-255 axes plus the left stick direction the router currently holds.
/// </summary>
public sealed class NativeControllerStateSticks
{
    [JsonPropertyName("lx")] public byte LX { get; init; }
    [JsonPropertyName("ly")] public byte LY { get; init; }
    [JsonPropertyName("rx")] public byte RX { get; init; }
    [JsonPropertyName("ry")] public byte RY { get; init; }
    [JsonPropertyName("leftStickDirection")] public string LeftStickDirection { get; init; } = "neutral";

    public static NativeControllerStateSticks From(NormalizedSticks sticks, string leftStickDirection) => new()
    {
        LX = sticks.LX,
        LY = sticks.LY,
        RX = sticks.RX,
        RY = sticks.RY,
        LeftStickDirection = leftStickDirection
    };
}
