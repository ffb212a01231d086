using System.Text.Json;
using Quaberex.ControllerService.Runtime.Input;
using Quaberex.ControllerService.Runtime.Parsing;

namespace Quaberex.ControllerService.Tests;

public class InputRouterTests
{
    private static readonly NormalizedControllerState Neutral = Reports.Parsed(Reports.DualSense());

    private static ControllerInputRouterUpdate Update(ControllerInputRouter router, NormalizedControllerState state) =>
        router.Update(state, reportTimestamp: 1000, reportAgeMs: 2);

    private static ControllerInputRouter ArmedRouter()
    {
        var router = new ControllerInputRouter();
        Update(router, Neutral);
        // The neutral streak has to last 150 ms before the router arms.
        Thread.Sleep(170);
        Assert.Equal("neutral armed", Update(router, Neutral).ResetEvent?.Reason);
        return router;
    }

    [Fact]
    public void RouterEmitsNothingUntilNeutralArmsItThenPressAndRelease()
    {
        var router = new ControllerInputRouter();
        var crossHeld = Reports.Parsed(Reports.DualSense(buttons: 0x28));

        var blocked = Update(router, crossHeld);
        Assert.Null(blocked.ResetEvent);
        Assert.Empty(blocked.Events);
        Update(router, Neutral);
        Thread.Sleep(170);
        var armed = Update(router, Neutral).ResetEvent;
        Assert.NotNull(armed);
        Assert.Equal("neutral armed", armed.Reason);
        Assert.True(armed.NativeInputArmed);
        Assert.Equal(1, armed.NativeInputBlockedWhileRearmingCount);

        // D-pad up (hat 0) with cross.
        var pressed = Update(router, Reports.Parsed(Reports.DualSense(buttons: 0x20))).Events;
        Assert.Equal(new[] { ("up", "dpad_up", true), ("confirm", "cross", true) }, pressed.Select(e => (e.Action, e.Binding, e.Pressed)));
        Assert.Equal(new[] { "confirm", "up" }, pressed[1].HeldActions);
        Assert.Equal(1000, pressed[0].ReportTimestamp);

        var released = Update(router, Neutral).Events;
        Assert.All(released, e => Assert.False(e.Pressed));
        Assert.Equal(new[] { "up", "confirm" }, released.Select(e => e.Action));
        Assert.Empty(released[1].HeldActions);
    }

    [Fact]
    public void UnparsedStateResetsTheRouterAndReleasesHeldActions()
    {
        var router = ArmedRouter();
        Update(router, Reports.Parsed(Reports.DualSense(buttons: 0x48)));

        var reset = Update(router, Reports.Parsed(new byte[4])).ResetEvent;

        Assert.NotNull(reset);
        Assert.Equal("parser invalid", reset.Reason);
        Assert.Equal(new[] { "back" }, reset.ReleasedActions);
        Assert.False(reset.NativeInputArmed);
        var state = router.State(1, 0, 1000, 990, 995);
        Assert.False(state.Healthy);
        Assert.True(state.WaitingForNeutral);
        Assert.Empty(state.HeldActions);
    }

    [Fact]
    public void StateCarriesButtonsSticksWithDirectionAndTriggers()
    {
        var router = new ControllerInputRouter();
        Update(router, Reports.Parsed(Reports.DualSense(buttons: 0x18, lx: 70, l2: 193, r2: 9)));

        var state = router.State(7, -5, 1000, 990, 995);

        Assert.Equal(7, state.ReportSequence);
        Assert.Equal(0, state.ReportAgeMs);
        Assert.True(state.Buttons.Square);
        Assert.False(state.Buttons.Cross);
        Assert.Equal((70, 128), (state.Sticks.LX, state.Sticks.LY));
        Assert.Equal("left", state.Sticks.LeftStickDirection);
        Assert.Equal((193, 9), (state.Triggers.L2, state.Triggers.R2));
        // A stage that has not run yet is null in the JSON, not 0.
        Assert.Contains("\"sidecarWriteStartedAt\":null", JsonSerializer.Serialize(state));

        // Hysteresis: a held direction stays until the stick comes back inside 32 of center.
        Update(router, Reports.Parsed(Reports.DualSense(lx: 90)));
        Assert.Equal("left", router.State(8, 0, 0, 0, 0).Sticks.LeftStickDirection);
        Update(router, Reports.Parsed(Reports.DualSense(lx: 100)));
        Assert.Equal("neutral", router.State(9, 0, 0, 0, 0).Sticks.LeftStickDirection);
    }
}
