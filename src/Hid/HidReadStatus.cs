/*
 * Reports the HID read loop's condition as one JSON snapshot. It covers the active device, report
 * counters and timestamps, staleness and disconnect tracking, DualSense auto-unlock attempts,
 * reconnect bookkeeping, and episode counts. Every property is init-only, so an instance cannot
 * change after it is built, and a later status needs a new object.
 */
using System.Text.Json.Serialization;

namespace Quaberex.ControllerService.Runtime.Hid;

public sealed class HidReadStatus
{
    [JsonPropertyName("hidEnabled")] public bool HidEnabled { get; init; }
    [JsonPropertyName("activeDeviceId")] public string? ActiveDeviceId { get; init; }
    [JsonPropertyName("readLoopRunning")] public bool ReadLoopRunning { get; init; }
    /// <summary>
    /// Counters are plain long values that start at 0. Timestamps are long?, so null marks an event
    /// that has not happened yet, which is distinct from a time value of 0.
    /// </summary>
    [JsonPropertyName("reportsReceived")] public long ReportsReceived { get; init; }
    [JsonPropertyName("lastReportAt")] public long? LastReportAt { get; init; }
    [JsonPropertyName("lastReportId")] public string? LastReportId { get; init; }
    [JsonPropertyName("lastReportLength")] public int? LastReportLength { get; init; }
    [JsonPropertyName("lastReadError")] public string? LastReadError { get; init; }
    [JsonPropertyName("lastReportAgeMs")] public long? LastReportAgeMs { get; init; }
    /// <summary>
    /// Stale, its threshold, the stale-check count, and DisconnectSuspected sit side by side, and
    /// no rule here links them. Their consistency depends entirely on whoever fills the snapshot.
    /// </summary>
    [JsonPropertyName("stale")] public bool Stale { get; init; }
    /// <summary>
    /// Both this threshold and FirstReportTimeoutMs are non-nullable ints, so a snapshot built
    /// without them serializes 0 instead of omitting them.
    /// </summary>
    [JsonPropertyName("staleThresholdMs")] public int StaleThresholdMs { get; init; }
    [JsonPropertyName("consecutiveStaleChecks")] public int ConsecutiveStaleChecks { get; init; }
    [JsonPropertyName("disconnectSuspected")] public bool DisconnectSuspected { get; init; }
    [JsonPropertyName("readPending")] public bool ReadPending { get; init; }
    [JsonPropertyName("lastReadStartedAt")] public long? LastReadStartedAt { get; init; }
    [JsonPropertyName("lastReadCompletedAt")] public long? LastReadCompletedAt { get; init; }
    [JsonPropertyName("lastStopReason")] public string? LastStopReason { get; init; }
    [JsonPropertyName("lastDisconnectReason")] public string? LastDisconnectReason { get; init; }
    [JsonPropertyName("hidStartAt")] public long? HidStartAt { get; init; }
    [JsonPropertyName("firstReportTimeoutMs")] public int FirstReportTimeoutMs { get; init; }
    [JsonPropertyName("firstReportReceived")] public bool FirstReportReceived { get; init; }
    [JsonPropertyName("dualSenseAutoUnlockAttempted")] public bool DualSenseAutoUnlockAttempted { get; init; }
    [JsonPropertyName("dualSenseAutoUnlockFullReportObserved")] public bool DualSenseAutoUnlockFullReportObserved { get; init; }
    [JsonPropertyName("dualSenseAutoUnlockError")] public string? DualSenseAutoUnlockError { get; init; }
    /// <summary>
    /// The retrigger count is a long, while the consecutive-failure count is an int. The two are
    /// independent here, and neither is reset or bounded by this type.
    /// </summary>
    [JsonPropertyName("dualSenseAutoUnlockRetriggerCount")] public long DualSenseAutoUnlockRetriggerCount { get; init; }
    [JsonPropertyName("dualSenseAutoUnlockLastAttemptAt")] public long? DualSenseAutoUnlockLastAttemptAt { get; init; }
    [JsonPropertyName("dualSenseAutoUnlockConsecutiveFailures")] public int DualSenseAutoUnlockConsecutiveFailures { get; init; }
    [JsonPropertyName("reconnectPending")] public bool ReconnectPending { get; init; }
    [JsonPropertyName("reconnectAttempts")] public int ReconnectAttempts { get; init; }
    [JsonPropertyName("reconnectSucceededCount")] public long ReconnectSucceededCount { get; init; }
    [JsonPropertyName("lastReconnectAttemptAt")] public long? LastReconnectAttemptAt { get; init; }
    [JsonPropertyName("lastReconnectAt")] public long? LastReconnectAt { get; init; }
    [JsonPropertyName("lastReconnectError")] public string? LastReconnectError { get; init; }
    [JsonPropertyName("disconnectEpisodeCount")] public long DisconnectEpisodeCount { get; init; }
    [JsonPropertyName("staleDisconnectEpisodeCount")] public long StaleDisconnectEpisodeCount { get; init; }
    [JsonPropertyName("firstReportTimeoutEpisodeCount")] public long FirstReportTimeoutEpisodeCount { get; init; }
    /// <summary>
    /// Unlike the other error and reason strings, which default to null, this one defaults to the
    /// text "none". It therefore still serializes as a string when left unset.
    /// </summary>
    [JsonPropertyName("lastNormalizedErrorKind")] public string LastNormalizedErrorKind { get; init; } = "none";
    [JsonPropertyName("serviceStartedAt")] public long? ServiceStartedAt { get; init; }
}
