using System.Text.Json.Serialization;
using Quaberex.ControllerService.Runtime.Input;

namespace Quaberex.ControllerService.Runtime.Shortcuts;

/// <summary>
/// JSON event for a global shortcut that fired. MouseActive stays null until the read loop
/// rebuilds the event with the result of the mouse toggle.
/// </summary>
public sealed class GlobalShortcutEvent
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = "controller_global_shortcut";

    [JsonPropertyName("action")]
    public string Action { get; init; } = "";

    [JsonPropertyName("source")]
    public string Source { get; init; } = ControllerInputRouter.Source;

    [JsonPropertyName("binding")]
    public string Binding { get; init; } = "";

    [JsonPropertyName("timestamp")]
    public long Timestamp { get; init; }

    [JsonPropertyName("mouseActive")]
    public bool? MouseActive { get; init; }
}
