/*
 * Holds a debug view of one HID report: its ID, its length, leading and button bytes as hex text,
 * and an optional update time.
 */
using System.Text.Json.Serialization;

namespace Quaberex.ControllerService.Runtime.Hid;

public sealed class HidReportDebug
{
    [JsonPropertyName("reportId")] public string ReportId { get; init; } = "";
    [JsonPropertyName("length")] public int Length { get; init; }
    [JsonPropertyName("firstBytesHex")] public string FirstBytesHex { get; init; } = "";
    [JsonPropertyName("buttonBytesHex")] public string ButtonBytesHex { get; init; } = "";
    [JsonPropertyName("updatedAt")] public long? UpdatedAt { get; init; }
}
