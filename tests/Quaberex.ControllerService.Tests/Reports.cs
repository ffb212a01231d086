using Quaberex.ControllerService.Runtime.Discovery;
using Quaberex.ControllerService.Runtime.Parsing;

namespace Quaberex.ControllerService.Tests;

/// <summary>
/// Builds input reports byte by byte, the way the controllers lay them out.
/// </summary>
internal static class Reports
{
    public static readonly DiscoveredControllerDevice DualSenseUsb = new() { ControllerType = "DualSense", Transport = "Usb" };

    /// <summary>
    /// DualSense 0x01 over USB (64 bytes) or 0x31 over Bluetooth (78 bytes, every field one byte
    /// further in): sticks, triggers, three button bytes, two touch contacts (lifted by default)
    /// and the battery byte.
    /// </summary>
    public static byte[] DualSense(
        bool bluetooth = false,
        byte buttons = 0x08,
        byte buttons2 = 0,
        byte buttons3 = 0,
        byte lx = 128,
        byte ly = 128,
        byte l2 = 0,
        byte r2 = 0,
        byte[]? touch = null,
        byte battery = 0)
    {
        var shift = bluetooth ? 1 : 0;
        var report = new byte[bluetooth ? 78 : 64];
        report[0] = bluetooth ? (byte)0x31 : (byte)0x01;
        report[1 + shift] = lx;
        report[2 + shift] = ly;
        report[3 + shift] = 128;
        report[4 + shift] = 128;
        report[5 + shift] = l2;
        report[6 + shift] = r2;
        report[8 + shift] = buttons;
        report[9 + shift] = buttons2;
        report[10 + shift] = buttons3;
        (touch ?? [0x80, 0, 0, 0]).CopyTo(report, 33 + shift);
        report[37 + shift] = 0x80;
        report[53 + shift] = battery;
        return report;
    }

    public static NormalizedControllerState Parsed(byte[] report) =>
        new ControllerInputParser().Parse(DualSenseUsb, report);
}
