using Quaberex.ControllerService.Runtime.Discovery;

namespace Quaberex.ControllerService.Tests;

public class DiscoveryTests
{
    private const string UsbPath = @"\\?\hid#vid_054c&pid_0ce6&mi_03#7&1a2b3c4d&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}";
    private const string BluetoothPath = @"\\?\hid#{00001124-0000-1000-8000-00805f9b34fb}_vid&0002054c_pid&09cc#8&2e5f1a0b&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}";

    [Fact]
    public void DevicePathsGiveIdTypeTransportAndACaseInsensitiveHash()
    {
        var usb = ControllerDeviceDiscovery.FromDevicePath(UsbPath);
        var bluetooth = ControllerDeviceDiscovery.FromDevicePath(BluetoothPath);

        Assert.NotNull(usb);
        Assert.Equal(("054C", "0CE6", "DualSense", "Usb", true), (usb.VendorId, usb.ProductId, usb.ControllerType, usb.Transport, usb.IsSupported));
        Assert.Equal(16, usb.DevicePathHash.Length);
        Assert.Equal($"sony-054c-0ce6-{usb.DevicePathHash[..8]}", usb.Id);
        Assert.Null(usb.DevicePathForDebug);
        Assert.Equal(usb.Id, ControllerDeviceDiscovery.FromDevicePath(UsbPath.ToUpperInvariant())!.Id);

        Assert.NotNull(bluetooth);
        Assert.Equal(("054C", "09CC", "DualShock4", "Bluetooth"), (bluetooth.VendorId, bluetooth.ProductId, bluetooth.ControllerType, bluetooth.Transport));
        Assert.NotEqual(usb.DevicePathHash, bluetooth.DevicePathHash);
    }

    [Fact]
    public void NonSonyPathsAreMarkedAndPathsWithoutIdsAreDropped()
    {
        var other = ControllerDeviceDiscovery.FromDevicePath(@"\\?\hid#vid_045e&pid_028e#1&2&0&0000#{x}");

        Assert.NotNull(other);
        Assert.Equal(("Unsupported", false, false, "unknown"), (other.ControllerType, other.IsSony, other.IsSupported, other.Manufacturer));
        Assert.Equal("UnknownSony", ControllerDeviceDiscovery.FromDevicePath(@"\\?\hid#vid_054c&pid_1234#1")!.ControllerType);
        Assert.Null(ControllerDeviceDiscovery.FromDevicePath(@"\\?\root#system#0000#{x}"));
    }
}
