/*
 * Four stick bytes taken unchanged from consecutive report bytes at the layout's stick offset,
 * with no centering or scaling.
 */
using System.Text.Json.Serialization;

namespace Quaberex.ControllerService.Runtime.Parsing;

/// <summary>
/// Raw 0-255 axes.
/// </summary>
public sealed class NormalizedSticks {
    [JsonPropertyName("lx")]
    public byte LX { get; init; }

    [JsonPropertyName("ly")]
    public byte LY { get; init; }

    [JsonPropertyName("rx")]
    public byte RX { get; init; }

    [JsonPropertyName("ry")]
    public byte RY { get; init; }
}
