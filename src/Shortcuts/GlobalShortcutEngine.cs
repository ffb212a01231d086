using Quaberex.ControllerService.Runtime.Parsing;

namespace Quaberex.ControllerService.Runtime.Shortcuts;

/// <summary>
/// Fires the global mouse toggle on the edge where L3 and R3 become held together. Every public
/// member takes the gate lock.
/// </summary>
public sealed class GlobalShortcutEngine
{
    private const string GlobalMouseToggleAction = "global_mouse_toggle";
    private const string GlobalMouseToggleBinding = "l3+r3";
    private readonly object gate = new();
    private bool comboHeld;
    /// <summary>
    /// Set by a reset so a combo still held across it must be released before it fires again.
    /// </summary>
    private bool waitingForRelease;
    private long triggerCount;
    private string? lastAction;
    private string? lastBinding;
    private long? lastTriggeredAt;
    private string lastResetReason = "none";

    public void Reset(string reason)
    {
        lock (gate)
        {
            comboHeld = false;
            waitingForRelease = true;
            lastResetReason = reason;
        }
    }

    /// <summary>
    /// Returns one event when the combo goes from not held to held, and null otherwise. Unparsed
    /// states fire nothing and leave the tracked state as it was.
    /// </summary>
    public GlobalShortcutEvent? Update(NormalizedControllerState state)
    {
        lock (gate)
        {
            if (!state.IsParsed)
            {
                return null;
            }

            var held = state.Buttons.L3 && state.Buttons.R3;
            var fires = held && !comboHeld && !waitingForRelease;
            comboHeld = held;
            if (!held)
            {
                waitingForRelease = false;
            }

            if (!fires)
            {
                return null;
            }

            triggerCount += 1;
            lastAction = GlobalMouseToggleAction;
            lastBinding = GlobalMouseToggleBinding;
            lastTriggeredAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            return new GlobalShortcutEvent
            {
                Action = GlobalMouseToggleAction,
                Binding = GlobalMouseToggleBinding,
                Timestamp = lastTriggeredAt.Value
            };
        }
    }

    public GlobalShortcutDebugSnapshot Snapshot()
    {
        lock (gate)
        {
            return new GlobalShortcutDebugSnapshot
            {
                ComboHeld = comboHeld,
                TriggerCount = triggerCount,
                LastAction = lastAction,
                LastBinding = lastBinding,
                LastTriggeredAt = lastTriggeredAt,
                LastResetReason = lastResetReason
            };
        }
    }

    /// <summary>
    /// Clears the count and the last trigger, but not the held state, so a held combo does not
    /// fire again.
    /// </summary>
    public void ClearDebug()
    {
        lock (gate)
        {
            triggerCount = 0;
            lastAction = null;
            lastBinding = null;
            lastTriggeredAt = null;
        }
    }
}
