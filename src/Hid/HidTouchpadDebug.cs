/*
 * Carries touchpad debug data for one HID report: a candidate offset with its hex bytes and
 * confidence label, the changed byte positions, the touch state, and up to two points.
 */
using System.Text.Json.Serialization;

namespace Quaberex.ControllerService.Runtime.Hid;

public sealed class HidTouchpadDebug
{
    [JsonPropertyName("reportId")] public string ReportId { get; init; } = "";
    [JsonPropertyName("reportLength")] public int ReportLength { get; init; }
    [JsonPropertyName("candidateOffset")] public int? CandidateOffset { get; init; }
    [JsonPropertyName("candidateBytesHex")] public string CandidateBytesHex { get; init; } = "";
    [JsonPropertyName("confidence")] public string Confidence { get; init; } = "none";
    [JsonPropertyName("changedBytes")] public int[] ChangedBytes { get; init; } = [];
    [JsonPropertyName("touchActive")] public bool TouchActive { get; init; }
    /// <summary>
    /// Each coordinate is int? and serializes as null when unset. Nothing here requires a point's X
    /// and Y to be both set or both null.
    /// </summary>
    [JsonPropertyName("primaryX")] public int? PrimaryX { get; init; }
    [JsonPropertyName("primaryY")] public int? PrimaryY { get; init; }
    [JsonPropertyName("secondaryX")] public int? SecondaryX { get; init; }
    [JsonPropertyName("secondaryY")] public int? SecondaryY { get; init; }
    [JsonPropertyName("warning")] public string? Warning { get; init; }
}
