/*
 * Describes one HID interface as a serializable snapshot: its identity, HID usage, report sizes,
 * capability counts, flags for opening and reading, and the last read outcome. The type holds no
 * logic. Each value is set once through an init accessor and written under the JSON name given in
 * its attribute.
 */
using System.Text.Json.Serialization;

namespace Quaberex.ControllerService.Runtime.Hid;

public sealed class HidInterfaceInfo
{
    /// <summary>
    /// String defaults keep these members non-null when a creator or the JSON omits them. The
    /// placeholders differ: empty text for identifiers, "unknown" for names, and "UNKNOWN" for
    /// usage fields, so a test for an unset value must match the exact text.
    /// </summary>
    [JsonPropertyName("id")] public string Id { get; init; } = "";
    [JsonPropertyName("vendorId")] public string VendorId { get; init; } = "";
    [JsonPropertyName("productId")] public string ProductId { get; init; } = "";
    [JsonPropertyName("manufacturer")] public string Manufacturer { get; init; } = "unknown";
    [JsonPropertyName("productName")] public string ProductName { get; init; } = "unknown";
    [JsonPropertyName("controllerType")] public string ControllerType { get; init; } = "UnknownSony";
    [JsonPropertyName("transport")] public string Transport { get; init; } = "Unknown";
    [JsonPropertyName("devicePathHash")] public string DevicePathHash { get; init; } = "";
    /// <summary>
    /// Only this member carries WhenWritingNull, so when it is null its key is left out of the
    /// output. The other nullable members are written as explicit nulls under default options.
    /// </summary>
    [JsonPropertyName("devicePathForDebug"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? DevicePathForDebug { get; init; }
    [JsonPropertyName("interfaceIndex")] public int InterfaceIndex { get; init; }
    [JsonPropertyName("usagePage")] public string UsagePage { get; init; } = "UNKNOWN";
    [JsonPropertyName("usage")] public string Usage { get; init; } = "UNKNOWN";
    /// <summary>
    /// These nullable sizes and counts let null mean "not reported", as opposed to a real zero.
    /// Nothing here checks their ranges.
    /// </summary>
    [JsonPropertyName("inputReportByteLength")] public int? InputReportByteLength { get; init; }
    [JsonPropertyName("outputReportByteLength")] public int? OutputReportByteLength { get; init; }
    [JsonPropertyName("featureReportByteLength")] public int? FeatureReportByteLength { get; init; }
    [JsonPropertyName("numberInputButtonCaps")] public int? NumberInputButtonCaps { get; init; }
    [JsonPropertyName("numberInputValueCaps")] public int? NumberInputValueCaps { get; init; }
    [JsonPropertyName("numberOutputButtonCaps")] public int? NumberOutputButtonCaps { get; init; }
    [JsonPropertyName("numberOutputValueCaps")] public int? NumberOutputValueCaps { get; init; }
    [JsonPropertyName("numberFeatureButtonCaps")] public int? NumberFeatureButtonCaps { get; init; }
    [JsonPropertyName("numberFeatureValueCaps")] public int? NumberFeatureValueCaps { get; init; }
    /// <summary>
    /// All three flags default to false, so an interface whose checks never ran looks the same as
    /// one that failed them.
    /// </summary>
    [JsonPropertyName("canOpenRead")] public bool CanOpenRead { get; init; }
    [JsonPropertyName("canOpenWrite")] public bool CanOpenWrite { get; init; }
    [JsonPropertyName("canReadReports")] public bool CanReadReports { get; init; }
    [JsonPropertyName("lastReportId")] public string? LastReportId { get; init; }
    [JsonPropertyName("lastReportLength")] public int? LastReportLength { get; init; }
    [JsonPropertyName("lastReadError")] public string? LastReadError { get; init; }
}
