/*
 * Enumerates the HID device interfaces currently present on Windows through SetupAPI. It reads
 * each interface's device path and builds a DiscoveredControllerDevice by parsing vendor and
 * product IDs out of that path. EnumerateDevices is the single enumeration routine, and Discover,
 * FindDeviceById and FindDevicePathById each run a fresh enumeration and then project or filter
 * its results. Only Sony-vendor devices are kept, duplicates are collapsed by path hash, and
 * results are ordered by controller type and then transport. Off Windows, every lookup yields an
 * empty list or null.
 */
namespace Quaberex.ControllerService.Runtime.Discovery;

using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

public sealed partial class ControllerDeviceDiscovery
{
    /// <summary>
    /// ReleaseHandle compares against this so that a failed SetupDiGetClassDevs result is never
    /// passed to SetupDiDestroyDeviceInfoList.
    /// </summary>
    private static readonly nint InvalidHandleValue = new(-1);
    /// <summary>
    /// These two flags are OR-ed at the SetupDiGetClassDevs call, so the set holds only present
    /// devices and the GUID is treated as a device interface class.
    /// </summary>
    private const int DigcfPresent = 0x00000002;
    private const int DigcfDeviceInterface = 0x00000010;

    [DllImport("hid.dll")]
    private static extern void HidD_GetHidGuid(out Guid hidGuid);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern nint SetupDiGetClassDevs(
        ref Guid classGuid,
        nint enumerator,
        nint hwndParent,
        int flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInterfaces(
        SafeHandle deviceInfoSet,
        nint deviceInfoData,
        ref Guid interfaceClassGuid,
        uint memberIndex,
        ref SpDeviceInterfaceData deviceInterfaceData);

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetupDiGetDeviceInterfaceDetail(
        SafeHandle deviceInfoSet,
        ref SpDeviceInterfaceData deviceInterfaceData,
        nint deviceInterfaceDetailData,
        uint deviceInterfaceDetailDataSize,
        out uint requiredSize,
        nint deviceInfoData);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(nint deviceInfoSet);

    /// <summary>
    /// Verbose mode, read from the environment on each call, decides whether each returned device
    /// carries its raw path in DevicePathForDebug.
    /// </summary>
    public IReadOnlyList<DiscoveredControllerDevice> Discover()
    {
        return EnumerateDevices(IsVerboseDebugEnabled())
            .Select(item => item.Device)
            .ToArray();
    }

    /// <summary>
    /// The raw path comes from the DiscoveredDevicePath pairing, so it is returned whatever the
    /// debug flag is. Ids compare case-insensitively, and the first match in sorted order wins.
    /// </summary>
    public string? FindDevicePathById(string deviceId)
    {
        return EnumerateDevices(includePathForDebug: true)
            .FirstOrDefault(item => string.Equals(item.Device.Id, deviceId, StringComparison.OrdinalIgnoreCase))
            ?.DevicePath;
    }

    public DiscoveredControllerDevice? FindDeviceById(string deviceId)
    {
        return EnumerateDevices(IsVerboseDebugEnabled())
            .FirstOrDefault(item => string.Equals(item.Device.Id, deviceId, StringComparison.OrdinalIgnoreCase))
            ?.Device;
    }

    /// <summary>
    /// Walks interface indexes from 0 upward until SetupAPI reports the end, and keeps only Sony
    /// devices whose paths parse.
    /// </summary>
    private IReadOnlyList<DiscoveredDevicePath> EnumerateDevices(bool includePathForDebug)
    {
        if (!OperatingSystem.IsWindows())
        {
            return Array.Empty<DiscoveredDevicePath>();
        }

        HidD_GetHidGuid(out var hidGuid);
        using var deviceInfoSet = new SetupDiHandle(
            SetupDiGetClassDevs(
                ref hidGuid,
                nint.Zero,
                nint.Zero,
                DigcfPresent | DigcfDeviceInterface),
            ownsHandle: true);

        // SafeHandleZeroOrMinusOneIsInvalid treats both 0 and -1 as invalid, so the failure value
        // from SetupDiGetClassDevs lands here.
        if (deviceInfoSet.IsInvalid)
        {
            throw new System.ComponentModel.Win32Exception(
                Marshal.GetLastWin32Error(),
                "SetupDiGetClassDevs failed.");
        }

        var devices = new List<DiscoveredDevicePath>();
        uint index = 0;

        while (true)
        {
            // SetupAPI requires CbSize to be set before each call, so a fresh struct is built on
            // every pass.
            var interfaceData = new SpDeviceInterfaceData
            {
                CbSize = Marshal.SizeOf<SpDeviceInterfaceData>(),
            };

            var success = SetupDiEnumDeviceInterfaces(
                deviceInfoSet,
                nint.Zero,
                ref hidGuid,
                index,
                ref interfaceData);

            // Error 259 is treated as the normal end of the list. Any other error throws, and
            // devices gathered so far are dropped.
            if (!success)
            {
                var error = Marshal.GetLastWin32Error();
                if (error == 259)
                {
                    break;
                }

                throw new System.ComponentModel.Win32Exception(
                    error,
                    "SetupDiEnumDeviceInterfaces failed.");
            }

            // Interfaces with no readable path, or with no parsable VID/PID, are skipped, but the
            // index still advances.
            var devicePath = ReadDevicePath(deviceInfoSet, interfaceData);
            if (devicePath is not null)
            {
                var device = FromDevicePath(devicePath, includePathForDebug);
                if (device is { IsSony: true })
                {
                    devices.Add(new DiscoveredDevicePath(device, devicePath));
                }
            }

            index++;
        }

        // The hash is taken over the upper-cased path, so paths that differ only in case collapse
        // into one entry. The first one enumerated is kept.
        return devices
            .GroupBy(device => device.Device.DevicePathHash, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(device => device.Device.ControllerType, StringComparer.OrdinalIgnoreCase)
            .ThenBy(device => device.Device.Transport, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Returns null when no VID/PID can be parsed. For example, vendor 054C, product 0CE6 and a
    /// hash starting "a1b2c3d4" give the Id "sony-054c-0ce6-a1b2c3d4", using the first 8 of the 16
    /// hash characters.
    /// </summary>
    public static DiscoveredControllerDevice? FromDevicePath(string devicePath, bool includePathForDebug = false)
    {
        var vidPid = ExtractVidPid(devicePath);
        if (vidPid is null)
        {
            return null;
        }

        var (vendorId, productId) = vidPid.Value;
        var isSony = SonyControllerIds.IsSony(vendorId);
        var hash = HashDevicePath(devicePath);

        return new DiscoveredControllerDevice
        {
            Id = $"sony-{vendorId.ToLowerInvariant()}-{productId.ToLowerInvariant()}-{hash[..8]}",
            VendorId = vendorId,
            ProductId = productId,
            Manufacturer = isSony ? "Sony" : "unknown",
            ProductName = "unknown",
            ControllerType = SonyControllerIds.ControllerType(vendorId, productId),
            Transport = InferTransport(devicePath),
            DevicePathHash = hash,
            DevicePathForDebug = includePathForDebug ? devicePath : null,
            IsSony = isSony,
            IsSupported = SonyControllerIds.IsSupported(vendorId, productId),
            IsPresent = true,
        };
    }

    /// <summary>
    /// The Bluetooth "vid&amp;" form is tried first, and the "vid_…pid_" form is the fallback. Both
    /// results pass through NormalizeHex, so they come back upper-case and four digits long.
    /// </summary>
    public static (string VendorId, string ProductId)? ExtractVidPid(string devicePath)
    {
        var bluetoothMatch = BluetoothVidPidRegex().Match(devicePath);
        if (bluetoothMatch.Success)
        {
            return (
                SonyControllerIds.NormalizeHex(bluetoothMatch.Groups["vid"].Value),
                SonyControllerIds.NormalizeHex(bluetoothMatch.Groups["pid"].Value));
        }

        var directMatch = DirectVidPidRegex().Match(devicePath);
        if (directMatch.Success)
        {
            return (
                SonyControllerIds.NormalizeHex(directMatch.Groups["vid"].Value),
                SonyControllerIds.NormalizeHex(directMatch.Groups["pid"].Value));
        }

        return null;
    }

    /// <summary>
    /// The order matters: any Bluetooth marker wins even if the path also contains "usb". A bare
    /// "vid_" counts as USB.
    /// </summary>
    public static string InferTransport(string devicePath)
    {
        var path = devicePath.ToLowerInvariant();
        if (path.Contains("bthenum") || path.Contains("bluetooth") || path.Contains("_vid&"))
        {
            return "Bluetooth";
        }

        if (path.Contains("hid#vid_") || path.Contains("vid_") || path.Contains("usb"))
        {
            return "Usb";
        }

        return "Unknown";
    }

    /// <summary>
    /// Two-call pattern. The first call passes no buffer only to learn requiredSize, and its return
    /// value is ignored.
    /// </summary>
    private static string? ReadDevicePath(
        SetupDiHandle deviceInfoSet,
        SpDeviceInterfaceData interfaceData)
    {
        SetupDiGetDeviceInterfaceDetail(
            deviceInfoSet,
            ref interfaceData,
            nint.Zero,
            0,
            out var requiredSize,
            nint.Zero);

        if (requiredSize == 0)
        {
            return null;
        }

        var detailData = Marshal.AllocHGlobal((int)requiredSize);
        try
        {
            // The detail structure's leading size field must hold the value SetupAPI expects for
            // this pointer width, not the buffer length.
            Marshal.WriteInt32(detailData, nint.Size == 8 ? 8 : 6);
            if (!SetupDiGetDeviceInterfaceDetail(
                    deviceInfoSet,
                    ref interfaceData,
                    detailData,
                    requiredSize,
                    out _,
                    nint.Zero))
            {
                return null;
            }

            // The path string starts right after the 4-byte size field, and the returned string is
            // copied before the buffer is freed.
            return Marshal.PtrToStringUni(nint.Add(detailData, 4));
        }
        finally
        {
            Marshal.FreeHGlobal(detailData);
        }
    }

    /// <summary>
    /// The SHA-256 is taken over the UTF-8 bytes of the upper-cased path and hex-encoded, so the
    /// result is always 16 lowercase hex characters.
    /// </summary>
    private static string HashDevicePath(string devicePath)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(devicePath.ToUpperInvariant()));
        // The hash is cut to its first 16 hex characters.
        return Convert.ToHexString(bytes)[..16].ToLowerInvariant();
    }

    /// <summary>
    /// Only "1" or "true" (any case) enable verbose mode, and an unset variable disables it.
    /// </summary>
    private static bool IsVerboseDebugEnabled()
    {
        var value = Environment.GetEnvironmentVariable("QUABEREX_CONTROLLER_DISCOVERY_DEBUG");
        return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
    }

    private sealed record DiscoveredDevicePath(
        DiscoveredControllerDevice Device,
        string DevicePath);

    /// <summary>
    /// Releasing never calls SetupDiDestroyDeviceInfoList for 0 or -1 and reports success for them
    /// instead.
    /// </summary>
    private sealed class SetupDiHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public SetupDiHandle(nint preexistingHandle, bool ownsHandle)
            : base(ownsHandle)
        {
            SetHandle(preexistingHandle);
        }

        protected override bool ReleaseHandle()
        {
            return handle == nint.Zero || handle == InvalidHandleValue || SetupDiDestroyDeviceInfoList(handle);
        }
    }

    /// <summary>
    /// The field order and types must match the native interface-data layout, because
    /// Marshal.SizeOf of this struct is written into CbSize.
    /// </summary>
    private struct SpDeviceInterfaceData
    {
        public int CbSize;
        public Guid InterfaceClassGuid;
        public int Flags;
        public nint Reserved;
    }

    [GeneratedRegex("vid_(?<vid>[0-9a-f]{4}).*?pid_(?<pid>[0-9a-f]{4})", RegexOptions.IgnoreCase)]
    private static partial Regex DirectVidPidRegex();

    /// <summary>
    /// In "vid&amp;0002054c_pid&amp;09cc", the optional group takes "0002", vid is "054c" and pid
    /// is "09cc". In "vid&amp;054c_pid&amp;…", the optional group backtracks to empty.
    /// </summary>
    [GeneratedRegex("vid&(?:[0-9a-f]{4})?(?<vid>[0-9a-f]{4})_pid&(?<pid>[0-9a-f]{4})", RegexOptions.IgnoreCase)]
    private static partial Regex BluetoothVidPidRegex();
}
