using System.Text.Json.Serialization;

namespace Quaberex.ControllerService.Runtime.Hid;

/// <summary>
/// Diagnostic view of the battery byte in the most recent report, beside the parsed battery
/// values. The known offset is null when the controller type or report id has none.
/// </summary>
public sealed class HidBatteryDebug
{
    [JsonPropertyName("reportId")] public string ReportId { get; init; } = "";
    [JsonPropertyName("reportLength")] public int ReportLength { get; init; }
    [JsonPropertyName("knownOffset")] public int? KnownOffset { get; init; }
    [JsonPropertyName("knownOffsetByteHex")] public string KnownOffsetByteHex { get; init; } = "";
    [JsonPropertyName("level")] public int? Level { get; init; }
    [JsonPropertyName("isCharging")] public bool IsCharging { get; init; }
    [JsonPropertyName("isFull")] public bool IsFull { get; init; }
    [JsonPropertyName("confidence")] public string Confidence { get; init; } = "none";
    [JsonPropertyName("changedBytes")] public int[] ChangedBytes { get; init; } = [];
    [JsonPropertyName("connected")] public bool Connected { get; init; }
    [JsonPropertyName("reportAgeMs")] public long? ReportAgeMs { get; init; }
    [JsonPropertyName("warning")] public string? Warning { get; init; }
}
