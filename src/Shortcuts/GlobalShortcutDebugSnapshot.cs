using System.Text.Json.Serialization;

namespace Quaberex.ControllerService.Runtime.Shortcuts;

/// <summary>
/// Debug view of the shortcut engine. The last-trigger fields stay null until a shortcut fires.
/// </summary>
public sealed class GlobalShortcutDebugSnapshot
{
    [JsonPropertyName("comboHeld")] public bool ComboHeld { get; init; }
    [JsonPropertyName("triggerCount")] public long TriggerCount { get; init; }
    [JsonPropertyName("lastAction")] public string? LastAction { get; init; }
    [JsonPropertyName("lastBinding")] public string? LastBinding { get; init; }
    [JsonPropertyName("lastTriggeredAt")] public long? LastTriggeredAt { get; init; }
    [JsonPropertyName("lastResetReason")] public string LastResetReason { get; init; } = "none";
}
