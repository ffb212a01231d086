using System.Text.Json.Serialization;

namespace Quaberex.ControllerService.Runtime.Hid;

/// <summary>
/// Outcome of one unlock write. The after-write fields and ObservedWithinMs stay null when the
/// write was not sent, since no observation runs then.
/// </summary>
public sealed class DualSenseBluetoothUnlockResult
{
    [JsonPropertyName("writeSent")] public bool WriteSent { get; init; }
    [JsonPropertyName("bytesWritten")] public int? BytesWritten { get; init; }
    [JsonPropertyName("writeError")] public string? WriteError { get; init; }
    [JsonPropertyName("featureReadOk")] public bool FeatureReadOk { get; init; }
    [JsonPropertyName("featureReadError")] public string? FeatureReadError { get; init; }
    [JsonPropertyName("reportIdBeforeWrite")] public string? ReportIdBeforeWrite { get; init; }
    [JsonPropertyName("reportIdAfterWrite")] public string? ReportIdAfterWrite { get; init; }
    [JsonPropertyName("reportLengthAfterWrite")] public int? ReportLengthAfterWrite { get; init; }
    [JsonPropertyName("fullReportObserved")] public bool FullReportObserved { get; init; }
    [JsonPropertyName("observedWithinMs")] public int? ObservedWithinMs { get; init; }
}
