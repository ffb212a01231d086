/*
 * Classifies vendor and product ID strings against a fixed table of Sony controller products.
 * NormalizeHex runs on every input first, so formatting differences in IDs do not change the
 * result.
 */
namespace Quaberex.ControllerService.Runtime.Discovery;

public static class SonyControllerIds
{
    public const string SonyVendorId = "054C";

    /// <summary>
    /// Keys match case-insensitively. Two product IDs both map to DualShock4.
    /// </summary>
    private static readonly Dictionary<string, string> SupportedProducts = new(StringComparer.OrdinalIgnoreCase)
    {
        ["05C4"] = "DualShock4",
        ["09CC"] = "DualShock4",
        ["0CE6"] = "DualSense",
        ["0DF2"] = "DualSenseEdge",
    };

    public static bool IsSony(string vendorId)
    {
        return string.Equals(NormalizeHex(vendorId), SonyVendorId, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsSupported(string vendorId, string productId)
    {
        return IsSony(vendorId) &&
               SupportedProducts.ContainsKey(NormalizeHex(productId));
    }

    /// <summary>
    /// Returns "Unsupported" for non-Sony vendors, a table name for known products, and
    /// "UnknownSony" for any other Sony product.
    /// </summary>
    public static string ControllerType(string vendorId, string productId)
    {
        if (!IsSony(vendorId))
        {
            return "Unsupported";
        }

        return SupportedProducts.TryGetValue(NormalizeHex(productId), out var type)
            ? type
            : "UnknownSony";
    }

    /// <summary>
    /// Keeps only hex digits, takes the last four, pads with zeros on the left and upper-cases the
    /// result. For example, "0x54c" gives "054C", "0002054c" gives "054C", and null gives "0000".
    /// </summary>
    public static string NormalizeHex(string value)
    {
        var normalized = new string((value ?? "").Where(Uri.IsHexDigit).ToArray());
        if (normalized.Length > 4)
        {
            normalized = normalized[^4..];
        }

        return normalized.PadLeft(4, '0').ToUpperInvariant();
    }
}
