/*
 * A serializable snapshot of one discovered controller, with fixed JSON property names and default
 * values for fields that discovery leaves unset.
 */
namespace Quaberex.ControllerService.Runtime.Discovery;

using System.Text.Json.Serialization;

public sealed class DiscoveredControllerDevice
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("vendorId")]
    public string VendorId { get; init; } = "";

    [JsonPropertyName("productId")]
    public string ProductId { get; init; } = "";

    [JsonPropertyName("manufacturer")]
    public string Manufacturer { get; init; } = "unknown";

    [JsonPropertyName("productName")]
    public string ProductName { get; init; } = "unknown";

    [JsonPropertyName("controllerType")]
    public string ControllerType { get; init; } = "UnknownSony";

    [JsonPropertyName("transport")]
    public string Transport { get; init; } = "Unknown";

    [JsonPropertyName("devicePathHash")]
    public string DevicePathHash { get; init; } = "";

    /// <summary>
    /// Omitted from JSON when null. Discovery fills it only when a caller asked to include paths.
    /// </summary>
    [JsonPropertyName("devicePathForDebug")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DevicePathForDebug { get; init; }

    [JsonPropertyName("isSony")]
    public bool IsSony { get; init; }

    [JsonPropertyName("isSupported")]
    public bool IsSupported { get; init; }

    /// <summary>
    /// Defaults to true. FromDevicePath also sets it explicitly because every enumerated device is
    /// present.
    /// </summary>
    [JsonPropertyName("isPresent")]
    public bool IsPresent { get; init; } = true;
}
