using System.Text.Json.Serialization;
using Quaberex.ControllerService.Runtime.Parsing;

namespace Quaberex.ControllerService.Runtime.Input;

public sealed class NativeControllerStateTriggers
{
    [JsonPropertyName("l2")] public byte L2 { get; init; }
    [JsonPropertyName("r2")] public byte R2 { get; init; }

    public static NativeControllerStateTriggers From(NormalizedTriggers triggers) => new()
    {
        L2 = triggers.L2,
        R2 = triggers.R2
    };
}
