using Quaberex.ControllerService.Runtime.Mouse;

namespace Quaberex.ControllerService.Tests;

public class ControllerMouseEngineTests
{
    [Fact]
    public void SettingsAreNormalizedBeforeTheyAreKept()
    {
        var engine = new ControllerMouseEngine();

        var status = engine.SetSettings(new ControllerMouseSettings { Movement = "gyro", GyroEnabled = true, AnalogEnabled = true, TouchpadEnabled = true });
        Assert.Equal(("dualsense_touchpad", false, false, true), (status.Movement, status.GyroEnabled, status.AnalogEnabled, status.TouchpadEnabled));

        status = engine.SetSettings(new ControllerMouseSettings { Movement = "analog", AnalogEnabled = true, TouchpadEnabled = true });
        Assert.Equal(("analog", true, false), (status.Movement, status.AnalogEnabled, status.TouchpadEnabled));
    }

    [Fact]
    public void StartIsRefusedWithoutHidOrReportAndUpdatesStopTheEngine()
    {
        var engine = new ControllerMouseEngine();

        Assert.Equal("HID read loop is not active.", Assert.Throws<InvalidOperationException>(() => engine.Start(hidReady: false, reportReady: true)).Message);
        Assert.Equal("No parsed HID report is available.", Assert.Throws<InvalidOperationException>(() => engine.Start(hidReady: true, reportReady: false)).Message);
        Assert.False(engine.Status().Enabled);

        Assert.True(engine.Start(hidReady: true, reportReady: true).Enabled);
        engine.Update(Reports.Parsed(new byte[4]), hidAlive: true);
        Assert.Equal((false, "parser unavailable"), (engine.Status().Enabled, engine.Status().LastStopReason));

        engine.Start(hidReady: true, reportReady: true);
        engine.Update(Reports.Parsed(Reports.DualSense()), hidAlive: false);
        Assert.Equal("hid disconnected", engine.Status().LastStopReason);

        // D-pad right: off Windows SendInput refuses, which stops the engine with its error.
        engine.SetSettings(new ControllerMouseSettings { Movement = "dpad" });
        engine.Start(hidReady: true, reportReady: true);
        engine.Update(Reports.Parsed(Reports.DualSense(buttons: 0x02)), hidAlive: true);
        var status = engine.Status();
        Assert.Equal((false, "sendinput error"), (status.Enabled, status.LastStopReason));
        Assert.Equal("SendInput mouse is only available on Windows.", status.LastError);
    }
}
