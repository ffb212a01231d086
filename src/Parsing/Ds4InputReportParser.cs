/*
 * Decodes DualShock 4 input reports into a NormalizedControllerState. Parse chooses a
 * Ds4ReportLayout of byte offsets from the report ID in byte 0, after checking a minimum length.
 * ParseKnownLayout then reads sticks, buttons, triggers and battery at those offsets. Reports that
 * match neither layout come back unparsed with a warning. PeekBatteryOffset gives the same
 * ID-to-battery-offset mapping without parsing the report.
 */
namespace Quaberex.ControllerService.Runtime.Parsing;

public sealed class Ds4InputReportParser
{
    /// <summary>
    /// These battery positions lie beyond the minimum lengths Parse checks, so ParseBattery has to
    /// handle reports too short to reach them.
    /// </summary>
    private const int Ds4BatteryOffsetUsb = 30;
    private const int Ds4BatteryOffsetBt = 32;

    public NormalizedControllerState Parse(
        string controllerType,
        string transport,
        ReadOnlySpan<byte> report)
    {
        // For report ID 0x01, 10 bytes is the least that covers the highest unguarded read, which
        // is R2 at TriggerOffset + 1 = 9.
        if (report.Length >= 10 && report[0] == 0x01)
        {
            return ParseKnownLayout(
                controllerType,
                transport,
                report,
                new Ds4ReportLayout(
                    StickOffset: 1,
                    ButtonOffset: 5,
                    TriggerOffset: 8,
                    BatteryOffset: Ds4BatteryOffsetUsb,
                    Confidence: "medium",
                    Warning: null));
        }

        // Report ID 0x11 keeps the same field order shifted two bytes later, so the minimum length
        // rises to 12 to cover R2 at index 11.
        if (report.Length >= 12 && report[0] == 0x11)
        {
            return ParseKnownLayout(
                controllerType,
                transport,
                report,
                new Ds4ReportLayout(
                    StickOffset: 3,
                    ButtonOffset: 7,
                    TriggerOffset: 10,
                    BatteryOffset: Ds4BatteryOffsetBt,
                    Confidence: "medium",
                    Warning: "Report DS4 Bluetooth 0x11 parseado com offsets do frame bruto; CRC nao e validado nesta fase."));
        }

        // Covers an unknown ID or a report that is too short. An empty report shows 0x00 in the
        // warning but leaves ReportId empty.
        return new NormalizedControllerState
        {
            ControllerType = controllerType,
            Transport = transport,
            ReportId = report.Length > 0 ? $"0x{report[0]:X2}" : string.Empty,
            ReportLength = report.Length,
            ParsedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            IsParsed = false,
            ParserName = nameof(Ds4InputReportParser),
            ParserConfidence = "none",
            ParserWarning = $"Report DS4 nao reconhecido: 0x{(report.Length > 0 ? report[0] : 0):X2}/{report.Length}."
        };
    }

    /// <summary>
    /// Relies on Parse having checked the length, because sticks, buttons and triggers are indexed
    /// without bounds checks; only the battery read is guarded.
    /// </summary>
    private static NormalizedControllerState ParseKnownLayout(
        string controllerType,
        string transport,
        ReadOnlySpan<byte> report,
        Ds4ReportLayout layout)
    {
        // Three consecutive button bytes. The first holds the d-pad in its low nibble and the face
        // buttons in its high bits. The second holds the shoulder buttons, trigger clicks,
        // Create/Options and stick clicks. The third holds PS and the touchpad click.
        var buttons = report[layout.ButtonOffset];
        var buttons2 = report[layout.ButtonOffset + 1];
        var buttons3 = report[layout.ButtonOffset + 2];

        return new NormalizedControllerState
        {
            ControllerType = controllerType,
            Transport = transport,
            ReportId = $"0x{report[0]:X2}",
            ReportLength = report.Length,
            Buttons = new NormalizedButtons
            {
                Dpad = DpadName(buttons & 0x0F),
                Square = (buttons & 0x10) != 0,
                Cross = (buttons & 0x20) != 0,
                Circle = (buttons & 0x40) != 0,
                Triangle = (buttons & 0x80) != 0,
                L1 = (buttons2 & 0x01) != 0,
                R1 = (buttons2 & 0x02) != 0,
                L2Button = (buttons2 & 0x04) != 0,
                R2Button = (buttons2 & 0x08) != 0,
                Create = (buttons2 & 0x10) != 0,
                Options = (buttons2 & 0x20) != 0,
                L3 = (buttons2 & 0x40) != 0,
                R3 = (buttons2 & 0x80) != 0,
                Ps = (buttons3 & 0x01) != 0,
                TouchpadButton = (buttons3 & 0x02) != 0
            },
            Sticks = new NormalizedSticks
            {
                LX = report[layout.StickOffset],
                LY = report[layout.StickOffset + 1],
                RX = report[layout.StickOffset + 2],
                RY = report[layout.StickOffset + 3]
            },
            Triggers = new NormalizedTriggers
            {
                L2 = report[layout.TriggerOffset],
                R2 = report[layout.TriggerOffset + 1]
            },
            Touchpad = new NormalizedTouchpadState
            {
                Supported = false,
                UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                Confidence = "none",
                Warning = "Touchpad DS4 ainda nao esta roteado para mouse nativo."
            },
            Battery = ParseBattery(report, layout.BatteryOffset),
            ParsedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            IsParsed = true,
            ParserName = nameof(Ds4InputReportParser),
            ParserConfidence = layout.Confidence,
            ParserWarning = layout.Warning
        };
    }

    /// <summary>
    /// The low nibble is the level in tenths, and bit 0x10 is the charging flag. Example: raw 0x1B
    /// gives nibble 11, so full is true, 110 clamps to 100 and IsCharging is true. Raw 0x05 gives
    /// 50 and not charging. A nibble of exactly 10 gives 100 without full.
    /// </summary>
    private static NormalizedBatteryStatus ParseBattery(ReadOnlySpan<byte> report, int offset)
    {
        // When the offset is past the end, no level is reported, only confidence "none".
        if (report.Length <= offset)
        {
            return new NormalizedBatteryStatus { Confidence = "none" };
        }

        var raw = report[offset];
        var levelNibble = raw & 0x0F;
        var charging = (raw & 0x10) != 0;
        var full = levelNibble > 10;
        var level = Math.Clamp(levelNibble * 10, 0, 100);

        return new NormalizedBatteryStatus
        {
            Level = level,
            IsCharging = charging || full,
            IsFull = full,
            Confidence = "medium"
        };
    }

    /// <summary>
    /// Finds the battery byte from a report ID alone, using the same offsets as Parse; any other ID
    /// returns null.
    /// </summary>
    public static int? PeekBatteryOffset(byte reportId) => reportId switch
    {
        0x01 => Ds4BatteryOffsetUsb,
        0x11 => Ds4BatteryOffsetBt,
        _ => null
    };

    /// <summary>
    /// Maps the 4-bit hat value clockwise starting from up; values 8 through 15 all read as
    /// neutral.
    /// </summary>
    private static string DpadName(int value)
        => value switch
        {
            0 => "up",
            1 => "upRight",
            2 => "right",
            3 => "downRight",
            4 => "down",
            5 => "downLeft",
            6 => "left",
            7 => "upLeft",
            _ => "neutral"
        };

    /// <summary>
    /// Holds per-report-ID offsets, plus the confidence and optional warning that are copied into
    /// the parsed state.
    /// </summary>
    private readonly record struct Ds4ReportLayout(
        int StickOffset,
        int ButtonOffset,
        int TriggerOffset,
        int BatteryOffset,
        string Confidence,
        string? Warning);
}
