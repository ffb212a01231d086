/*
 * Routes a raw HID input report to a parser chosen by the device's ControllerType string.
 * "DualSense" and "DualSenseEdge" go to one parser instance and "DualShock4" to another; both
 * instances are created once per ControllerInputParser and reused on every call. Any other type
 * yields a state with IsParsed false and confidence "none". Its ReportId is the first report byte
 * in hex, or empty when the report is empty.
 */
namespace Quaberex.ControllerService.Runtime.Parsing;

using Quaberex.ControllerService.Runtime.Discovery;

public sealed class ControllerInputParser
{
    private readonly DualSenseInputReportParser dualSense = new();
    private readonly Ds4InputReportParser ds4 = new();

    public NormalizedControllerState Parse(
        DiscoveredControllerDevice device,
        ReadOnlySpan<byte> report)
    {
        return device.ControllerType switch
        {
            "DualSense" or "DualSenseEdge" => dualSense.Parse(device.ControllerType, device.Transport, report),
            "DualShock4" => ds4.Parse(device.ControllerType, device.Transport, report),
            _ => Unsupported(device, report),
        };
    }

    private static NormalizedControllerState Unsupported(DiscoveredControllerDevice device, ReadOnlySpan<byte> report)
    {
        return new NormalizedControllerState
        {
            ControllerType = device.ControllerType,
            Transport = device.Transport,
            ReportId = report.Length > 0 ? $"0x{report[0]:X2}" : string.Empty,
            ReportLength = report.Length,
            ParsedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            IsParsed = false,
            ParserName = nameof(ControllerInputParser),
            ParserConfidence = "none",
            ParserWarning = $"ControllerType nao suportado pelo parser minimo: {device.ControllerType}."
        };
    }
}
