using Quaberex.ControllerService.Runtime.Parsing;
using Quaberex.ControllerService.Runtime.Shortcuts;

namespace Quaberex.ControllerService.Tests;

public class GlobalShortcutEngineTests
{
    private static readonly NormalizedControllerState ComboHeld = Reports.Parsed(Reports.DualSense(buttons2: 0xC0));
    private static readonly NormalizedControllerState OnlyL3 = Reports.Parsed(Reports.DualSense(buttons2: 0x40));

    [Fact]
    public void L3AndR3ToggleOnceAPressAndFireAgainAfterRelease()
    {
        var engine = new GlobalShortcutEngine();

        var fired = engine.Update(ComboHeld);
        Assert.NotNull(fired);
        Assert.Equal(("controller_global_shortcut", "global_mouse_toggle", "l3+r3", "native-ds4-service"),
            (fired.Type, fired.Action, fired.Binding, fired.Source));
        Assert.Null(fired.MouseActive);
        Assert.Null(engine.Update(ComboHeld));
        Assert.Null(engine.Update(OnlyL3));
        Assert.Null(engine.Update(new NormalizedControllerState { Buttons = new NormalizedButtons { L3 = true, R3 = true } }));
        Assert.NotNull(engine.Update(ComboHeld));

        var snapshot = engine.Snapshot();
        Assert.Equal(2, snapshot.TriggerCount);
        Assert.True(snapshot.ComboHeld);
        engine.ClearDebug();
        snapshot = engine.Snapshot();
        Assert.Equal(0, snapshot.TriggerCount);
        Assert.Null(snapshot.LastAction);
        Assert.True(snapshot.ComboHeld);
    }

    [Fact]
    public void AfterResetAHeldComboMustBeReleasedBeforeItFires()
    {
        var engine = new GlobalShortcutEngine();
        engine.Reset("hid start");

        Assert.Null(engine.Update(ComboHeld));
        Assert.Null(engine.Update(ComboHeld));
        Assert.Equal("hid start", engine.Snapshot().LastResetReason);
        Assert.Null(engine.Update(OnlyL3));
        Assert.NotNull(engine.Update(ComboHeld));
    }
}
