/*
 * Turns normalized controller reports into Windows mouse input. Update runs once per report and,
 * while enabled, sends relative cursor moves from the d-pad, the left stick or the touchpad, plus
 * left or right button presses from the touchpad button. Start must succeed before Update does
 * anything; Stop, SetSettings or a failed move ends or resets the current motion. Every public
 * method takes the same lock. The private methods ending in Unsafe assume that lock is already
 * held, so they must only be called from inside it.
 */
using Quaberex.ControllerService.Runtime.Parsing;

namespace Quaberex.ControllerService.Runtime.Mouse;

public sealed class ControllerMouseEngine
{
    /// <summary>
    /// This is the assumed touchpad width in report units. Only its half (960) is used, to split
    /// touchpad clicks into left and right.
    /// </summary>
    private const int TouchpadWidth = 1920;
    /// <summary>
    /// Minimum gap in milliseconds between moves in d-pad and analog mode; touchpad mode uses 8
    /// instead. Both checks compare against the same lastSendInputAt.
    /// </summary>
    private const int MinSendIntervalMs = 16;
    private const int TouchpadMinSendIntervalMs = 8;
    /// <summary>
    /// Holding a direction for less than this gives the base speed. After it, speed grows by 1 for
    /// every further 250 ms.
    /// </summary>
    private const int AccelerationAfterMs = 400;
    /// <summary>
    /// Stick axes are centered at 128, and the deadzone is a radius around that center.
    /// </summary>
    private const byte StickCenter = 128;
    private const byte StickDeadzone = 24;
    /// <summary>
    /// Guards every field below; each public method takes it.
    /// </summary>
    private readonly object gate = new();
    private readonly Win32SendInputMouse sendInputMouse = new();
    private ControllerMouseSettings settings = new();
    private bool enabled;
    private int lastDx;
    private int lastDy;
    private string dpadHeld = "neutral";
    /// <summary>
    /// Start time of the current d-pad direction or stick deflection, used for acceleration; it is
    /// null when idle.
    /// </summary>
    private long? dpadHeldSince;
    private long sendInputCount;
    private long touchpadSendInputCount;
    /// <summary>
    /// Time of the last successful move in any mode. Stopping does not reset it, so throttling
    /// carries across stops and mode changes.
    /// </summary>
    private long? lastSendInputAt;
    private string? lastError;
    private string? lastStopReason;
    private bool touchpadGestureActive;
    private int? previousTouchpadX;
    private int? previousTouchpadY;
    /// <summary>
    /// Fractional pixels left over after truncation. They are carried into the next touchpad move
    /// so that slow swipes still add up.
    /// </summary>
    private double touchpadRemainderX;
    private double touchpadRemainderY;
    private int? touchpadLastX;
    private int? touchpadLastY;
    private int touchpadLastDeltaX;
    private int touchpadLastDeltaY;
    private bool touchpadTouched;
    private string touchpadConfidence = "none";
    private bool touchpadSupported;
    /// <summary>
    /// The side whose button is currently held down, or null. touchpadLastClickSide keeps the last
    /// side after release.
    /// </summary>
    private string? touchpadClickSide;
    private long touchpadClickCount;
    private string? touchpadLastClickSide;

    /// <summary>
    /// Incoming settings are normalized before the merge, so a blank or unknown movement becomes
    /// dualsense_touchpad and non-positive numbers become defaults. Motion is stopped and any held
    /// click is released, so no button stays down under the new mode; enabled is left as it was.
    /// </summary>
    public ControllerMouseStatus SetSettings(ControllerMouseSettings next)
    {
        lock (gate)
        {
            settings = settings.Merge(NormalizeSettings(next));
            StopMovementUnsafe();
            ReleaseTouchpadClickUnsafe();
            return SnapshotUnsafe();
        }
    }

    /// <summary>
    /// Throws without changing any state if HID or a parsed report is not ready. Otherwise it
    /// clears motion, the touchpad gesture, the last error and the stop reason.
    /// </summary>
    public ControllerMouseStatus Start(bool hidReady, bool reportReady)
    {
        lock (gate)
        {
            if (!hidReady) throw new InvalidOperationException("HID read loop is not active.");
            if (!reportReady) throw new InvalidOperationException("No parsed HID report is available.");
            enabled = true;
            lastDx = 0;
            lastDy = 0;
            dpadHeld = "neutral";
            dpadHeldSince = null;
            ResetTouchpadGestureUnsafe();
            ReleaseTouchpadClickUnsafe();
            lastError = null;
            lastStopReason = null;
            return SnapshotUnsafe();
        }
    }

    public ControllerMouseStatus Stop(string reason)
    {
        lock (gate)
        {
            enabled = false;
            lastDx = 0;
            lastDy = 0;
            dpadHeld = "neutral";
            dpadHeldSince = null;
            ResetTouchpadGestureUnsafe();
            ReleaseTouchpadClickUnsafe();
            lastStopReason = reason;
            return SnapshotUnsafe();
        }
    }

    public ControllerMouseStatus Status()
    {
        lock (gate) return SnapshotUnsafe();
    }

    /// <summary>
    /// A dead HID link or an unparsed state disables the engine with a reason, and Start must then
    /// be called again. The touchpad click is handled first in every movement mode; after that,
    /// only one movement branch runs.
    /// </summary>
    public void Update(NormalizedControllerState state, bool hidAlive)
    {
        lock (gate)
        {
            if (!enabled) return;
            if (!hidAlive || !state.IsParsed)
            {
                StopUnsafe(hidAlive ? "parser unavailable" : "hid disconnected");
                return;
            }

            // Turning the click setting off while a click is held sends the matching button-up.
            if (settings.TouchpadClickEnabled) UpdateTouchpadClickUnsafe(state);
            else if (touchpadClickSide is not null) ReleaseTouchpadClickUnsafe();

            if (settings.Movement == "dualsense_touchpad")
            {
                UpdateTouchpadUnsafe(state);
                return;
            }

            if (settings.Movement == "analog")
            {
                if (!settings.AnalogEnabled)
                {
                    StopMovementUnsafe();
                    return;
                }
                UpdateAnalogUnsafe(state);
                return;
            }

            if (settings.Movement != "dpad")
            {
                StopMovementUnsafe();
                return;
            }

            // Diagonals move speed pixels on both axes, so each step travels about 1.4 times as
            // far.
            var (sx, sy) = DpadDirection(state.Buttons.Dpad);
            if (sx == 0 && sy == 0)
            {
                StopMovementUnsafe();
                return;
            }

            var now = Now();
            // A change of direction restarts the hold timer, so acceleration starts over from the
            // base speed.
            if (!string.Equals(dpadHeld, state.Buttons.Dpad, StringComparison.Ordinal))
            {
                dpadHeld = state.Buttons.Dpad;
                dpadHeldSince = now;
            }

            // Throttled reports are dropped, not queued, and the hold timer keeps running.
            if (lastSendInputAt is not null && now - lastSendInputAt.Value < MinSendIntervalMs) return;

            var speed = CurrentSpeedUnsafe(now);
            var dx = sx * speed;
            var dy = sy * speed;
            try
            {
                sendInputMouse.MoveRelative(dx, dy);
                lastDx = dx;
                lastDy = dy;
                sendInputCount += 1;
                lastSendInputAt = now;
                lastError = null;
            }
            catch (Exception ex)
            {
                // A failed move disables the engine instead of retrying on every report.
                lastError = ex.Message;
                StopUnsafe("sendinput error");
            }
        }
    }

    /// <summary>
    /// Base speed is Speed clamped to 1..MaxSpeed. Example with Speed 10 and MaxSpeed 26: a 1400 ms
    /// hold gives (1400-400)/250 = 4, so speed 14. A 5000 ms hold gives 18, capped at 26-10 = 16,
    /// so speed 26. The integer division makes the speed rise in steps.
    /// </summary>
    private int CurrentSpeedUnsafe(long now)
    {
        var min = Math.Clamp(settings.Speed, 1, settings.MaxSpeed);
        if (!settings.Acceleration || dpadHeldSince is null) return min;
        var elapsed = Math.Max(0, now - dpadHeldSince.Value);
        if (elapsed < AccelerationAfterMs) return min;
        var ramp = (int)Math.Min(settings.MaxSpeed - min, (elapsed - AccelerationAfterMs) / 250);
        return Math.Clamp(min + ramp, min, settings.MaxSpeed);
    }

    /// <summary>
    /// Clears motion and hold state but keeps enabled, the counters, lastSendInputAt and any held
    /// click.
    /// </summary>
    private void StopMovementUnsafe()
    {
        lastDx = 0;
        lastDy = 0;
        dpadHeld = "neutral";
        dpadHeldSince = null;
        touchpadLastDeltaX = 0;
        touchpadLastDeltaY = 0;
    }

    /// <summary>
    /// Deflection inside a radius of 24 stops motion. Outside it, each axis is scaled to -1..1 and
    /// multiplied by the current speed; the low side can reach -128, which the clamp limits to -1.
    /// Example: LX 158 and LY 128 at speed 10 give x 30, and 30/127*10 = 2.36 moves 2 pixels right.
    /// </summary>
    private void UpdateAnalogUnsafe(NormalizedControllerState state)
    {
        var x = state.Sticks.LX - StickCenter;
        var y = state.Sticks.LY - StickCenter;
        if (Math.Sqrt(x * x + y * y) < StickDeadzone)
        {
            StopMovementUnsafe();
            return;
        }

        var now = Now();
        // Reuses dpadHeldSince as the start of the deflection, so acceleration also applies to the
        // stick. It is cleared when the stick returns to the deadzone.
        dpadHeldSince ??= now;
        if (lastSendInputAt is not null && now - lastSendInputAt.Value < MinSendIntervalMs) return;

        var ux = Math.Clamp(x / 127.0, -1, 1);
        var uy = Math.Clamp(y / 127.0, -1, 1);
        var speed = CurrentSpeedUnsafe(now);
        var dx = (int)Math.Round(ux * speed);
        var dy = (int)Math.Round(uy * speed);
        // At low speed, a small deflection can round to zero on both axes. In that case nothing is
        // sent and lastDx and lastDy keep their previous values.
        if (dx == 0 && dy == 0) return;

        try
        {
            sendInputMouse.MoveRelative(dx, dy);
            lastDx = dx;
            lastDy = dy;
            sendInputCount += 1;
            lastSendInputAt = now;
            lastError = null;
        }
        catch (Exception ex)
        {
            lastError = ex.Message;
            StopUnsafe("sendinput error");
        }
    }

    /// <summary>
    /// Presses once per button hold. The side comes from the current touch X, falls back to the
    /// last seen X, and defaults to left when neither exists: X 959 gives left and 960 gives right.
    /// If the press fails, touchpadClickSide stays null, so the next report tries the press again.
    /// </summary>
    private void UpdateTouchpadClickUnsafe(NormalizedControllerState state)
    {
        if (!state.Buttons.TouchpadButton)
        {
            if (touchpadClickSide is not null) ReleaseTouchpadClickUnsafe();
            return;
        }
        if (touchpadClickSide is not null) return;
        var x = state.Touchpad.PrimaryX ?? touchpadLastX;
        var side = x is null || x.Value < TouchpadWidth / 2 ? "left" : "right";
        try
        {
            if (side == "left") sendInputMouse.LeftDown();
            else sendInputMouse.RightDown();
            touchpadClickSide = side;
            touchpadLastClickSide = side;
            touchpadClickCount += 1;
            lastError = null;
        }
        catch (Exception ex)
        {
            lastError = ex.Message;
        }
    }

    private void ReleaseTouchpadClickUnsafe()
    {
        if (touchpadClickSide is null) return;
        try
        {
            if (touchpadClickSide == "left") sendInputMouse.LeftUp();
            else sendInputMouse.RightUp();
            lastError = null;
        }
        catch (Exception ex)
        {
            lastError = ex.Message;
        }
        finally
        {
            // Cleared even when the button-up fails, so a failed release is not retried.
            touchpadClickSide = null;
        }
    }

    /// <summary>
    /// Diagnostics are copied from the report first, but the resets on the early-return paths clear
    /// the touched flag and the last X and Y again. The first active sample of a gesture only
    /// anchors the position; later samples move by their difference from the anchor.
    /// </summary>
    private void UpdateTouchpadUnsafe(NormalizedControllerState state)
    {
        dpadHeld = "neutral";
        dpadHeldSince = null;
        touchpadSupported = state.Touchpad.Supported;
        touchpadConfidence = state.Touchpad.Confidence;
        touchpadTouched = state.Touchpad.PrimaryActive;
        touchpadLastX = state.Touchpad.PrimaryX;
        touchpadLastY = state.Touchpad.PrimaryY;
        if (!settings.TouchpadEnabled) { ResetTouchpadGestureUnsafe(); return; }
        // An unsupported touchpad, or any confidence other than medium or high, ends the gesture
        // and records an error instead of moving.
        if (!state.Touchpad.Supported || state.Touchpad.Confidence == "none") { ResetTouchpadGestureUnsafe(); lastError = "Touchpad offset not calibrated"; return; }
        // A confidence such as low is reported as unsupported in the status.
        if (!TouchpadCanMove(state.Touchpad.Confidence)) { ResetTouchpadGestureUnsafe(); touchpadSupported = false; touchpadConfidence = state.Touchpad.Confidence; lastError = "Touchpad offset not calibrated"; return; }
        if (!state.Touchpad.PrimaryActive || state.Touchpad.PrimaryX is null || state.Touchpad.PrimaryY is null) { ResetTouchpadGestureUnsafe(); return; }

        var x = state.Touchpad.PrimaryX.Value;
        var y = state.Touchpad.PrimaryY.Value;
        if (!touchpadGestureActive || previousTouchpadX is null || previousTouchpadY is null)
        {
            touchpadGestureActive = true;
            previousTouchpadX = x;
            previousTouchpadY = y;
            // Zeroed so that the status does not show the previous gesture's move.
            lastDx = 0;
            lastDy = 0;
            touchpadLastDeltaX = 0;
            touchpadLastDeltaY = 0;
            return;
        }

        var now = Now();
        if (lastSendInputAt is not null && now - lastSendInputAt.Value < TouchpadMinSendIntervalMs) return;
        var rawX = x - previousTouchpadX.Value;
        var rawY = y - previousTouchpadY.Value;
        var deadzone = Math.Clamp(settings.TouchpadDeadzone, 0, 40);
        // The anchor only advances past this check, so small movements add up. With deadzone 2,
        // three 1-unit steps give raw 3 on the third sample, which moves. Throttled samples
        // likewise keep the anchor.
        if (Math.Sqrt(rawX * rawX + rawY * rawY) <= deadzone) { touchpadLastDeltaX = 0; touchpadLastDeltaY = 0; lastDx = 0; lastDy = 0; return; }
        previousTouchpadX = x;
        previousTouchpadY = y;
        var maxDelta = Math.Clamp(settings.TouchpadMaxDelta, 1, 120);
        // Each axis is clamped to ±maxDelta before scaling, so a jump of 100 with maxDelta 40
        // counts as 40. Truncation leaves the fraction, sign included, in the remainder. At
        // sensitivity 1.5, raw 3 gives 4.5, which moves 4 and keeps 0.5; the next raw 3 then gives
        // 5.0.
        var scaledX = Math.Clamp(rawX, -maxDelta, maxDelta) * settings.TouchpadSensitivity + touchpadRemainderX;
        var scaledY = Math.Clamp(rawY, -maxDelta, maxDelta) * settings.TouchpadSensitivity + touchpadRemainderY;
        var moveX = (int)Math.Truncate(scaledX);
        var moveY = (int)Math.Truncate(scaledY);
        touchpadRemainderX = scaledX - moveX;
        touchpadRemainderY = scaledY - moveY;
        touchpadLastDeltaX = moveX;
        touchpadLastDeltaY = moveY;
        if (moveX == 0 && moveY == 0) { lastDx = 0; lastDy = 0; return; }

        try
        {
            sendInputMouse.MoveRelative(moveX, moveY);
            lastDx = moveX;
            lastDy = moveY;
            sendInputCount += 1;
            touchpadSendInputCount += 1;
            lastSendInputAt = now;
            lastError = null;
        }
        catch (Exception ex)
        {
            lastError = ex.Message;
            StopUnsafe("sendinput error");
        }
    }

    private static bool TouchpadCanMove(string confidence) =>
        confidence is "medium" or "high";

    /// <summary>
    /// Ends the gesture so that the next touch re-anchors instead of jumping, and drops any
    /// leftover fraction.
    /// </summary>
    private void ResetTouchpadGestureUnsafe()
    {
        touchpadGestureActive = false;
        previousTouchpadX = null;
        previousTouchpadY = null;
        touchpadRemainderX = 0;
        touchpadRemainderY = 0;
        touchpadTouched = false;
        touchpadLastX = null;
        touchpadLastY = null;
        touchpadLastDeltaX = 0;
        touchpadLastDeltaY = 0;
    }

    /// <summary>
    /// Internal stop used on failures. Unlike Stop, it leaves the gesture state for Start to reset,
    /// but it still releases a held click.
    /// </summary>
    private void StopUnsafe(string reason)
    {
        enabled = false;
        StopMovementUnsafe();
        ReleaseTouchpadClickUnsafe();
        lastStopReason = reason;
    }

    private ControllerMouseStatus SnapshotUnsafe()
    {
        return new ControllerMouseStatus
        {
            Enabled = enabled,
            Movement = settings.Movement,
            ClicksEnabled = settings.ClicksEnabled,
            AnalogEnabled = settings.AnalogEnabled,
            TouchpadEnabled = settings.TouchpadEnabled,
            TouchpadClickEnabled = settings.TouchpadClickEnabled,
            GyroEnabled = settings.GyroEnabled,
            TouchpadSupported = touchpadSupported,
            TouchpadConfidence = touchpadConfidence,
            TouchpadTouched = touchpadTouched,
            TouchpadLastX = touchpadLastX,
            TouchpadLastY = touchpadLastY,
            TouchpadLastDeltaX = touchpadLastDeltaX,
            TouchpadLastDeltaY = touchpadLastDeltaY,
            TouchpadSendInputCount = touchpadSendInputCount,
            TouchpadClickCount = touchpadClickCount,
            TouchpadLastClickSide = touchpadLastClickSide,
            LastDx = lastDx,
            LastDy = lastDy,
            DpadHeld = dpadHeld,
            SendInputCount = sendInputCount,
            LastSendInputAt = lastSendInputAt,
            LastError = lastError,
            LastStopReason = lastStopReason
        };
    }

    /// <summary>
    /// Unknown movement falls back to dualsense_touchpad. The analog and touchpad toggles are kept
    /// only in their own mode, and gyro is always off. Numeric fields use defaults when
    /// non-positive (negative for deadzone) and are clamped otherwise; for example, Speed 0 becomes
    /// 10 and Speed 200 becomes 80.
    /// </summary>
    private static ControllerMouseSettings NormalizeSettings(ControllerMouseSettings value)
    {
        var movement = value.Movement is "dpad" or "dualsense_touchpad" or "analog" ? value.Movement : "dualsense_touchpad";
        return new()
        {
            Movement = movement,
            ClicksEnabled = value.ClicksEnabled,
            AnalogEnabled = movement == "analog" && value.AnalogEnabled,
            TouchpadEnabled = movement == "dualsense_touchpad" && value.TouchpadEnabled,
            TouchpadClickEnabled = value.TouchpadClickEnabled,
            TouchpadSensitivity = value.TouchpadSensitivity <= 0 ? 1.0 : Math.Clamp(value.TouchpadSensitivity, 0.1, 4),
            TouchpadMaxDelta = value.TouchpadMaxDelta <= 0 ? 40 : Math.Clamp(value.TouchpadMaxDelta, 1, 120),
            TouchpadDeadzone = value.TouchpadDeadzone < 0 ? 2 : Math.Clamp(value.TouchpadDeadzone, 0, 40),
            GyroEnabled = false,
            Speed = value.Speed <= 0 ? 10 : Math.Clamp(value.Speed, 1, 80),
            MaxSpeed = value.MaxSpeed <= 0 ? 26 : Math.Clamp(value.MaxSpeed, 1, 120),
            Acceleration = value.Acceleration
        };
    }

    /// <summary>
    /// Screen Y grows downward, so up is -1. Any other string, including neutral, maps to (0,0) and
    /// stops motion.
    /// </summary>
    private static (int X, int Y) DpadDirection(string dpad) => dpad switch
    {
        "up" => (0, -1),
        "upRight" => (1, -1),
        "right" => (1, 0),
        "downRight" => (1, 1),
        "down" => (0, 1),
        "downLeft" => (-1, 1),
        "left" => (-1, 0),
        "upLeft" => (-1, -1),
        _ => (0, 0)
    };

    /// <summary>
    /// Wall-clock Unix milliseconds, used for throttling and hold timers.
    /// </summary>
    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}
