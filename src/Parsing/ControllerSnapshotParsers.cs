/*
 * Defines the JSON-shaped parts of a parsed controller report: a debug wrapper with a success flag
 * and message, trigger values, and touchpad state.
 */
using System.Text.Json.Serialization;

namespace Quaberex.ControllerService.Runtime.Parsing;

public sealed class ParsedReportDebug
{
    [JsonPropertyName("ok")]
    public bool Ok { get; init; }

    [JsonPropertyName("state")]
    public NormalizedControllerState State { get; init; }

    [JsonPropertyName("message")]
    public string? Message { get; init; }
}

public sealed class NormalizedTriggers
{
    [JsonPropertyName("l2")]
    public byte L2 { get; init; }

    [JsonPropertyName("r2")]
    public byte R2 { get; init; }
}

public sealed class NormalizedTouchpadState
{
    [JsonPropertyName("supported")]
    public bool Supported { get; init; }

    [JsonPropertyName("isTouched")]
    public bool IsTouched { get; init; }

    [JsonPropertyName("primaryActive")]
    public bool PrimaryActive { get; init; }

    /// <summary>
    /// Null when no position is known. The mouse engine then falls back to its last X, or treats a
    /// click as left when none is known.
    /// </summary>
    [JsonPropertyName("primaryX")]
    public int? PrimaryX { get; init; }

    [JsonPropertyName("primaryY")]
    public int? PrimaryY { get; init; }

    [JsonPropertyName("secondaryX")]
    public int? SecondaryX { get; init; }

    [JsonPropertyName("secondaryY")]
    public int? SecondaryY { get; init; }

    [JsonPropertyName("primaryContact")]
    public NormalizedTouchContact PrimaryContact { get; init; } = new();

    [JsonPropertyName("secondaryContact")]
    public NormalizedTouchContact SecondaryContact { get; init; } = new();

    /// <summary>
    /// The mouse engine only moves the cursor at medium or high. None, or any other value, stops
    /// touchpad motion.
    /// </summary>
    [JsonPropertyName("confidence")]
    public string Confidence { get; init; } = "none";

    [JsonPropertyName("updatedAt")]
    public long UpdatedAt { get; init; }

    [JsonPropertyName("warning")]
    public string? Warning { get; init; }
}
