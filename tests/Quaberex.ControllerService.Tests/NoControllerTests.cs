using Quaberex.ControllerService.Runtime.Discovery;
using Quaberex.ControllerService.Runtime.Hid;

namespace Quaberex.ControllerService.Tests;

/// <summary>
/// Off Windows, discovery finds nothing, so every device call ends in its own error or view.
/// </summary>
public class NoControllerTests
{
    [Fact]
    public async Task ReadDiagnosticsRefuseDevicesTheyCannotFindAndHaveNoViews()
    {
        using var diagnostics = new SonyHidReadDiagnostics(new ControllerDeviceDiscovery(), serviceStartedAt: 42);

        Assert.Equal("deviceId vazio.", Assert.Throws<InvalidOperationException>(() => diagnostics.StartRead(" ")).Message);
        Assert.Equal("Dispositivo nao encontrado: sony-054c-0ce6-00000000.",
            Assert.Throws<InvalidOperationException>(() => diagnostics.StartRead("sony-054c-0ce6-00000000")).Message);
        var status = diagnostics.Status();
        Assert.Equal((false, (string?)null, 42L), (status.ReadLoopRunning, status.ActiveDeviceId, status.ServiceStartedAt));
        Assert.Null(diagnostics.ParsedState());
        Assert.Null(diagnostics.ReportDebug());
        Assert.Null(diagnostics.TouchpadDebug());
        Assert.Null(diagnostics.BatteryDebug());
        Assert.Null(diagnostics.ReportBaseline());
        Assert.Null(diagnostics.ReportDiffDebug(true));
        Assert.Null(diagnostics.CalibrationSample("touch_center"));
        Assert.Equal("HID read loop is not active.", Assert.Throws<InvalidOperationException>(() => diagnostics.MouseStart()).Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() => diagnostics.SendDualSenseBluetoothUnlockOutputReportAsync(CancellationToken.None));
        Assert.Equal("manual stop", diagnostics.StopRead().LastStopReason);
    }

    [Fact]
    public async Task InterfaceDiscoveryFindsNoInterface()
    {
        var interfaces = new HidInterfaceDiscovery();

        Assert.Empty(interfaces.Interfaces());
        Assert.Null(interfaces.FindInterface("sony-054c-0ce6-00000000"));
        Assert.Empty(interfaces.Caps("sony-054c-0ce6-00000000"));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => interfaces.TraceAsync("sony-054c-0ce6-00000000", 250, CancellationToken.None));
        Assert.Equal("Interface HID nao encontrada: sony-054c-0ce6-00000000.", error.Message);
    }
}
