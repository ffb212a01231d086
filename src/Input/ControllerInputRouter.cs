/*
 * Turns each parsed controller report into press and release action events, behind an arming step
 * that blocks all input after a reset until the controller has stayed neutral long enough. Update
 * is the main path: an unusable report resets the router, an unarmed router only tracks neutrality
 * and emits a reset event when it arms, and an armed router compares the wanted bindings with
 * previousPressed to emit releases, then presses. Reset and State take the same lock and share the
 * counters, so sequence numbers are ordered across reset, action and state events. Stick
 * directions use hysteresis and D-pad release can be debounced, with thresholds read from
 * environment variables when the type is initialized.
 */
using System.Linq;
using Quaberex.ControllerService.Runtime.Parsing;

namespace Quaberex.ControllerService.Runtime.Input;

public sealed class ControllerInputRouter
{
    public const string Source = "native-ds4-service";

    /// <summary>
    /// Distance from the 128 stick center that starts a direction; clamped to 16–96, default 48.
    /// </summary>
    private static readonly int StickPressDeadzone = ReadDeadzone();
    /// <summary>
    /// Lower threshold that keeps an already-held direction held, and the limit for neutral on
    /// every axis; press 48 gives 32, press 16 gives the floor of 8.
    /// </summary>
    private static readonly int StickReleaseDeadzone = Math.Max(8, StickPressDeadzone - 16);
    private static readonly int NeutralRequiredMs = ReadNeutralRequiredMs();
    /// <summary>
    /// Upper bound on the wait for a truly neutral controller, after which neutrality counts as
    /// reached anyway.
    /// </summary>
    private static readonly int NeutralTimeoutMs = ReadNeutralTimeoutMs();
    private static readonly int DpadReleaseDebounceMs = ReadDpadReleaseDebounceMs();
    /// <summary>
    /// Guards all mutable state below; all three public methods lock it, and the *Unsafe helpers
    /// expect it to be held already.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Bindings currently reported as pressed, keyed case-insensitively by binding name rather than
    /// action; held-action lists are derived from it.
    /// </summary>
    private readonly Dictionary<string, ActionBinding> previousPressed = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Incremented for every event of any kind; the other three counters each count only their own
    /// kind.
    /// </summary>
    private long sequence;
    private long actionSequence;
    private long resetSequence;
    private long stateSequence;
    private string lastResetReason = "none";
    /// <summary>
    /// Last resolved direction per axis (-1, 0 or 1), fed back into StickDirection for hysteresis
    /// and used to name the stick direction in state events.
    /// </summary>
    private int lastStickXDirection;
    private int lastStickYDirection;
    /// <summary>
    /// Starts unarmed and waiting for neutral, the same state a reset leaves, so reports right
    /// after startup cannot fire actions.
    /// </summary>
    private bool nativeInputArmed;
    private bool waitingForNeutral = true;
    private string armState = "waiting_for_neutral";
    private string armReason = "sidecar_restart";
    /// <summary>
    /// Start of the current neutral stretch while unarmed; cleared whenever a non-neutral report
    /// arrives before the timeout.
    /// </summary>
    private long? neutralSince;
    private long? dpadNeutralSince;
    /// <summary>
    /// Start of the current wait for neutral, used for the timeout; set by a reset, or lazily by
    /// the first unarmed Update.
    /// </summary>
    private long? waitingForNeutralSince;
    /// <summary>
    /// Counts unarmed reports that were not neutral; nothing here ever sets it back to zero.
    /// </summary>
    private long blockedWhileRearmingCount;
    private string lastBlockedWhileRearmingAction = "none";
    /// <summary>
    /// Last report that passed IsUsableSonyState, kept so State can describe the controller between
    /// reports.
    /// </summary>
    private NormalizedControllerState lastState = new();
    private IReadOnlyList<ActionBinding> lastDpadBindings = Array.Empty<ActionBinding>();

    /// <summary>
    /// Allow-list applied at the end of DesiredBindings.
    /// </summary>
    private static readonly string[] AllBindingNames =
    {
        "dpad_up",
        "dpad_down",
        "dpad_left",
        "dpad_right",
        "left_stick_up",
        "left_stick_down",
        "left_stick_left",
        "left_stick_right",
        "cross",
        "circle",
        "triangle",
        "options",
        "ps_home",
    };

    /// <summary>
    /// Action is the command sent on, Name the physical source; one action can come from several
    /// names, such as "up" from dpad_up or left_stick_up.
    /// </summary>
    private readonly record struct ActionBinding(string Action, string Name);

    /// <summary>
    /// Processes one report and returns either a reset event or a list of action events, never
    /// both; the report timestamp and age are only copied into action events.
    /// </summary>
    public ControllerInputRouterUpdate Update(NormalizedControllerState state, long reportTimestamp, long reportAgeMs)
    {
        lock (gate)
        {
            // A failed or non-Sony report disarms the router and lists every held action as
            // released, and each such report yields a further reset event.
            if (!IsUsableSonyState(state))
            {
                return new ControllerInputRouterUpdate
                {
                    ResetEvent = ResetUnsafe("parser invalid"),
                };
            }

            lastState = state;
            // Computed before the armed check because it also advances stick hysteresis and D-pad
            // debounce while unarmed.
            var desired = DesiredBindings(state);
            if (!nativeInputArmed)
            {
                var now = Now();
                waitingForNeutralSince ??= now;
                var neutralTimedOut = now - waitingForNeutralSince.Value >= NeutralTimeoutMs;
                // Needs both no mapped binding and the stricter IsNeutral test, which also covers
                // unmapped buttons, the right stick and the triggers.
                var isNeutral = desired.Count == 0 && IsNeutral(state);
                // With defaults, after a reset at t=0 with a stick held, the timeout passes at
                // 4000 ms, neutralSince becomes the time of the next report, and the router arms
                // 150 ms later with "neutral armed (timeout)".
                if (isNeutral || neutralTimedOut)
                {
                    neutralSince ??= now;
                    // Arming emits no presses; previousPressed is empty, so anything still held is
                    // reported as pressed by the next Update.
                    if (now - neutralSince.Value >= NeutralRequiredMs)
                    {
                        nativeInputArmed = true;
                        waitingForNeutral = false;
                        waitingForNeutralSince = null;
                        armState = "armed";
                        // Clears hysteresis so a stick must cross the full press deadzone again.
                        lastStickXDirection = 0;
                        lastStickYDirection = 0;
                        return new ControllerInputRouterUpdate
                        {
                            ResetEvent = CreateResetEvent(neutralTimedOut && !isNeutral
                                ? "neutral armed (timeout)"
                                : "neutral armed", Array.Empty<string>()),
                        };
                    }
                }
                else
                {
                    // Any movement restarts the neutral stretch, so NeutralRequiredMs must pass
                    // without interruption.
                    neutralSince = null;
                    blockedWhileRearmingCount++;
                    // On an empty list FirstOrDefault gives a default ActionBinding whose Action
                    // is null, hence the fallback label.
                    lastBlockedWhileRearmingAction = desired.FirstOrDefault().Action ?? "non-neutral";
                }
                // Unarmed reports emit nothing while neutral time builds up.
                return new ControllerInputRouterUpdate();
            }

            var desiredNames = desired.Select(binding => binding.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var events = new List<ControllerInputActionEvent>();

            // Releases come before presses, and the loop walks a copy because it removes entries;
            // moving the D-pad from up to right gives release dpad_up with no held actions, then
            // press dpad_right holding "right".
            foreach (var binding in previousPressed.Values.ToArray())
            {
                if (desiredNames.Contains(binding.Name))
                {
                    continue;
                }

                previousPressed.Remove(binding.Name);
                events.Add(CreateEvent(binding, false, reportTimestamp, reportAgeMs));
            }

            // Bindings already held emit nothing, so a held button gives one press and later one
            // release.
            foreach (var binding in desired)
            {
                if (previousPressed.ContainsKey(binding.Name))
                {
                    continue;
                }

                previousPressed[binding.Name] = binding;
                events.Add(CreateEvent(binding, true, reportTimestamp, reportAgeMs));
            }

            return new ControllerInputRouterUpdate
            {
                Events = events,
            };
        }
    }

    public ControllerInputResetEvent Reset(string reason)
    {
        lock (gate)
        {
            return ResetUnsafe(reason);
        }
    }

    /// <summary>
    /// Fills the snapshot from the caller's report timings plus the last usable report, not from
    /// any new input.
    /// </summary>
    public ControllerInputStateEvent State(
        long reportSequence,
        long reportAgeMs,
        long reportTimestamp,
        long readStartedAt,
        long readCompletedAt)
    {
        lock (gate)
        {
            var now = Now();
            // Healthy stays false after a "parser invalid" reset even once re-armed, since
            // lastResetReason changes only on the next reset.
            return new ControllerInputStateEvent
            {
                Sequence = ++sequence,
                StateSequence = ++stateSequence,
                ReportSequence = reportSequence,
                ReportAgeMs = Math.Max(0, reportAgeMs),
                ReportTimestamp = reportTimestamp,
                ReadStartedAt = readStartedAt,
                ReadCompletedAt = readCompletedAt,
                StateCreatedAt = now,
                Armed = nativeInputArmed,
                Healthy = nativeInputArmed && !waitingForNeutral && lastResetReason != "parser invalid",
                WaitingForNeutral = waitingForNeutral,
                ArmState = armState,
                ArmReason = armReason,
                HeldActions = HeldActionsUnsafe(),
                Buttons = NativeControllerStateButtons.From(lastState.Buttons),
                Sticks = NativeControllerStateSticks.From(
                    lastState.Sticks,
                    LeftStickDirectionName(lastState, lastStickXDirection, lastStickYDirection)),
                Triggers = NativeControllerStateTriggers.From(lastState.Triggers),
                Timestamp = now,
            };
        }
    }

    /// <summary>
    /// Caller must hold gate. Returns to the startup state, restarts the neutral timeout clock and
    /// leaves blockedWhileRearmingCount as it is.
    /// </summary>
    private ControllerInputResetEvent ResetUnsafe(string reason)
    {
        lastStickXDirection = 0;
        lastStickYDirection = 0;
        lastResetReason = reason;
        // Must run before the Clear, or ReleasedActions would always be empty.
        var released = HeldActionsUnsafe();
        previousPressed.Clear();
        lastDpadBindings = Array.Empty<ActionBinding>();
        dpadNeutralSince = null;
        nativeInputArmed = false;
        waitingForNeutral = true;
        armState = "waiting_for_neutral";
        armReason = reason;
        neutralSince = null;
        waitingForNeutralSince = Now();
        lastBlockedWhileRearmingAction = "none";
        return CreateResetEvent(reason, released);
    }

    /// <summary>
    /// Copies the arming fields as they are at call time, so callers change them first; the arming
    /// path in Update sets armed before calling.
    /// </summary>
    private ControllerInputResetEvent CreateResetEvent(string reason, string[] released)
    {
        return new ControllerInputResetEvent
        {
            Sequence = ++sequence,
            ResetSequence = ++resetSequence,
            Reason = reason,
            ReleasedActions = released,
            EmittedAt = Now(),
            NativeInputArmed = nativeInputArmed,
            NativeInputArmState = armState,
            NativeInputArmReason = armReason,
            NativeInputWaitingForNeutral = waitingForNeutral,
            NativeInputNeutralSince = neutralSince,
            NativeInputNeutralRequiredMs = NeutralRequiredMs,
            NativeInputBlockedWhileRearmingCount = blockedWhileRearmingCount,
            NativeInputLastBlockedWhileRearmingAction = lastBlockedWhileRearmingAction,
        };
    }

    /// <summary>
    /// The D-pad takes precedence: while it yields bindings the stick adds none, though its
    /// hysteresis is still updated. Both stick axes can add a binding at once, giving diagonals
    /// such as up and left; face buttons are added either way.
    /// </summary>
    private IReadOnlyList<ActionBinding> DesiredBindings(NormalizedControllerState state)
    {
        var bindings = new List<ActionBinding>();

        var dpadBindings = DebouncedDpadBindings(state.Buttons.Dpad);
        if (dpadBindings.Count > 0)
        {
            bindings.AddRange(dpadBindings);
            lastStickXDirection = StickDirection(state.Sticks.LX, lastStickXDirection);
            lastStickYDirection = StickDirection(state.Sticks.LY, lastStickYDirection);
        }
        else
        {
            lastStickXDirection = StickDirection(state.Sticks.LX, lastStickXDirection);
            lastStickYDirection = StickDirection(state.Sticks.LY, lastStickYDirection);
            if (lastStickYDirection < 0)
            {
                bindings.Add(new ActionBinding("up", "left_stick_up"));
            }
            if (lastStickYDirection > 0)
            {
                bindings.Add(new ActionBinding("down", "left_stick_down"));
            }
            if (lastStickXDirection < 0)
            {
                bindings.Add(new ActionBinding("left", "left_stick_left"));
            }
            if (lastStickXDirection > 0)
            {
                bindings.Add(new ActionBinding("right", "left_stick_right"));
            }
        }

        if (state.Buttons.Cross)
        {
            bindings.Add(new ActionBinding("confirm", "cross"));
        }
        if (state.Buttons.Circle)
        {
            bindings.Add(new ActionBinding("back", "circle"));
        }
        if (state.Buttons.Triangle)
        {
            bindings.Add(new ActionBinding("filter", "triangle"));
        }
        if (state.Buttons.Options)
        {
            bindings.Add(new ActionBinding("menu", "options"));
        }
        if (state.Buttons.Ps)
        {
            bindings.Add(new ActionBinding("quick_overlay", "ps_home"));
        }

        return bindings
            .Where(binding => AllBindingNames.Contains(binding.Name, StringComparer.OrdinalIgnoreCase))
            .ToArray();
    }

    /// <summary>
    /// Diagonals map to two bindings; any other string, "neutral" included, maps to none.
    /// </summary>
    private static IReadOnlyList<ActionBinding> DpadBindings(string dpad)
    {
        return dpad switch
        {
            "up" => new[] { new ActionBinding("up", "dpad_up") },
            "upRight" => new[] { new ActionBinding("up", "dpad_up"), new ActionBinding("right", "dpad_right") },
            "right" => new[] { new ActionBinding("right", "dpad_right") },
            "downRight" => new[] { new ActionBinding("down", "dpad_down"), new ActionBinding("right", "dpad_right") },
            "down" => new[] { new ActionBinding("down", "dpad_down") },
            "downLeft" => new[] { new ActionBinding("down", "dpad_down"), new ActionBinding("left", "dpad_left") },
            "left" => new[] { new ActionBinding("left", "dpad_left") },
            "upLeft" => new[] { new ActionBinding("up", "dpad_up"), new ActionBinding("left", "dpad_left") },
            _ => Array.Empty<ActionBinding>(),
        };
    }

    /// <summary>
    /// After the D-pad returns to neutral, keeps the last direction for up to DpadReleaseDebounceMs
    /// so a brief neutral between directions causes no release and re-press. With 40 ms, releasing
    /// up at t=0 keeps "up" until a report at or after t=40; a new direction replaces it at once.
    /// </summary>
    private IReadOnlyList<ActionBinding> DebouncedDpadBindings(string dpad)
    {
        var bindings = DpadBindings(dpad);
        if (bindings.Count > 0)
        {
            lastDpadBindings = bindings;
            dpadNeutralSince = null;
            return bindings;
        }

        if (DpadReleaseDebounceMs <= 0 || lastDpadBindings.Count == 0)
        {
            lastDpadBindings = Array.Empty<ActionBinding>();
            dpadNeutralSince = null;
            return Array.Empty<ActionBinding>();
        }

        var now = Now();
        dpadNeutralSince ??= now;
        if (now - dpadNeutralSince.Value < DpadReleaseDebounceMs)
        {
            return lastDpadBindings;
        }

        lastDpadBindings = Array.Empty<ActionBinding>();
        dpadNeutralSince = null;
        return Array.Empty<ActionBinding>();
    }

    /// <summary>
    /// Timestamp and EmittedAt share one clock reading; a negative report age is sent as 0.
    /// </summary>
    private ControllerInputActionEvent CreateEvent(
        ActionBinding binding,
        bool pressed,
        long reportTimestamp,
        long reportAgeMs)
    {
        var now = Now();
        return new ControllerInputActionEvent
        {
            Sequence = ++sequence,
            ActionSequence = ++actionSequence,
            Action = binding.Action,
            Binding = binding.Name,
            Pressed = pressed,
            Timestamp = now,
            ReportTimestamp = reportTimestamp,
            EmittedAt = now,
            ReportAgeMs = Math.Max(0, reportAgeMs),
            HeldActions = HeldActionsWithTransitionUnsafe(binding, pressed),
        };
    }

    /// <summary>
    /// Gives the held actions as they stand after this transition, deduplicated case-insensitively
    /// and sorted; Update has already changed previousPressed, and Distinct absorbs the duplicate a
    /// press adds.
    /// </summary>
    private string[] HeldActionsWithTransitionUnsafe(ActionBinding binding, bool pressed)
    {
        var actions = previousPressed.Values.Select(item => item.Action).ToList();
        if (pressed)
        {
            actions.Add(binding.Action);
        }
        else
        {
            actions.Remove(binding.Action);
        }
        return actions.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(action => action).ToArray();
    }

    /// <summary>
    /// Several bindings can share an action, so actions are deduplicated, and sorting keeps their
    /// order stable across events.
    /// </summary>
    private string[] HeldActionsUnsafe()
    {
        return previousPressed.Values.Select(binding => binding.Action)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(action => action)
            .ToArray();
    }

    /// <summary>
    /// Any report failing this makes Update reset, so an unrecognised controller type can never
    /// arm.
    /// </summary>
    private static bool IsUsableSonyState(NormalizedControllerState state)
    {
        return state.IsParsed &&
               state.ParserConfidence != "none" &&
               (state.ControllerType.Contains("DualSense", StringComparison.OrdinalIgnoreCase) ||
                state.ControllerType.Contains("DualShock", StringComparison.OrdinalIgnoreCase) ||
                state.ControllerType.Contains("DS4", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Wall-clock Unix milliseconds drive all the timing here, so a system clock change shifts the
    /// neutral, timeout and debounce windows.
    /// </summary>
    private static long Now()
    {
        return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// Applies the lower release threshold to all four axes, so a stick resting just under the
    /// press deadzone still blocks arming; with defaults, LX 160 gives delta 32, which is not below
    /// 32.
    /// </summary>
    private bool IsNeutral(NormalizedControllerState state)
    {
        return ButtonsAndTriggersNeutral(state) &&
               Math.Abs(CenteredDelta(state.Sticks.LX)) < StickReleaseDeadzone &&
               Math.Abs(CenteredDelta(state.Sticks.LY)) < StickReleaseDeadzone &&
               Math.Abs(CenteredDelta(state.Sticks.RX)) < StickReleaseDeadzone &&
               Math.Abs(CenteredDelta(state.Sticks.RY)) < StickReleaseDeadzone;
    }

    /// <summary>
    /// A held direction lasts until the delta falls back to the release threshold, while a new one
    /// needs the press threshold. With 48/32, from 0 a value of 176 gives 1; once held, 165 keeps 1
    /// and 160 drops to 0. An opposite direction past the press threshold takes over at once.
    /// </summary>
    private static int StickDirection(byte value, int previousDirection)
    {
        var delta = CenteredDelta(value);
        if (previousDirection < 0 && delta < -StickReleaseDeadzone)
        {
            return -1;
        }

        if (previousDirection > 0 && delta > StickReleaseDeadzone)
        {
            return 1;
        }

        if (delta <= -StickPressDeadzone)
        {
            return -1;
        }

        if (delta >= StickPressDeadzone)
        {
            return 1;
        }

        return 0;
    }

    /// <summary>
    /// Gives one name for the state event: the vertical direction wins when its deflection is at
    /// least the horizontal one, otherwise horizontal, then vertical; it uses hysteresis
    /// directions, so it can differ from the raw values.
    /// </summary>
    private static string LeftStickDirectionName(NormalizedControllerState state, int x, int y)
    {
        if (Math.Abs(CenteredDelta(state.Sticks.LY)) >= Math.Abs(CenteredDelta(state.Sticks.LX)))
        {
            if (y < 0)
            {
                return "up";
            }
            if (y > 0)
            {
                return "down";
            }
        }
        if (x < 0)
        {
            return "left";
        }
        if (x > 0)
        {
            return "right";
        }
        if (y < 0)
        {
            return "up";
        }
        if (y > 0)
        {
            return "down";
        }
        return "neutral";
    }

    /// <summary>
    /// Maps 0..255 to -128..127; a negative Y delta is treated as up.
    /// </summary>
    private static int CenteredDelta(byte value)
    {
        return value - 128;
    }

    /// <summary>
    /// Checks every button, including ones with no binding, and treats analog triggers below 32 as
    /// released.
    /// </summary>
    private static bool ButtonsAndTriggersNeutral(NormalizedControllerState state)
    {
        return state.Buttons.Dpad == "neutral" &&
               !state.Buttons.Cross &&
               !state.Buttons.Circle &&
               !state.Buttons.Square &&
               !state.Buttons.Triangle &&
               !state.Buttons.L1 &&
               !state.Buttons.R1 &&
               !state.Buttons.L2Button &&
               !state.Buttons.R2Button &&
               !state.Buttons.L3 &&
               !state.Buttons.R3 &&
               !state.Buttons.Create &&
               !state.Buttons.Options &&
               !state.Buttons.Ps &&
               !state.Buttons.TouchpadButton &&
               state.Triggers.L2 < 32 &&
               state.Triggers.R2 < 32;
    }

    /// <summary>
    /// Missing, blank or non-numeric values give the default; numbers are clamped, not rejected, so
    /// 200 becomes 96.
    /// </summary>
    private static int ReadDeadzone()
    {
        return int.TryParse(
            (Environment.GetEnvironmentVariable("QUABEREX_NATIVE_STICK_DEADZONE") ?? "").Trim(),
            out var value)
            ? Math.Clamp(value, 16, 96)
            : 48;
    }

    private static int ReadNeutralRequiredMs()
    {
        return int.TryParse(
            (Environment.GetEnvironmentVariable("QUABEREX_NATIVE_INPUT_NEUTRAL_REQUIRED_MS") ?? "").Trim(),
            out var value)
            ? Math.Clamp(value, 50, 500)
            : 150;
    }

    private static int ReadNeutralTimeoutMs()
    {
        return int.TryParse(
            (Environment.GetEnvironmentVariable("QUABEREX_NATIVE_INPUT_NEUTRAL_TIMEOUT_MS") ?? "").Trim(),
            out var value)
            ? Math.Clamp(value, 500, 30_000)
            : 4_000;
    }

    /// <summary>
    /// Clamped to 0–250 ms; the default 0 turns debouncing off.
    /// </summary>
    private static int ReadDpadReleaseDebounceMs()
    {
        return int.TryParse(
            (Environment.GetEnvironmentVariable("QUABEREX_NATIVE_DPAD_RELEASE_DEBOUNCE_MS") ?? "").Trim(),
            out var value)
            ? Math.Clamp(value, 0, 250)
            : 0;
    }
}
