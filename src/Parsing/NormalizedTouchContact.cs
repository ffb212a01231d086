/*
 * One decoded touch point: X and Y are null when out of range, and Active needs both the touch bit
 * and in-range coordinates.
 */
using System.Text.Json.Serialization;

namespace Quaberex.ControllerService.Runtime.Parsing;

public sealed class NormalizedTouchContact {
    [JsonPropertyName("active")]
    public bool Active { get; init; }

    [JsonPropertyName("trackingId")]
    public int TrackingId { get; init; }

    [JsonPropertyName("x")]
    public int? X { get; init; }

    [JsonPropertyName("y")]
    public int? Y { get; init; }
}
