using System.Text.Json.Serialization;
using Quaberex.ControllerService.Runtime.Parsing;

namespace Quaberex.ControllerService.Runtime.Input;

/// <summary>
/// Button part of the input state event, copied from the router's last parsed state.
/// </summary>
public sealed class NativeControllerStateButtons
{
    [JsonPropertyName("cross")] public bool Cross { get; init; }
    [JsonPropertyName("circle")] public bool Circle { get; init; }
    [JsonPropertyName("square")] public bool Square { get; init; }
    [JsonPropertyName("triangle")] public bool Triangle { get; init; }
    [JsonPropertyName("l1")] public bool L1 { get; init; }
    [JsonPropertyName("r1")] public bool R1 { get; init; }
    [JsonPropertyName("l2Button")] public bool L2Button { get; init; }
    [JsonPropertyName("r2Button")] public bool R2Button { get; init; }
    [JsonPropertyName("l3")] public bool L3 { get; init; }
    [JsonPropertyName("r3")] public bool R3 { get; init; }
    [JsonPropertyName("create")] public bool Create { get; init; }
    [JsonPropertyName("options")] public bool Options { get; init; }
    [JsonPropertyName("ps")] public bool Ps { get; init; }
    [JsonPropertyName("touchpadButton")] public bool TouchpadButton { get; init; }
    [JsonPropertyName("dpad")] public string Dpad { get; init; } = "neutral";

    public static NativeControllerStateButtons From(NormalizedButtons buttons) => new()
    {
        Cross = buttons.Cross,
        Circle = buttons.Circle,
        Square = buttons.Square,
        Triangle = buttons.Triangle,
        L1 = buttons.L1,
        R1 = buttons.R1,
        L2Button = buttons.L2Button,
        R2Button = buttons.R2Button,
        L3 = buttons.L3,
        R3 = buttons.R3,
        Create = buttons.Create,
        Options = buttons.Options,
        Ps = buttons.Ps,
        TouchpadButton = buttons.TouchpadButton,
        Dpad = buttons.Dpad
    };
}
