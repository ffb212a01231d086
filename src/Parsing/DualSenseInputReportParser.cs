/*
 * Decodes raw DualSense HID input reports into a NormalizedControllerState. Parse accepts report
 * id 0x01 of at least 11 bytes and 0x31 of at least 12. For each id it offers two candidate byte
 * layouts and lets SelectLayout pick one by scoring the button and trigger bytes against what an
 * idle controller shows. A confidently chosen layout is cached in this instance's dictionary,
 * keyed by controller type, transport, id and length, so later reports of that shape skip scoring.
 * ParseKnownLayout then reads buttons, sticks and triggers at the chosen offsets and hands
 * touchpad and battery to their own length-checked readers; any other input yields an unparsed
 * state with a warning.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Quaberex.ControllerService.Runtime.Parsing;

public sealed class DualSenseInputReportParser {
    /// <summary>
    /// Offset of the first touch contact in 0x01 reports; the 0x31 layouts use 34, one byte later,
    /// matching their stick offset shifted from 1 to 2.
    /// </summary>
    private const int DualSenseTouchContactOffset = 33;
    private const int TouchContactLength = 4;
    /// <summary>
    /// Inclusive upper bounds for decoded contact coordinates; ParseContact treats anything beyond
    /// them as having no position, so a 12-bit y of up to 4095 that exceeds 1079 is rejected.
    /// </summary>
    private const int TouchpadMaxX = 1919;
    private const int TouchpadMaxY = 1079;
    private const int DualSenseBatteryOffsetUsb = 53;
    private const int DualSenseBatteryOffsetBt = 54;
    /// <summary>
    /// Remembers the layout chosen for each controller type, transport, report id and length; it
    /// persists across Parse calls on this instance, and keys compare case-insensitively.
    /// </summary>
    private readonly Dictionary<string, DualSenseReportLayout> preferredLayouts = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Dispatches on the first byte, the report id; only 0x01 and 0x31 are decoded, each with two
    /// candidate layouts listed native first.
    /// </summary>
    public NormalizedControllerState Parse(string controllerType, string transport, ReadOnlySpan<byte> report) {
        // Short reports are rejected before the id is read, and this is the path that can hand
        // Unsupported an empty span.
        if (report.Length < 11) {
            return Unsupported(controllerType, transport, report, "Report curto demais para DualSense.");
        }

        var reportId = report[0];
        if (reportId == 0x01 && report.Length >= 11) {
            // Candidate order matters: SelectLayout falls back to the first entry when none fits,
            // and on equal scores the native layout wins.
            var layout = SelectLayout(
                controllerType,
                transport,
                report,
                new[] {
                    new DualSenseReportLayout(
                        "dualsense-native-0x01",
                        StickOffset: 1,
                        ButtonOffset: 8,
                        TriggerOffset: 5,
                        TouchContactOffset: DualSenseTouchContactOffset,
                        BatteryOffset: DualSenseBatteryOffsetUsb,
                        Confidence: "medium",
                        "Layout DualSense 0x01 nativo inspirado no DS4Windows."),
                    new DualSenseReportLayout(
                        "dualshock-compatible-0x01",
                        StickOffset: 1,
                        ButtonOffset: 5,
                        TriggerOffset: 8,
                        TouchContactOffset: DualSenseTouchContactOffset,
                        BatteryOffset: DualSenseBatteryOffsetUsb,
                        Confidence: "medium",
                        "Layout 0x01 compativel com DS4/Windows; usado quando o report nao parece DualSense nativo.")
                });
            return ParseKnownLayout(controllerType, transport, report, layout);
        }

        // Bluetooth report: the same fields sit one byte later than in 0x01, and the 12-byte
        // minimum guarantees that the native button bytes at 9 to 11 exist.
        if (reportId == 0x31 && report.Length >= 12) {
            var layout = SelectLayout(
                controllerType,
                transport,
                report,
                new[] {
                    new DualSenseReportLayout(
                        "dualsense-native-0x31",
                        StickOffset: 2,
                        ButtonOffset: 9,
                        TriggerOffset: 6,
                        TouchContactOffset: 34,
                        BatteryOffset: DualSenseBatteryOffsetBt,
                        Confidence: "medium",
                        "Layout Bluetooth 0x31 nativo inspirado no DS4Windows."),
                    new DualSenseReportLayout(
                        "dualshock-compatible-0x31",
                        StickOffset: 2,
                        ButtonOffset: 6,
                        TriggerOffset: 9,
                        TouchContactOffset: 34,
                        BatteryOffset: DualSenseBatteryOffsetBt,
                        Confidence: "low",
                        "Layout Bluetooth 0x31 compativel, mantido como fallback de diagnostico.")
                });
            return ParseKnownLayout(controllerType, transport, report, layout);
        }

        return Unsupported(controllerType, transport, report, $"Report DualSense nao reconhecido: 0x{reportId:X2}/{report.Length}.");
    }

    /// <summary>
    /// Assumes the layout passed LayoutFits, so the button, stick and trigger offsets are in range;
    /// the touchpad and battery readers check length themselves because their offsets lie beyond
    /// that guarantee.
    /// </summary>
    private static NormalizedControllerState ParseKnownLayout(string controllerType, string transport, ReadOnlySpan<byte> report, DualSenseReportLayout layout) {
        // Three consecutive button bytes: the low nibble of the first is the hat and its high
        // nibble the four face buttons. The second byte holds the shoulder, trigger-click, Create,
        // Options and stick-click bits, and the third holds PS and touchpad click.
        var buttons = report[layout.ButtonOffset];
        var buttons2 = report[layout.ButtonOffset + 1];
        var buttons3 = report[layout.ButtonOffset + 2];
        // A simplified 0x01 report over a non-USB transport carries a static marker
        // at the battery offset rather than a real charge value.
        var unreliableStaticBatteryRegion = report[0] == 0x01 && transport != "Usb";
        // Touchpad confidence is medium for Usb transport or any 0x31 report and low otherwise,
        // and low makes ParseTouchpad attach its Bluetooth warning; battery confidence is dropped
        // separately through the flag above.
        return new NormalizedControllerState {
            ControllerType = controllerType,
            Transport = transport,
            ReportId = $"0x{report[0]:X2}",
            ReportLength = report.Length,
            Buttons = new NormalizedButtons {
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
            Sticks = new NormalizedSticks {
                LX = report[layout.StickOffset],
                LY = report[layout.StickOffset + 1],
                RX = report[layout.StickOffset + 2],
                RY = report[layout.StickOffset + 3]
            },
            Triggers = new NormalizedTriggers {
                L2 = report[layout.TriggerOffset],
                R2 = report[layout.TriggerOffset + 1]
            },
            Touchpad = ParseTouchpad(
                report,
                layout.TouchContactOffset,
                transport == "Usb" || report[0] == 0x31 ? "medium" : "low"),
            Battery = ParseBattery(report, layout.BatteryOffset, unreliableStaticBatteryRegion),
            ParsedAt = Now(),
            IsParsed = true,
            ParserName = nameof(DualSenseInputReportParser),
            ParserConfidence = layout.Confidence,
            ParserWarning = layout.Warning
        };
    }

    /// <summary>
    /// Reads one packed byte whose low nibble is a level scaled by ten and whose high nibble is a
    /// status, where 1 means charging and 2 means full. For 0x17 that gives level 70 and charging;
    /// a nibble above 10 clamps to 100.
    /// </summary>
    private static NormalizedBatteryStatus ParseBattery(ReadOnlySpan<byte> report, int offset, bool unreliableStaticRegion) {
        // When the report ends before the offset, only Confidence is set, so Level stays null and
        // both flags stay false.
        if (report.Length <= offset) {
            return new NormalizedBatteryStatus {
                Confidence = "none"
            };
        }

        var packed = report[offset];
        var level = packed & 0x0F;
        var status = (packed >> 4) & 0x0F;
        return new NormalizedBatteryStatus {
            Level = Math.Clamp(level * 10, 0, 100),
            IsCharging = status == 0x01,
            IsFull = status == 0x02,
            Confidence = unreliableStaticRegion ? "none" : "medium",
            Warning = unreliableStaticRegion
                ? "Report Bluetooth simplificado (0x01) nao carrega bateria real neste offset; valor nao confiavel."
                : null
        };
    }

    /// <summary>
    /// Public mirror of the battery offsets Parse uses, keyed only by report id; any other id
    /// yields null.
    /// </summary>
    public static int? PeekBatteryOffset(byte reportId) => reportId switch {
        0x01 => DualSenseBatteryOffsetUsb,
        0x31 => DualSenseBatteryOffsetBt,
        _ => null
    };

    /// <summary>
    /// Returns the cached layout if it still fits this report. Otherwise it scores every fitting
    /// candidate, tracks the best and the runner-up, and caches the winner only when its lead is
    /// clear.
    /// </summary>
    private DualSenseReportLayout SelectLayout(
        string controllerType,
        string transport,
        ReadOnlySpan<byte> report,
        IReadOnlyList<DualSenseReportLayout> layouts) {
        // Length is part of the key, so a report of a new length from the same controller and
        // transport is scored afresh.
        var cacheKey = $"{controllerType}:{transport}:0x{report[0]:X2}:{report.Length}";
        if (preferredLayouts.TryGetValue(cacheKey, out var cached) && LayoutFits(report, cached)) {
            return cached;
        }

        ScoredLayout? best = null;
        ScoredLayout? second = null;
        foreach (var layout in layouts) {
            if (!LayoutFits(report, layout)) {
                continue;
            }

            var scored = new ScoredLayout(layout, LayoutScore(report, layout));
            // When a new best arrives, the old best becomes the runner-up, so the margin check
            // below always compares the top two.
            if (best is null || IsBetter(scored, best.Value)) {
                second = best;
                best = scored;
            } else if (second is null || IsBetter(scored, second.Value)) {
                second = scored;
            }
        }

        // When no candidate fits, the first one is returned unscored and nothing is cached.
        if (best is null) {
            return layouts[0];
        }

        var selected = best.Value.Layout;
        // Cache only confident winners. When the two layouts score too close (e.g. DualSense USB
        // 0x01), keep re-scoring each report so dual-frame observation can stabilize the choice.
        var confident = best.Value.Score >= 8 || second is null || best.Value.Score - second.Value.Score >= 4;
        // Example: scores of 9 and 3 are cached because the best reaches 8. Scores of 3 and 1 are
        // not cached, since the best neither reaches 8 nor leads by 4. A lone fitting layout is
        // always cached.
        if (confident) {
            preferredLayouts[cacheKey] = selected;
        }
        return selected;
    }

    /// <summary>
    /// Orders by score; on a tie only a native layout beats a non-native one, so between two ties
    /// of the same kind the one seen first stays.
    /// </summary>
    private static bool IsBetter(ScoredLayout current, ScoredLayout other) {
        if (current.Score != other.Score) {
            return current.Score > other.Score;
        }
        // Tie-break by layout name: "-native-" layouts outrank "-compatible-" layouts.
        var currentNative = current.Layout.Name.Contains("native", StringComparison.OrdinalIgnoreCase);
        var otherNative = other.Layout.Name.Contains("native", StringComparison.OrdinalIgnoreCase);
        return currentNative && !otherNative;
    }

    /// <summary>
    /// Checks only the stick, button and trigger ranges that scoring and ParseKnownLayout read
    /// unconditionally; the comparison is strictly greater because offset plus span is the last
    /// index read.
    /// </summary>
    private static bool LayoutFits(ReadOnlySpan<byte> report, DualSenseReportLayout layout) {
        return report.Length > layout.StickOffset + 3 && report.Length > layout.ButtonOffset + 2 && report.Length > layout.TriggerOffset + 1;
    }

    /// <summary>
    /// Scores the buttons against an idle controller: a neutral hat (8) earns 8, a direction from 0
    /// to 7 earns 2, and hat values 9 to 15 cost 6. An all-zero byte costs 2 more, and quiet
    /// trigger bytes add 1. Example: button byte 0x08 with triggers 0x00 and 0x02 scores 9; byte
    /// 0x00 with triggers 0x80 scores 2 - 2 = 0.
    /// </summary>
    private static int LayoutScore(ReadOnlySpan<byte> report, DualSenseReportLayout layout) {
        var score = 0;
        var buttonByte = report[layout.ButtonOffset];
        var hatValue = buttonByte & 0x0F;
        if (hatValue <= 0x08) {
            score += hatValue == 0x08 ? 8 : 2;
        } else {
            score -= 6;
        }

        // An all-zero button byte (hat "up" with no face buttons) is a weak signal on its own.
        if ((buttonByte & 0xF0) == 0 && hatValue == 0) {
            score -= 2;
        }

        // The idle DualSense trigger pair is usually low bytes. DualShock-compatible
        // mappings often let buttonSquare leak into trigger bytes, so prefer the
        // layout whose trigger offsets stay quiet when the controller is centered.
        var triggerA = report[layout.TriggerOffset];
        var triggerB = report[layout.TriggerOffset + 1];
        if (triggerA <= 0x04 && triggerB <= 0x04) {
            score++;
        }

        return score;
    }

    /// <summary>
    /// Overload for callers outside Parse that always uses the 0x01 contact offset. It reports low
    /// confidence, or none when the span is too short, in which case the inner call returns an
    /// unsupported state anyway.
    /// </summary>
    public static NormalizedTouchpadState ParseTouchpad(ReadOnlySpan<byte> report) {
        // With the fixed 0x01 contact offset, this is exactly enough for the primary contact.
        return ParseTouchpad(report, DualSenseTouchContactOffset, report.Length >= DualSenseTouchContactOffset + TouchContactLength ? "low" : "none");
    }

    /// <summary>
    /// Decodes a primary contact and, when four more bytes are available, a secondary one; the
    /// top-level X and Y fields repeat a contact's coordinates only while that contact is active.
    /// </summary>
    public static NormalizedTouchpadState ParseTouchpad(ReadOnlySpan<byte> report, int contactOffset, string parserConfidence) {
        if (report.Length < contactOffset + TouchContactLength) {
            return new NormalizedTouchpadState {
                Supported = false,
                UpdatedAt = Now(),
                Confidence = "none",
                Warning = $"Report curto demais para touchpad DualSense no offset {contactOffset}."
            };
        }

        var primary = ParseContact(report.Slice(contactOffset, TouchContactLength));
        // Missing secondary bytes yield a default contact, inactive with null coordinates, rather
        // than a failure.
        var secondary = report.Length >= contactOffset + TouchContactLength * 2
            ? ParseContact(report.Slice(contactOffset + TouchContactLength, TouchContactLength))
            : new NormalizedTouchContact();
        // Only the exact string low adds the warning; medium and any other value leave it null.
        var warning = parserConfidence == "low"
            ? "Offsets de touchpad em report Bluetooth ainda precisam de confirmacao fisica."
            : null;
        return new NormalizedTouchpadState {
            Supported = true,
            IsTouched = primary.Active || secondary.Active,
            PrimaryActive = primary.Active,
            PrimaryX = primary.Active ? primary.X : null,
            PrimaryY = primary.Active ? primary.Y : null,
            SecondaryX = secondary.Active ? secondary.X : null,
            SecondaryY = secondary.Active ? secondary.Y : null,
            UpdatedAt = Now(),
            Confidence = parserConfidence,
            Warning = warning,
            PrimaryContact = primary,
            SecondaryContact = secondary
        };
    }

    /// <summary>
    /// A four-byte contact: bit 7 of the first byte set means not touching, and its low seven bits
    /// are the tracking id. X and Y are 12-bit values that share the third byte, split by nibble.
    /// </summary>
    private static NormalizedTouchContact ParseContact(ReadOnlySpan<byte> contact) {
        var active = (contact[0] & 0x80) == 0;
        // Example: bytes 0x05 0x80 0x32 0x21 give x = 0x80 | 0x200 = 640 and y = 0x3 | 0x210 =
        // 531, an active contact with tracking id 5.
        var x = contact[1] | ((contact[2] & 0x0F) << 8);
        var y = ((contact[2] & 0xF0) >> 4) | (contact[3] << 4);
        // Out-of-range coordinates clear both X and Y and force Active to false even when the
        // touch bit says active.
        var inRange = x is >= 0 and <= TouchpadMaxX && y is >= 0 and <= TouchpadMaxY;
        return new NormalizedTouchContact {
            Active = active && inRange,
            TrackingId = contact[0] & 0x7F,
            X = inRange ? x : null,
            Y = inRange ? y : null
        };
    }

    /// <summary>
    /// Builds an unparsed state that keeps the caller's identity and the report id and length for
    /// diagnostics, while every nested group stays at its default.
    /// </summary>
    private static NormalizedControllerState Unsupported(string controllerType, string transport, ReadOnlySpan<byte> report, string warning) {
        return new NormalizedControllerState {
            ControllerType = controllerType,
            Transport = transport,
            ReportId = report.Length > 0 ? $"0x{report[0]:X2}" : "",
            ReportLength = report.Length,
            ParsedAt = Now(),
            IsParsed = false,
            ParserName = nameof(DualSenseInputReportParser),
            ParserConfidence = "none",
            ParserWarning = warning
        };
    }

    /// <summary>
    /// Hat values 0 to 7 step clockwise from up; 8 and every value above it map to neutral.
    /// </summary>
    private static string DpadName(int value) => value switch {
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
    /// Milliseconds since the Unix epoch in UTC; each call reads the clock separately, so ParsedAt
    /// and the touchpad's UpdatedAt can differ slightly.
    /// </summary>
    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// Describes where one candidate encoding keeps each field; its Confidence and Warning are
    /// copied into the parsed state.
    /// </summary>
    private readonly record struct DualSenseReportLayout(
        string Name,
        int StickOffset,
        int ButtonOffset,
        int TriggerOffset,
        int TouchContactOffset,
        int BatteryOffset,
        string Confidence,
        string? Warning);

    private readonly record struct ScoredLayout(DualSenseReportLayout Layout, int Score);
}
