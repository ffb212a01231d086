/*
 * Summarizes a sampling trace of one HID interface: the sample count, the report IDs and lengths
 * seen, per-byte change counts, and touchpad candidate findings, each written under its given JSON
 * name.
 */
using System.Text.Json.Serialization;

namespace Quaberex.ControllerService.Runtime.Hid;

public sealed class HidInterfaceTraceResult
{
    [JsonPropertyName("interfaceId")] public string InterfaceId { get; init; } = "";
    [JsonPropertyName("samples")] public int Samples { get; init; }
    [JsonPropertyName("reportIdsSeen")] public string[] ReportIdsSeen { get; init; } = [];
    [JsonPropertyName("reportLengthsSeen")] public int[] ReportLengthsSeen { get; init; } = [];
    [JsonPropertyName("inputReportByteLength")] public int? InputReportByteLength { get; init; }
    [JsonPropertyName("changedByteCounts")] public IReadOnlyDictionary<string, int> ChangedByteCounts { get; init; } = new Dictionary<string, int>();
    /// <summary>
    /// Because these arrays are declared as object[], System.Text.Json writes each element by its
    /// runtime type. When the JSON is read back, the elements arrive as JsonElement values.
    /// </summary>
    [JsonPropertyName("mostChangedBytes")] public object[] MostChangedBytes { get; init; } = [];
    [JsonPropertyName("touchpadCandidateOffsets")] public object[] TouchpadCandidateOffsets { get; init; } = [];
    [JsonPropertyName("containsTouchpadCandidate")] public bool ContainsTouchpadCandidate { get; init; }
    [JsonPropertyName("warning")] public string? Warning { get; init; }
}
