/*
 * Runs a diagnostic read session against one Sony HID game controller. StartRead opens the device
 * for overlapped reads and starts a read loop and a watchdog, both tagged with a generation number
 * so that older tasks quit once a stop or a newer session bumps it. Each report is copied into
 * lastReport under the gate lock, parsed, and fed to the mouse, input-router and shortcut engines,
 * whose events go to the optional sinks after the lock is released. The watchdog ends sessions
 * that never deliver a first report or go quiet, and read errors end them too; both paths schedule
 * a reconnect loop that calls StartRead again. DualSense controllers on Bluetooth get an unlock
 * output report on start, and again while reduced 0x01 reports persist, while the remaining public
 * methods read lastReport for debugging, touchpad tracing and calibration.
 */
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using Quaberex.ControllerService.Runtime.Discovery;
using Quaberex.ControllerService.Runtime.Input;
using Quaberex.ControllerService.Runtime.Mouse;
using Quaberex.ControllerService.Runtime.Parsing;
using Quaberex.ControllerService.Runtime.Shortcuts;
using Microsoft.Win32.SafeHandles;

namespace Quaberex.ControllerService.Runtime.Hid;

public sealed class SonyHidReadDiagnostics : IDisposable
{
    /// <summary>
    /// Win32 access, share and creation values for CreateFileW. The overlapped flag is needed
    /// because the handle is wrapped in a FileStream with isAsync set, and that FileStream expects
    /// a handle opened for asynchronous I/O.
    /// </summary>
    private const uint GenericRead = 0x80000000;
    private const uint GenericWrite = 0x40000000;
    private const uint FileShareRead = 0x00000001;
    private const uint FileShareWrite = 0x00000002;
    private const uint OpenExisting = 3;
    private const uint FileFlagOverlapped = 0x40000000;

    /// <summary>
    /// The same buffer is reused for every read, and only the bytes actually returned are copied
    /// into lastReport.
    /// </summary>
    private const int DefaultReadBufferLength = 1024;
    /// <summary>
    /// The watchdog ticks every 500 ms and stops a session only after the report age exceeds 2000
    /// ms on two consecutive ticks, so a silent controller is dropped roughly 2.5 to 3 seconds
    /// after its last report. The first-report timeout works the same way, with a 3000 ms threshold
    /// measured from hidStartAt.
    /// </summary>
    private const int WatchdogIntervalMs = 500;
    private const int StaleThresholdMs = 2000;
    private const int DisconnectStaleChecks = 2;
    /// <summary>
    /// Input state events are throttled to at most one per 33 ms, however fast reports arrive.
    /// </summary>
    private const int InputStateHeartbeatIntervalMs = 33;
    private const int FirstReportTimeoutMs = 3000;
    private const int FirstReportTimeoutChecks = 2;
    /// <summary>
    /// Reconnect waits start at 1000 ms and grow by WatchdogIntervalMs per attempt up to 3000 ms,
    /// giving 1000, 1500, 2000, 2500, 3000, 3000 and so on.
    /// </summary>
    private const int ReconnectInitialDelayMs = 1000;
    private const int ReconnectMaxDelayMs = 3000;
    /// <summary>
    /// Twenty zero-byte reads in a row, each followed by a 25 ms pause, end the read loop with an
    /// IOException.
    /// </summary>
    private const int MaxConsecutiveZeroReads = 20;
    /// <summary>
    /// The auto-unlock retry spacing doubles per consecutive failure, starting at 2000 ms and
    /// capped at 15000 ms; ShouldRetriggerAutoUnlockUnsafe traces the values.
    /// </summary>
    private const int AutoUnlockRetryBaseDelayMs = 2000;
    private const int AutoUnlockRetryMaxDelayMs = 15000;
    /// <summary>
    /// Feature report read from the device just before the unlock write. Byte 0 of the 41-byte
    /// buffer carries this report id, because HidD_GetFeature takes the id from the first byte.
    /// </summary>
    private const byte DualSenseCalibrationFeatureReportId = 0x05;
    private const int DualSenseCalibrationFeatureReportLength = 41;
    /// <summary>
    /// Mouse settings that the global shortcut toggle applies, but only while the frontend has not
    /// supplied its own through MouseSetSettingsFromFrontend.
    /// </summary>
    private static readonly ControllerMouseSettings GlobalMouseComboDefaultSettings = new()
    {
        Movement = "analog",
        ClicksEnabled = false,
        AnalogEnabled = true,
        TouchpadEnabled = false,
        TouchpadClickEnabled = true,
        GyroEnabled = false,
        Speed = 14,
        MaxSpeed = 30,
        Acceleration = true,
    };

    /// <summary>
    /// Guards the session, report, calibration, auto-unlock and reconnect fields below. Tasks and
    /// public calls hold it for short sections, and the read loop releases it before invoking
    /// sinks.
    /// </summary>
    private readonly object gate = new();
    private readonly ControllerDeviceDiscovery discovery;
    private readonly ControllerInputParser parser = new();
    private readonly ControllerInputRouter inputRouter = new();
    private readonly GlobalShortcutEngine shortcutEngine = new();
    private readonly ControllerMouseEngine mouseEngine = new();
    private string lastNormalizedErrorKind = "none";
    /// <summary>
    /// Calibration captures keyed by label, compared without regard to letter case.
    /// AnalyzeCalibration looks for touch_center plus move_right, move_left, move_up and move_down.
    /// </summary>
    private readonly Dictionary<string, byte[]> calibrationSamples = new(StringComparer.OrdinalIgnoreCase);
    private readonly long? serviceStartedAt;
    private Action<GlobalShortcutEvent>? shortcutEventSink;
    private Action<ControllerInputActionEvent>? inputActionEventSink;
    private Action<ControllerInputResetEvent>? inputResetEventSink;
    private Action<ControllerInputStateEvent>? inputStateEventSink;
    private CancellationTokenSource? cancellation;
    private FileStream? stream;
    private Task? readTask;
    private Task? watchdogTask;
    /// <summary>
    /// Incremented on every start and every stop that goes ahead. The read loop, the watchdog and
    /// SetReadError compare it with the value they were started with, and they drop or abandon
    /// their work when it no longer matches.
    /// </summary>
    private int readGeneration;
    private string? activeDeviceId;
    private DiscoveredControllerDevice? activeDevice;
    private bool readLoopRunning;
    private long reportsReceived;
    private long? lastReportAt;
    private string? lastReportId;
    private int? lastReportLength;
    private string? lastReadError;
    private int consecutiveStaleChecks;
    private bool disconnectSuspected;
    private bool readPending;
    private long? lastReadStartedAt;
    private long? lastReadCompletedAt;
    private string? lastStopReason;
    private string? lastDisconnectReason;
    private long? hidStartAt;
    private int consecutiveFirstReportTimeoutChecks;
    private long? lastInputStateHeartbeatAt;
    /// <summary>
    /// lastReport is replaced by a fresh array on each report. previousReport keeps the array
    /// before it for change tracking, and baselineReport holds a copy taken by ReportBaseline.
    /// </summary>
    private byte[]? lastReport;
    private byte[]? previousReport;
    private byte[]? baselineReport;
    private long? baselineAt;
    /// <summary>
    /// Set by CalibrationResult only when the analysis is usable. ParseStateUnsafe then replaces
    /// the parser's touchpad with a decode at this offset.
    /// </summary>
    private int? calibratedTouchpadOffset;
    private string calibratedTouchpadConfidence = "none";
    private bool mouseSettingsConfiguredByFrontend;
    /// <summary>
    /// Auto-unlock bookkeeping. autoUnlockInFlight is set under the lock before an unlock task
    /// starts and cleared in that task's finally block, so the watchdog does not start another
    /// attempt while one is pending.
    /// </summary>
    private bool autoUnlockAttempted;
    private bool autoUnlockFullReportObserved;
    private string? autoUnlockError;
    private bool autoUnlockInFlight;
    private long? lastAutoUnlockAttemptAt;
    private int autoUnlockConsecutiveFailures;
    private long autoUnlockRetriggerCount;
    /// <summary>
    /// reconnectPending stays true from ScheduleReconnectUnsafe until one of three things happens:
    /// the loop starts a session, it finds one already running, or CancelReconnectUnsafe runs.
    /// </summary>
    private Task? reconnectTask;
    private CancellationTokenSource? reconnectCancellation;
    private bool reconnectPending;
    private int reconnectAttempts;
    private long reconnectSucceededCount;
    private long? lastReconnectAttemptAt;
    private long? lastReconnectAt;
    private string? lastReconnectError;
    /// <summary>
    /// These episode counters survive across sessions because StartRead does not reset them.
    /// StopReadInternal increments them only when it is given a disconnect reason.
    /// </summary>
    private long disconnectEpisodeCount;
    private long staleDisconnectEpisodeCount;
    private long firstReportTimeoutEpisodeCount;

    /// <summary>
    /// On failure the returned SafeFileHandle reports IsInvalid, and because SetLastError is set
    /// the error code can be read with GetLastWin32Error.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(
        string lpFileName,
        uint dwDesiredAccess,
        uint dwShareMode,
        IntPtr lpSecurityAttributes,
        uint dwCreationDisposition,
        uint dwFlagsAndAttributes,
        IntPtr hTemplateFile);

    /// <summary>
    /// With a null OVERLAPPED pointer this cancels all outstanding I/O on the handle, so a pending
    /// ReadAsync completes before the stream is disposed.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CancelIoEx", SetLastError = true)]
    private static extern bool CancelIoEx(SafeFileHandle hFile, IntPtr lpOverlapped);

    /// <summary>
    /// Fills reportBuffer with the feature report whose id is given in reportBuffer[0].
    /// </summary>
    [DllImport("hid.dll", EntryPoint = "HidD_GetFeature", SetLastError = true)]
    private static extern bool HidD_GetFeature(SafeFileHandle hidDeviceObject, byte[] reportBuffer, uint reportBufferLength);

    /// <summary>
    /// serviceStartedAt is only echoed in status snapshots, and the shortcut sink can also be
    /// replaced later through SetShortcutEventSink.
    /// </summary>
    public SonyHidReadDiagnostics(
        ControllerDeviceDiscovery discovery,
        Action<GlobalShortcutEvent>? shortcutEventSink = null,
        long? serviceStartedAt = null)
    {
        this.discovery = discovery;
        this.shortcutEventSink = shortcutEventSink;
        this.serviceStartedAt = serviceStartedAt;
    }

    /// <summary>
    /// Any sink may be null, in which case the events it would receive are dropped.
    /// </summary>
    public void SetShortcutEventSink(Action<GlobalShortcutEvent>? sink) => shortcutEventSink = sink;

    public void SetInputActionEventSink(Action<ControllerInputActionEvent>? sink) => inputActionEventSink = sink;

    public void SetInputResetEventSink(Action<ControllerInputResetEvent>? sink) => inputResetEventSink = sink;

    public void SetInputStateEventSink(Action<ControllerInputStateEvent>? sink) => inputStateEventSink = sink;

    /// <summary>
    /// Starts a session, or returns the current snapshot when one is already running for the same
    /// device id, compared without regard to case. A running session for another device is an
    /// error. The device lookup, path lookup and CreateFileW open all happen before any field is
    /// touched, so a failure there leaves the previous state as it was.
    /// </summary>
    public HidReadStatus StartRead(string deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            throw new InvalidOperationException("deviceId vazio.");
        }

        lock (gate)
        {
            if (readLoopRunning)
            {
                if (string.Equals(activeDeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
                {
                    return SnapshotUnsafe();
                }

                throw new InvalidOperationException($"Loop HID ja esta ativo para {activeDeviceId}.");
            }

            var device = discovery.FindDeviceById(deviceId);
            if (device == null)
            {
                throw new InvalidOperationException($"Dispositivo nao encontrado: {deviceId}.");
            }

            var path = discovery.FindDevicePathById(deviceId);
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new InvalidOperationException($"Caminho HID nao encontrado: {deviceId}.");
            }

            var handle = CreateFileW(
                path,
                GenericRead,
                FileShareRead | FileShareWrite,
                IntPtr.Zero,
                OpenExisting,
                FileFlagOverlapped,
                IntPtr.Zero);

            if (handle.IsInvalid)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Nao foi possivel abrir o HID para leitura diagnostica.");
            }

            // After a read error, the old stream and token stay assigned while readLoopRunning is
            // false. They are cancelled and released here before being replaced.
            cancellation?.Cancel();
            if (stream != null)
            {
                try { CancelIoEx(stream.SafeFileHandle, IntPtr.Zero); } catch { }
                stream.Dispose();
                stream = null;
            }

            // When StartRead is called from the reconnect loop, this cancels that same loop. The
            // loop returns right after StartRead anyway.
            CancelReconnectUnsafe();
            cancellation = new CancellationTokenSource();
            stream = new FileStream(handle, FileAccess.Read, DefaultReadBufferLength, isAsync: true);
            activeDeviceId = deviceId;
            activeDevice = device;
            // Resetting the engines keeps held buttons and shortcut state from carrying over from
            // the previous session.
            EmitInputReset(inputRouter.Reset("hid start"));
            shortcutEngine.Reset("hid start");
            readLoopRunning = true;
            // Per-session counters and timestamps are cleared. hidStartAt anchors the report age
            // and the first-report timeout until the first report arrives.
            reportsReceived = 0;
            lastReportAt = null;
            lastReportId = null;
            lastReportLength = null;
            lastReadError = null;
            consecutiveStaleChecks = 0;
            disconnectSuspected = false;
            readPending = false;
            lastReadStartedAt = null;
            lastReadCompletedAt = null;
            lastStopReason = null;
            lastDisconnectReason = null;
            hidStartAt = Now();
            consecutiveFirstReportTimeoutChecks = 0;
            lastNormalizedErrorKind = "none";
            lastInputStateHeartbeatAt = null;
            lastReport = null;
            previousReport = null;
            baselineReport = null;
            baselineAt = null;
            autoUnlockAttempted = false;
            autoUnlockFullReportObserved = false;
            autoUnlockError = null;
            autoUnlockInFlight = false;
            lastAutoUnlockAttemptAt = null;
            autoUnlockConsecutiveFailures = 0;
            autoUnlockRetriggerCount = 0;
            // The new generation, stream and token are captured in locals. This lets the two tasks
            // keep using this session's objects even after a stop or a later start replaces the
            // fields.
            readGeneration += 1;
            var generation = readGeneration;
            var streamForLoop = stream;
            var tokenForLoop = cancellation.Token;
            readTask = Task.Run(() => ReadLoopAsync(streamForLoop, tokenForLoop, generation));
            watchdogTask = Task.Run(() => WatchdogLoopAsync(tokenForLoop, generation));

            // Auto-unlock DualSense over Bluetooth on connect; the watchdog
            // may re-arm it later while reduced reports keep arriving.
            var isDsBt = device.ControllerType is "DualSense" or "DualSenseEdge"
                && device.Transport == "Bluetooth";
            if (isDsBt)
            {
                // Set in-flight synchronously BEFORE launching the task so
                // the watchdog can't race and schedule a re-trigger on the
                // very first tick while the initial kick hasn't started.
                autoUnlockInFlight = true;
                lastAutoUnlockAttemptAt = Now();
                _ = Task.Run(() => AutoUnlockDualSenseBluetoothAsync(deviceId));
            }

            return SnapshotUnsafe();
        }
    }

    public HidReadStatus StopRead()
    {
        return StopReadInternal("manual stop", null, clearActiveDevice: true, waitForRead: true);
    }

    /// <summary>
    /// Ends a session in two locked phases with unlocked teardown between them. The first phase
    /// detaches the task, token and stream fields and records the stop. The middle cancels,
    /// disposes and optionally waits. The second clears the device and may schedule a reconnect.
    /// Waiting happens outside the lock because the read loop and the watchdog both take the gate
    /// before they can notice cancellation.
    /// </summary>
    private HidReadStatus StopReadInternal(
        string stopReason,
        string? disconnectReason,
        bool clearActiveDevice,
        bool waitForRead,
        bool scheduleReconnect = false,
        int? expectedGeneration = null)
    {
        Task? oldTask;
        Task? oldWatchdog;
        CancellationTokenSource? oldCancellation;
        FileStream? oldStream;
        lock (gate)
        {
            // A stop aimed at an older generation is ignored, so a late watchdog cannot end a
            // session that started after it.
            if (expectedGeneration.HasValue && expectedGeneration.Value != readGeneration)
            {
                return SnapshotUnsafe();
            }

            // A stop that does not ask for a reconnect cancels any reconnect that is pending.
            if (!scheduleReconnect)
            {
                CancelReconnectUnsafe();
            }

            // Bumping the generation here makes the read loop drop a report that completes before
            // the token is cancelled, so no update follows the resets below.
            readGeneration += 1;
            oldTask = readTask;
            oldWatchdog = watchdogTask;
            oldCancellation = cancellation;
            oldStream = stream;
            readLoopRunning = false;
            readPending = false;
            lastStopReason = stopReason;
            // A disconnect reason makes the stop count as a disconnect episode. For example, a
            // stale timeout sets disconnectSuspected, records the kind stale, and increments both
            // disconnectEpisodeCount and staleDisconnectEpisodeCount. lastReadError keeps an
            // earlier message if one exists.
            if (!string.IsNullOrWhiteSpace(disconnectReason))
            {
                disconnectSuspected = true;
                lastDisconnectReason = disconnectReason;
                if (lastReadError == null)
                {
                    lastReadError = stopReason;
                }
                lastNormalizedErrorKind = NormalizeStopReason(stopReason);
                disconnectEpisodeCount++;
                if (stopReason == "stale timeout")
                {
                    staleDisconnectEpisodeCount++;
                }
                else if (stopReason == "first report timeout")
                {
                    firstReportTimeoutEpisodeCount++;
                }
            }
            else if (stopReason == "manual stop")
            {
                lastNormalizedErrorKind = "manual_stop";
            }
            readTask = null;
            watchdogTask = null;
            cancellation = null;
            stream = null;
        }

        // The mouse engine is told hid stopped for a manual stop and is given the stop reason
        // otherwise. The input router and shortcut engine are then reset.
        mouseEngine.Stop(stopReason == "manual stop" ? "hid stopped" : stopReason);
        EmitInputReset(inputRouter.Reset(stopReason));
        shortcutEngine.Reset(stopReason);
        // The order is cancel the token, then cancel pending I/O, then dispose. The read loop may
        // be blocked in ReadAsync, and CancelIoEx completes that read so the loop can exit through
        // its cancellation or dispose handlers.
        oldCancellation?.Cancel();
        if (oldStream != null)
        {
            try { CancelIoEx(oldStream.SafeFileHandle, IntPtr.Zero); } catch { }
        }
        oldStream?.Dispose();
        // The watchdog passes waitForRead false because it calls this from its own task and would
        // otherwise wait on itself. The waits are bounded to 2 s for the read task and 1 s for the
        // watchdog.
        if (waitForRead)
        {
            WaitQuietly(oldTask, TimeSpan.FromSeconds(2));
            WaitQuietly(oldWatchdog, TimeSpan.FromSeconds(1));
        }
        oldCancellation?.Dispose();

        lock (gate)
        {
            // A watchdog stop keeps activeDeviceId so that ScheduleReconnectUnsafe has a device to
            // reconnect to; that method returns early when the id is empty.
            if (clearActiveDevice)
            {
                activeDeviceId = null;
                activeDevice = null;
            }

            if (scheduleReconnect)
            {
                ScheduleReconnectUnsafe(stopReason);
            }

            return SnapshotUnsafe();
        }
    }

    public HidReadStatus Status()
    {
        lock (gate)
        {
            return SnapshotUnsafe();
        }
    }

    /// <summary>
    /// Parses lastReport again on each call and returns null until a device is active and a report
    /// has arrived. After a watchdog or error stop both fields remain set, so the last report is
    /// still parsed.
    /// </summary>
    public NormalizedControllerState? ParsedState()
    {
        lock (gate)
        {
            if (activeDevice == null || lastReport == null)
            {
                return null;
            }

            return ParseStateUnsafe(lastReport);
        }
    }

    /// <summary>
    /// ButtonBytesHex covers up to five bytes starting at offset 5. A 64-byte report gives bytes 5
    /// to 9, while a report of five bytes or fewer gives an empty string.
    /// </summary>
    public HidReportDebug? ReportDebug()
    {
        lock (gate)
        {
            if (lastReport == null)
            {
                return null;
            }

            return new HidReportDebug
            {
                ReportId = lastReport.Length == 0 ? "" : $"0x{lastReport[0]:X2}",
                Length = lastReport.Length,
                FirstBytesHex = BytesHex(lastReport, 0, Math.Min(32, lastReport.Length)),
                ButtonBytesHex = BytesHex(lastReport, Math.Min(5, lastReport.Length), Math.Min(5, Math.Max(0, lastReport.Length - 5))),
                UpdatedAt = lastReportAt
            };
        }
    }

    /// <summary>
    /// Uses the calibrated offset when one is set, and the parser's default touchpad decode
    /// otherwise. CandidateBytesHex shows up to eight bytes from the calibrated offset and is empty
    /// when nothing is calibrated.
    /// </summary>
    public HidTouchpadDebug? TouchpadDebug()
    {
        lock (gate)
        {
            if (lastReport == null)
            {
                return null;
            }

            var offset = calibratedTouchpadOffset;
            var touchpad = offset.HasValue
                ? DualSenseInputReportParser.ParseTouchpad(lastReport, offset.Value, calibratedTouchpadConfidence)
                : DualSenseInputReportParser.ParseTouchpad(lastReport);
            return new HidTouchpadDebug
            {
                ReportId = lastReport.Length == 0 ? "" : $"0x{lastReport[0]:X2}",
                ReportLength = lastReport.Length,
                CandidateOffset = offset,
                CandidateBytesHex = offset.HasValue
                    ? BytesHex(lastReport, offset.Value, Math.Min(8, lastReport.Length - offset.Value))
                    : "",
                TouchActive = touchpad.PrimaryActive,
                PrimaryX = touchpad.PrimaryX,
                PrimaryY = touchpad.PrimaryY,
                SecondaryX = touchpad.SecondaryX,
                SecondaryY = touchpad.SecondaryY,
                Confidence = touchpad.Confidence,
                ChangedBytes = ChangedBytes(previousReport, lastReport),
                Warning = offset.HasValue ? touchpad.Warning : "Touchpad offset not calibrated"
            };
        }
    }

    /// <summary>
    /// Sends one unlock attempt for deviceId after a 250 ms pause, and skips it if the session has
    /// stopped or switched devices in the meantime. The outcome is stored only if the same device
    /// is still active. A full report resets the failure count and anything else adds one, which
    /// lengthens the next retry interval. The finally block clears autoUnlockInFlight on every
    /// path.
    /// </summary>
    private async Task AutoUnlockDualSenseBluetoothAsync(string deviceId)
    {
        try
        {
            await Task.Delay(250);
            lock (gate)
            {
                if (!readLoopRunning || !string.Equals(activeDeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            try
            {
                var result = await SendDualSenseBluetoothUnlockOutputReportAsync(CancellationToken.None);
                lock (gate)
                {
                    if (!string.Equals(activeDeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                    autoUnlockAttempted = true;
                    autoUnlockFullReportObserved = result.FullReportObserved;
                    // When the write was not sent and no message was given, the error is recorded
                    // as write not sent, so autoUnlockError is non-null on that path.
                    autoUnlockError = result.WriteSent ? result.WriteError : (result.WriteError ?? "write not sent");
                    autoUnlockConsecutiveFailures = result.FullReportObserved
                        ? 0
                        : autoUnlockConsecutiveFailures + 1;
                }
            }
            catch (Exception error)
            {
                lock (gate)
                {
                    if (!string.Equals(activeDeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                    autoUnlockAttempted = true;
                    autoUnlockFullReportObserved = false;
                    autoUnlockError = error.Message;
                    autoUnlockConsecutiveFailures++;
                }
            }
        }
        finally
        {
            lock (gate)
            {
                autoUnlockInFlight = false;
            }
        }
    }

    /// <summary>
    /// Decides whether the watchdog should start another unlock attempt. It does so only for an
    /// active, healthy DualSense or DualSense Edge on Bluetooth whose latest report is the reduced
    /// 0x01 form. No attempt may be in flight, and the retry interval must have passed since the
    /// last attempt.
    /// </summary>
    private bool ShouldRetriggerAutoUnlockUnsafe()
    {
        // Decision happens with gate held. Caller must set autoUnlockInFlight
        // and lastAutoUnlockAttemptAt itself if it actually kicks off a write.
        if (autoUnlockInFlight)
        {
            return false;
        }
        if (!readLoopRunning || disconnectSuspected)
        {
            return false;
        }
        if (activeDevice is null || activeDeviceId is null)
        {
            return false;
        }
        var isDsBt = activeDevice.ControllerType is "DualSense" or "DualSenseEdge"
            && activeDevice.Transport == "Bluetooth";
        if (!isDsBt)
        {
            return false;
        }
        // Only re-arm while the controller is still sending the reduced 0x01 report.
        if (lastReport is null || lastReport.Length == 0 || lastReport[0] != 0x01)
        {
            return false;
        }

        // The exponent is capped at 3. Zero failures give 2000 ms, one gives 4000, two give 8000,
        // and three or more give 16000, which the cap lowers to 15000.
        var attemptIntervalMs = Math.Min(
            AutoUnlockRetryBaseDelayMs * (1 << Math.Min(autoUnlockConsecutiveFailures, 3)),
            AutoUnlockRetryMaxDelayMs);
        if (lastAutoUnlockAttemptAt.HasValue && Now() - lastAutoUnlockAttemptAt.Value < attemptIntervalMs)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Checks the active session under the lock, then opens a second read-write handle to the same
    /// path. It reads the calibration feature report, writes the unlock output report, and then
    /// watches the running read loop's lastReport for a 0x31 report. Only the session and path
    /// checks throw; open, feature and write failures come back in the result fields. A
    /// cancellation during the observation wait surfaces as OperationCanceledException from
    /// Task.Delay.
    /// </summary>
    public async Task<DualSenseBluetoothUnlockResult> SendDualSenseBluetoothUnlockOutputReportAsync(
        CancellationToken cancellationToken)
    {
        string? devicePath;
        string? reportIdBeforeWrite;
        lock (gate)
        {
            if (activeDevice == null || activeDeviceId == null || !readLoopRunning || disconnectSuspected)
            {
                throw new InvalidOperationException("HID read loop nao esta ativo/saudavel.");
            }

            var controllerType = activeDevice.ControllerType;
            var transport = activeDevice.Transport;
            if (controllerType is not ("DualSense" or "DualSenseEdge") || transport != "Bluetooth")
            {
                throw new InvalidOperationException("Dispositivo ativo nao e um DualSense Bluetooth.");
            }

            // The report id seen before the write, such as 0x01, lets the result show whether the
            // id changed afterwards.
            reportIdBeforeWrite = lastReport is { Length: > 0 } ? $"0x{lastReport[0]:X2}" : null;
            devicePath = discovery.FindDevicePathById(activeDeviceId);
        }

        if (string.IsNullOrWhiteSpace(devicePath))
        {
            throw new InvalidOperationException("Caminho HID nao encontrado para o dispositivo ativo.");
        }

        var report = DualSenseExperimentalReports.BuildInitialBluetoothOutputReport();
        int? bytesWritten = null;
        string? writeError = null;
        var writeSent = false;
        var featureReadOk = false;
        string? featureReadError = null;

        try
        {
            // A separate handle is opened so the session's own stream keeps reading. Both handles
            // ask for shared read and write access.
            using var handle = CreateFileW(
                devicePath,
                GenericRead | GenericWrite,
                FileShareRead | FileShareWrite,
                IntPtr.Zero,
                OpenExisting,
                FileFlagOverlapped,
                IntPtr.Zero);

            if (handle.IsInvalid)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Nao foi possivel abrir o HID para escrita.");
            }

            // Read the calibration feature report before the unlock write.
            try
            {
                // A failed feature read is recorded but does not stop the write.
                var probe = new byte[DualSenseCalibrationFeatureReportLength];
                probe[0] = DualSenseCalibrationFeatureReportId;
                featureReadOk = HidD_GetFeature(handle, probe, (uint)probe.Length);
                if (!featureReadOk)
                {
                    featureReadError = new Win32Exception(Marshal.GetLastWin32Error()).Message;
                }
            }
            catch (Exception featureException)
            {
                featureReadError = featureException.Message;
            }

            // The stream buffer is sized to the report so the whole report fits in it, and
            // FlushAsync makes sure it is written before writeSent is set.
            using var stream = new FileStream(handle, FileAccess.Write, report.Length, isAsync: true);
            await stream.WriteAsync(report, cancellationToken);
            await stream.FlushAsync(cancellationToken);
            writeSent = true;
            bytesWritten = report.Length;
        }
        catch (Exception error)
        {
            writeSent = false;
            writeError = error.Message;
        }

        // Watch for the device to respond with a full-mode 0x31 input report,
        // polling every 50ms for up to one second.
        string? reportIdAfterWrite = null;
        int? reportLengthAfterWrite = null;
        var fullReportObserved = false;
        var observationStartMs = Now();
        // Only a sent write is observed; otherwise the after-write fields and ObservedWithinMs
        // stay null. The last id and length seen are kept even when no 0x31 report arrives within
        // the second.
        if (writeSent)
        {
            while (Now() - observationStartMs < 1000 && !cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(50, cancellationToken);
                lock (gate)
                {
                    if (lastReport is { Length: > 0 })
                    {
                        reportIdAfterWrite = $"0x{lastReport[0]:X2}";
                        reportLengthAfterWrite = lastReport.Length;
                        if (lastReport[0] == 0x31)
                        {
                            fullReportObserved = true;
                        }
                    }
                }
                if (fullReportObserved)
                {
                    break;
                }
            }
        }

        return new DualSenseBluetoothUnlockResult
        {
            WriteSent = writeSent,
            BytesWritten = bytesWritten,
            WriteError = writeError,
            FeatureReadOk = featureReadOk,
            FeatureReadError = featureReadError,
            ReportIdBeforeWrite = reportIdBeforeWrite,
            ReportIdAfterWrite = reportIdAfterWrite,
            ReportLengthAfterWrite = reportLengthAfterWrite,
            FullReportObserved = fullReportObserved,
            ObservedWithinMs = writeSent
                ? (int)(Now() - observationStartMs)
                : null,
        };
    }

    /// <summary>
    /// The battery offset is looked up from the controller type and the report id in byte 0.
    /// KnownOffsetByteHex is empty when the report is shorter than that offset. The warning is
    /// chosen in this order: a missing offset, then a stopped or disconnected session, then the
    /// parser's own warning.
    /// </summary>
    public HidBatteryDebug? BatteryDebug()
    {
        lock (gate)
        {
            if (lastReport == null || activeDevice == null)
            {
                return null;
            }

            var parsed = ParseStateUnsafe(lastReport).Battery;
            var offset = activeDevice.ControllerType switch
            {
                "DualSense" or "DualSenseEdge" => DualSenseInputReportParser.PeekBatteryOffset(lastReport[0]),
                "DualShock4" => Ds4InputReportParser.PeekBatteryOffset(lastReport[0]),
                _ => null
            };
            return new HidBatteryDebug
            {
                ReportId = lastReport.Length == 0 ? "" : $"0x{lastReport[0]:X2}",
                ReportLength = lastReport.Length,
                KnownOffset = offset,
                KnownOffsetByteHex = offset.HasValue && lastReport.Length > offset.Value ? BytesHex(lastReport, offset.Value, 1) : "",
                Level = parsed.Level,
                IsCharging = parsed.IsCharging,
                IsFull = parsed.IsFull,
                Confidence = parsed.Confidence,
                ChangedBytes = ChangedBytes(previousReport, lastReport),
                Connected = readLoopRunning && !disconnectSuspected,
                ReportAgeMs = CurrentReportAgeUnsafe(),
                Warning = !offset.HasValue
                    ? "ControllerType/report sem offset de bateria conhecido"
                    : (!readLoopRunning || disconnectSuspected)
                    ? "Sem leitura ativa: valores sao do ultimo report antes da desconexao. Rode 'reconnect'."
                    : parsed.Warning
            };
        }
    }

    /// <summary>
    /// Stores a copy of lastReport for ReportDiffDebug to compare against, and each call replaces
    /// the previous baseline.
    /// </summary>
    public object? ReportBaseline()
    {
        lock (gate)
        {
            if (lastReport == null)
            {
                return null;
            }

            baselineReport = lastReport.ToArray();
            baselineAt = Now();
            return new
            {
                ReportId = baselineReport.Length == 0 ? "" : $"0x{baselineReport[0]:X2}",
                Length = baselineReport.Length,
                BaselineAt = baselineAt
            };
        }
    }

    /// <summary>
    /// PreviousDiff compares with the report received before the latest one, and BaselineDiff
    /// compares with the stored baseline. Either is empty when its reference report is null.
    /// </summary>
    public object? ReportDiffDebug(bool includeFullReport)
    {
        lock (gate)
        {
            if (lastReport == null)
            {
                return null;
            }

            return new
            {
                ReportId = lastReport.Length == 0 ? "" : $"0x{lastReport[0]:X2}",
                Length = lastReport.Length,
                PreviousDiff = ChangedByteDetails(previousReport, lastReport),
                BaselineDiff = ChangedByteDetails(baselineReport, lastReport),
                FirstBytesHex = BytesHex(lastReport, 0, Math.Min(32, lastReport.Length)),
                LastReportHex = includeFullReport ? BytesHex(lastReport, 0, lastReport.Length) : null
            };
        }
    }

    /// <summary>
    /// Samples lastReport about every 16 ms for a duration clamped to 250 to 10000 ms, where zero
    /// or a negative value means 3000. For example, 100 becomes 250 and 20000 becomes 10000. An
    /// unchanged report is copied again on each tick. Returns null when no report was available
    /// during the whole window.
    /// </summary>
    public async Task<object?> TouchpadTraceAsync(int durationMs, CancellationToken cancellationToken)
    {
        var bounded = Math.Clamp(durationMs <= 0 ? 3000 : durationMs, 250, 10_000);
        var samples = new List<byte[]>();
        var endAt = Now() + bounded;
        while (Now() < endAt && !cancellationToken.IsCancellationRequested)
        {
            lock (gate)
            {
                if (lastReport != null)
                {
                    samples.Add(lastReport.ToArray());
                }
            }

            await Task.Delay(16, cancellationToken);
        }

        if (samples.Count == 0)
        {
            return null;
        }

        return AnalyzeTrace(samples);
    }

    /// <summary>
    /// Clears the samples and any calibrated offset, so ParseStateUnsafe falls back to the parser's
    /// own touchpad decode.
    /// </summary>
    public object? CalibrationReset()
    {
        lock (gate)
        {
            calibrationSamples.Clear();
            calibratedTouchpadOffset = null;
            calibratedTouchpadConfidence = "none";
            return new { ResetAt = Now(), SampleCount = 0 };
        }
    }

    /// <summary>
    /// A blank label is stored as sample and other labels are trimmed. A repeated label, in any
    /// letter case, replaces the earlier capture.
    /// </summary>
    public object? CalibrationSample(string label)
    {
        lock (gate)
        {
            if (lastReport == null)
            {
                return null;
            }

            var key = string.IsNullOrWhiteSpace(label) ? "sample" : label.Trim();
            calibrationSamples[key] = lastReport.ToArray();
            return new
            {
                Label = key,
                ReportId = lastReport.Length == 0 ? "" : $"0x{lastReport[0]:X2}",
                Length = lastReport.Length,
                CapturedAt = Now(),
                SampleCount = calibrationSamples.Count
            };
        }
    }

    /// <summary>
    /// Runs the analysis on the current samples and adopts its offset only for medium or high
    /// confidence; otherwise any earlier calibration is dropped.
    /// </summary>
    public object? CalibrationResult()
    {
        lock (gate)
        {
            var result = AnalyzeCalibration(calibrationSamples);
            if (result.CanUseForMouse)
            {
                calibratedTouchpadOffset = result.BestOffset;
                calibratedTouchpadConfidence = result.Confidence;
            }
            else
            {
                calibratedTouchpadOffset = null;
                calibratedTouchpadConfidence = "none";
            }
            return result;
        }
    }

    public GlobalShortcutDebugSnapshot ShortcutStatus()
    {
        return shortcutEngine.Snapshot();
    }

    public GlobalShortcutDebugSnapshot ClearShortcutDebug()
    {
        shortcutEngine.ClearDebug();
        return shortcutEngine.Snapshot();
    }

    /// <summary>
    /// Mouse output is allowed only while the session is running and not stale. reportReady needs a
    /// parsed state, which in turn needs an active device and a received report.
    /// </summary>
    public ControllerMouseStatus MouseStart()
    {
        var hid = Status();
        return mouseEngine.Start(
            hidReady: hid.HidEnabled && hid.ReadLoopRunning && !hid.Stale,
            reportReady: ParsedState() != null);
    }

    public ControllerMouseStatus MouseSetSettings(ControllerMouseSettings settings)
    {
        return mouseEngine.SetSettings(settings);
    }

    /// <summary>
    /// Marks the settings as frontend-owned, so from then on the shortcut toggle stops applying its
    /// defaults.
    /// </summary>
    public ControllerMouseStatus MouseSetSettingsFromFrontend(ControllerMouseSettings settings)
    {
        mouseSettingsConfiguredByFrontend = true;
        return MouseSetSettings(settings);
    }

    public ControllerMouseStatus MouseStop(string reason = "manual stop")
    {
        return mouseEngine.Stop(reason);
    }

    public ControllerMouseStatus MouseStatus()
    {
        return mouseEngine.Status();
    }

    /// <summary>
    /// Called by the read loop with the gate held. Status and ParsedState take the same lock again,
    /// which Monitor allows on the owning thread. Returns true when the mouse was off and
    /// MouseStart completed without throwing. Returns false when the mouse was turned off or
    /// starting it threw.
    /// </summary>
    private bool ToggleGlobalMouseUnsafe()
    {
        if (mouseEngine.Status().Enabled)
        {
            MouseStop("combo toggle");
            return false;
        }

        try
        {
            if (!mouseSettingsConfiguredByFrontend)
            {
                MouseSetSettings(GlobalMouseComboDefaultSettings);
            }

            MouseStart();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public void Dispose()
    {
        StopRead();
    }

    /// <summary>
    /// Reads reports until it is cancelled or its generation is superseded. Every locked section
    /// checks the generation, so a report that completes after a stop or restart is dropped. Normal
    /// cancellation and disposal exit quietly, and other errors go through SetReadError. The
    /// finally block clears the running flags only if no newer session has taken over.
    /// </summary>
    private async Task ReadLoopAsync(FileStream activeStream, CancellationToken cancellationToken, int generation)
    {
        var buffer = new byte[DefaultReadBufferLength];
        // Repeated zero-byte reads are treated as a broken stream after
        // MaxConsecutiveZeroReads attempts.
        var consecutiveZeroReads = 0;
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                lock (gate)
                {
                    if (readGeneration != generation)
                    {
                        return;
                    }

                    // readPending and the start and completion times let a status snapshot show
                    // whether a read is stuck waiting on the device.
                    readPending = true;
                    lastReadStartedAt = Now();
                }

                var read = await activeStream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
                lock (gate)
                {
                    if (readGeneration != generation)
                    {
                        return;
                    }

                    readPending = false;
                    lastReadCompletedAt = Now();
                }

                // Each zero-byte read records an error, pauses 25 ms and retries. Twenty in a row
                // make the loop throw after at least half a second of empty reads, and
                // SetReadError then schedules a reconnect.
                if (read <= 0)
                {
                    consecutiveZeroReads += 1;
                    lock (gate)
                    {
                        lastReadError = "Leitura HID retornou 0 bytes.";
                    }

                    if (consecutiveZeroReads >= MaxConsecutiveZeroReads)
                    {
                        throw new IOException("Leitura HID retornou 0 bytes repetidamente.");
                    }

                    await Task.Delay(25, cancellationToken);
                    continue;
                }

                consecutiveZeroReads = 0;

                GlobalShortcutEvent? shortcutEvent = null;
                var inputRouterUpdate = new ControllerInputRouterUpdate();
                ControllerInputStateEvent? inputStateEvent = null;
                lock (gate)
                {
                    if (readGeneration != generation)
                    {
                        return;
                    }

                    reportsReceived += 1;
                    lastReportAt = Now();
                    lastReportId = $"0x{buffer[0]:X2}";
                    lastReportLength = read;
                    // A new array is stored each time because the read buffer is reused, and
                    // previousReport keeps the older array for ChangedBytes.
                    previousReport = lastReport;
                    lastReport = buffer.AsSpan(0, read).ToArray();
                    lastReadError = null;
                    consecutiveStaleChecks = 0;
                    consecutiveFirstReportTimeoutChecks = 0;
                    disconnectSuspected = false;
                    lastNormalizedErrorKind = "none";
                    if (buffer[0] == 0x31)
                    {
                        // Reset failures only on a confirmed full report.
                        autoUnlockConsecutiveFailures = 0;
                    }

                    if (activeDevice != null)
                    {
                        // A single parse feeds the mouse engine, the input router and the shortcut
                        // engine, and all three run under the gate with the same parsed state.
                        var parsed = ParseStateUnsafe(lastReport);
                        mouseEngine.Update(parsed, readLoopRunning && !disconnectSuspected);
                        inputRouterUpdate = inputRouter.Update(
                            parsed,
                            reportTimestamp: lastReportAt ?? Now(),
                            reportAgeMs: CurrentReportAgeUnsafe() ?? 0);
                        // With reports every 10 ms, state events go out at 0, 40, 80 ms and so on,
                        // which is every fourth report.
                        if (lastInputStateHeartbeatAt is null || Now() - lastInputStateHeartbeatAt.Value >= InputStateHeartbeatIntervalMs)
                        {
                            lastInputStateHeartbeatAt = Now();
                            var reportAt = lastReportAt ?? Now();
                            inputStateEvent = inputRouter.State(
                                reportsReceived,
                                CurrentReportAgeUnsafe() ?? 0,
                                reportAt,
                                lastReadStartedAt ?? reportAt,
                                lastReadCompletedAt ?? reportAt);
                        }
                        shortcutEvent = shortcutEngine.Update(parsed);
                        // The global mouse toggle is handled here, and the event is rebuilt with
                        // MouseActive set from the toggle result before it is forwarded.
                        if (shortcutEvent?.Action == "global_mouse_toggle")
                        {
                            var mouseActive = ToggleGlobalMouseUnsafe();
                            shortcutEvent = new GlobalShortcutEvent
                            {
                                Type = shortcutEvent.Type,
                                Action = shortcutEvent.Action,
                                Source = shortcutEvent.Source,
                                Binding = shortcutEvent.Binding,
                                Timestamp = shortcutEvent.Timestamp,
                                MouseActive = mouseActive
                            };
                        }
                    }
                }

                // Sinks are invoked after the lock is released, in the order state, reset,
                // actions, shortcut.
                if (inputStateEvent != null)
                {
                    inputStateEvent.SinkInvokedAt = Now();
                    inputStateEventSink?.Invoke(inputStateEvent);
                }

                if (inputRouterUpdate.ResetEvent != null)
                {
                    EmitInputReset(inputRouterUpdate.ResetEvent);
                }

                foreach (var actionEvent in inputRouterUpdate.Events)
                {
                    inputActionEventSink?.Invoke(actionEvent);
                }

                if (shortcutEvent != null)
                {
                    shortcutEventSink?.Invoke(shortcutEvent);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
        catch (Exception) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            SetReadError(error, generation);
        }
        finally
        {
            lock (gate)
            {
                if (readGeneration == generation)
                {
                    readLoopRunning = false;
                    readPending = false;
                }
            }
        }
    }

    /// <summary>
    /// Checks the session every 500 ms. Until a report arrives it waits for the first-report
    /// timeout; after that it tracks report age and, while the age is healthy, may re-arm the
    /// DualSense Bluetooth unlock. When a timeout triggers, it stops the session with a disconnect
    /// reason and a reconnect request, then exits.
    /// </summary>
    private async Task WatchdogLoopAsync(CancellationToken cancellationToken, int generation)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(WatchdogIntervalMs, cancellationToken);
                string? stopReason = null;
                string? disconnectReason = null;
                string? unlockDeviceId = null;
                lock (gate)
                {
                    if (readGeneration != generation)
                    {
                        return;
                    }

                    // A session that already ended through a read error keeps ticking here without
                    // action until it is cancelled or superseded.
                    if (!readLoopRunning)
                    {
                        continue;
                    }

                    // Example: with a start at t=0, the ticks near 3500 and 4000 ms both see more
                    // than 3000 ms waited, so the second of them triggers the first-report
                    // timeout.
                    if (reportsReceived == 0)
                    {
                        var waited = hidStartAt.HasValue ? Math.Max(0, Now() - hidStartAt.Value) : (long?)null;
                        if (waited.HasValue && waited.Value > FirstReportTimeoutMs)
                        {
                            consecutiveFirstReportTimeoutChecks += 1;
                            if (consecutiveFirstReportTimeoutChecks >= FirstReportTimeoutChecks)
                            {
                                stopReason = "first report timeout";
                                disconnectReason = "No first HID report received after start";
                            }
                        }

                        if (disconnectReason == null)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        // Example: with the last report at t=0, ticks near 2500 and 3000 ms both
                        // see an age above 2000, so the second one declares the session stale. A
                        // report arriving between them resets consecutiveStaleChecks in the read
                        // loop.
                        var age = CurrentReportAgeUnsafe();
                        if (age.HasValue && age.Value > StaleThresholdMs)
                        {
                            consecutiveStaleChecks += 1;
                            if (consecutiveStaleChecks >= DisconnectStaleChecks)
                            {
                                stopReason = "stale timeout";
                                disconnectReason = $"No HID reports received for {age}ms";
                            }
                        }
                        else
                        {
                            consecutiveStaleChecks = 0;

                            // Re-arm auto-unlock while streaming is healthy but
                            // the controller keeps sending reduced reports.
                            if (ShouldRetriggerAutoUnlockUnsafe())
                            {
                                // Set in-flight synchronously so we can't race
                                // the watchdog re-firing before the async init
                                // task has had a chance to update the flag.
                                autoUnlockInFlight = true;
                                lastAutoUnlockAttemptAt = Now();
                                autoUnlockRetriggerCount += 1;
                                unlockDeviceId = activeDeviceId;
                            }
                        }
                    }
                }

                // The unlock task and the stop are both started outside the lock, and
                // StopReadInternal takes the gate itself.
                if (unlockDeviceId != null)
                {
                    _ = Task.Run(() => AutoUnlockDualSenseBluetoothAsync(unlockDeviceId));
                }

                if (disconnectReason != null)
                {
                    StopReadInternal(
                        stopReason ?? "stale timeout",
                        disconnectReason,
                        clearActiveDevice: false,
                        waitForRead: false,
                        scheduleReconnect: true,
                        expectedGeneration: generation);
                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Starts the reconnect loop unless one is already pending, a session is running, or there is
    /// no device id. It is called with the gate held, after the stopping path has cleared
    /// readLoopRunning. lastReconnectError starts out as the stop reason.
    /// </summary>
    private void ScheduleReconnectUnsafe(string reason)
    {
        if (reconnectPending || readLoopRunning)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(activeDeviceId))
        {
            return;
        }

        var cts = new CancellationTokenSource();
        reconnectCancellation = cts;
        reconnectPending = true;
        reconnectAttempts = 0;
        lastReconnectError = reason;
        var deviceId = activeDeviceId;
        reconnectTask = Task.Run(() => ReconnectLoopAsync(deviceId, cts.Token));
    }

    /// <summary>
    /// Cancels and forgets the reconnect loop, which notices on its next delay or cancellation
    /// check.
    /// </summary>
    private void CancelReconnectUnsafe()
    {
        reconnectCancellation?.Cancel();
        reconnectCancellation = null;
        reconnectTask = null;
        reconnectPending = false;
    }

    private async Task ReconnectLoopAsync(string deviceId, CancellationToken cancellationToken)
    {
        // Keep retrying with a growing delay until a supported Sony controller
        // is found again or the reconnect is cancelled.
        var delayMs = ReconnectInitialDelayMs;
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(delayMs, cancellationToken);
                delayMs = Math.Min(delayMs + WatchdogIntervalMs, ReconnectMaxDelayMs);

                // If a session is already running, for example one started by a manual StartRead,
                // the loop simply finishes.
                lock (gate)
                {
                    if (readLoopRunning)
                    {
                        reconnectPending = false;
                        return;
                    }

                    reconnectAttempts += 1;
                    lastReconnectAttemptAt = Now();
                }

                try
                {
                    // The original device id is tried first. If discovery no longer knows it, the
                    // first supported Sony device found is used instead.
                    var nextDeviceId = discovery.FindDeviceById(deviceId) == null
                        ? discovery.Discover().FirstOrDefault(device => device.IsSupported && device.IsSony)?.Id
                        : deviceId;
                    if (nextDeviceId == null)
                    {
                        lock (gate)
                        {
                            lastReconnectError = "Nenhum controle Sony presente para reconectar.";
                        }
                        continue;
                    }

                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    // StartRead failures, such as the device path not being found, are recorded in
                    // lastReconnectError, and the loop tries again after the next delay.
                    StartRead(nextDeviceId);
                    lock (gate)
                    {
                        reconnectPending = false;
                        reconnectSucceededCount += 1;
                        lastReconnectAt = Now();
                        lastReconnectError = null;
                        return;
                    }
                }
                catch (Exception error)
                {
                    lock (gate)
                    {
                        lastReconnectError = error.Message;
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Records a read-loop failure, but only for the current generation. readLoopRunning is cleared
    /// before ScheduleReconnectUnsafe, which would otherwise return early. Disconnect-like errors
    /// set disconnectSuspected and the stop reason device disconnected, and anything else becomes a
    /// read error. Both paths reset the engines and schedule a reconnect.
    /// </summary>
    private void SetReadError(Exception error, int generation)
    {
        var message = error.Message;
        var errorKind = NormalizeErrorKind(error);
        lock (gate)
        {
            if (readGeneration != generation)
            {
                return;
            }

            lastReadError = message;
            readLoopRunning = false;
            readPending = false;
            lastNormalizedErrorKind = errorKind;
            if (errorKind == "disconnect")
            {
                disconnectSuspected = true;
                lastStopReason = "device disconnected";
                lastDisconnectReason = "Device is not connected";
                mouseEngine.Stop("hid disconnected");
                EmitInputReset(inputRouter.Reset("disconnect"));
                shortcutEngine.Reset("disconnect");
            }
            else
            {
                lastStopReason = "read error";
                mouseEngine.Stop("hid read error");
                EmitInputReset(inputRouter.Reset("read error"));
                shortcutEngine.Reset("read error");
            }

            ScheduleReconnectUnsafe(lastStopReason ?? "read error");
        }
    }

    private void EmitInputReset(ControllerInputResetEvent? resetEvent)
    {
        if (resetEvent != null)
        {
            inputResetEventSink?.Invoke(resetEvent);
        }
    }

    /// <summary>
    /// Must be called with the gate held.
    /// </summary>
    private HidReadStatus SnapshotUnsafe()
    {
        var age = CurrentReportAgeUnsafe();
        // Stale uses the 3000 ms threshold before the first report and 2000 ms after it, and
        // counts only while reading or after a suspected disconnect. For example, an age of 2500
        // ms with reports received and the loop running is stale. The same age after a manual stop
        // with no suspected disconnect is not.
        return new HidReadStatus
        {
            HidEnabled = readLoopRunning,
            ActiveDeviceId = activeDeviceId,
            ReadLoopRunning = readLoopRunning,
            ReportsReceived = reportsReceived,
            LastReportAt = lastReportAt,
            LastReportId = lastReportId,
            LastReportLength = lastReportLength,
            LastReadError = lastReadError,
            LastReportAgeMs = age,
            Stale = age.HasValue
                && ((reportsReceived == 0 && age.Value > FirstReportTimeoutMs)
                    || (reportsReceived > 0 && age.Value > StaleThresholdMs))
                && (readLoopRunning || disconnectSuspected),
            StaleThresholdMs = StaleThresholdMs,
            ConsecutiveStaleChecks = consecutiveStaleChecks,
            DisconnectSuspected = disconnectSuspected || consecutiveStaleChecks >= DisconnectStaleChecks,
            ReadPending = readPending,
            LastReadStartedAt = lastReadStartedAt,
            LastReadCompletedAt = lastReadCompletedAt,
            LastStopReason = lastStopReason,
            LastDisconnectReason = lastDisconnectReason,
            HidStartAt = hidStartAt,
            FirstReportTimeoutMs = FirstReportTimeoutMs,
            FirstReportReceived = reportsReceived > 0,
            LastNormalizedErrorKind = lastNormalizedErrorKind,
            DualSenseAutoUnlockAttempted = autoUnlockAttempted,
            DualSenseAutoUnlockFullReportObserved = autoUnlockFullReportObserved,
            DualSenseAutoUnlockError = autoUnlockError,
            DualSenseAutoUnlockRetriggerCount = autoUnlockRetriggerCount,
            DualSenseAutoUnlockLastAttemptAt = lastAutoUnlockAttemptAt,
            DualSenseAutoUnlockConsecutiveFailures = autoUnlockConsecutiveFailures,
            ReconnectPending = reconnectPending,
            ReconnectAttempts = reconnectAttempts,
            ReconnectSucceededCount = reconnectSucceededCount,
            LastReconnectAttemptAt = lastReconnectAttemptAt,
            LastReconnectAt = lastReconnectAt,
            LastReconnectError = lastReconnectError,
            DisconnectEpisodeCount = disconnectEpisodeCount,
            StaleDisconnectEpisodeCount = staleDisconnectEpisodeCount,
            FirstReportTimeoutEpisodeCount = firstReportTimeoutEpisodeCount,
            ServiceStartedAt = serviceStartedAt
        };
    }

    /// <summary>
    /// Parses with the generic parser, then swaps in the calibrated touchpad decode when an offset
    /// and a confidence other than none are set. With no active device, an empty state is returned.
    /// </summary>
    private NormalizedControllerState ParseStateUnsafe(byte[] report)
    {
        if (activeDevice == null)
        {
            return new NormalizedControllerState();
        }

        var state = parser.Parse(activeDevice, report);
        var offset = calibratedTouchpadOffset;
        if (!offset.HasValue || calibratedTouchpadConfidence == "none")
        {
            return state;
        }

        var touchpad = DualSenseInputReportParser.ParseTouchpad(report, offset.Value, calibratedTouchpadConfidence);
        return state.WithTouchpad(touchpad);
    }

    /// <summary>
    /// Age in ms since the last report, falling back to the session start and then to the last read
    /// start. It is never negative, and it is null when none of these is known.
    /// </summary>
    private long? CurrentReportAgeUnsafe()
    {
        var anchor = lastReportAt ?? hidStartAt ?? lastReadStartedAt;
        if (!anchor.HasValue)
        {
            return null;
        }

        return Math.Max(0, Now() - anchor.Value);
    }

    /// <summary>
    /// Maps stop reasons to the error-kind strings used in status, and any unknown reason counts as
    /// read_error.
    /// </summary>
    private static string NormalizeStopReason(string stopReason)
    {
        return stopReason switch
        {
            "stale timeout" => "stale",
            "first report timeout" => "first_report_timeout",
            "device disconnected" => "disconnect",
            "manual stop" => "manual_stop",
            _ => "read_error"
        };
    }

    /// <summary>
    /// Classifies an exception as manual_stop, disconnect or read_error. It checks, in turn, the
    /// exception type, the IOException HResult, an inner Win32Exception code, and finally phrases
    /// in the lower-cased message.
    /// </summary>
    private static string NormalizeErrorKind(Exception error)
    {
        if (error is OperationCanceledException or ObjectDisposedException)
        {
            return "manual_stop";
        }

        if (error is IOException ioException && IsDisconnectHResult(ioException.HResult))
        {
            return "disconnect";
        }

        if (error.InnerException is Win32Exception win32 && IsDisconnectWin32Code(win32.NativeErrorCode))
        {
            return "disconnect";
        }

        var message = error.Message.ToLowerInvariant();
        if (message.Contains("dispositivo") && message.Contains("conectado")) return "disconnect";
        if (message.Contains("device") && message.Contains("not") && message.Contains("connected")) return "disconnect";
        if (message.Contains("invalid handle")) return "disconnect";
        if (message.Contains("operation") && message.Contains("aborted")) return "disconnect";

        return "read_error";
    }

    /// <summary>
    /// Takes the low 16 bits of the HRESULT as the Win32 code; for example, 0x8007048F gives
    /// 0x048F, which is 1167.
    /// </summary>
    private static bool IsDisconnectHResult(int hresult)
    {
        return IsDisconnectWin32Code(hresult & 0xFFFF);
    }

    private static bool IsDisconnectWin32Code(int code)
    {
        return code switch
        {
            6 => true,    // ERROR_INVALID_HANDLE
            31 => true,   // ERROR_GEN_FAILURE
            995 => true,  // ERROR_OPERATION_ABORTED
            1167 => true, // ERROR_NOT_CONNECTED
            _ => false
        };
    }

    /// <summary>
    /// Waits up to the timeout without throwing when it runs out. Cancellation and disposal faults
    /// are swallowed, but other faults still throw.
    /// </summary>
    private static void WaitQuietly(Task? task, TimeSpan timeout)
    {
        if (task == null)
        {
            return;
        }

        try
        {
            task.Wait(timeout);
        }
        catch (AggregateException error) when (error.InnerExceptions.All(item => item is OperationCanceledException or ObjectDisposedException))
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Unix time in milliseconds, which every timestamp and age in this class is built from.
    /// </summary>
    private static long Now()
    {
        return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// Produces space-separated uppercase hex for count bytes from start; for example, bytes 0x31
    /// and 0x7F give 31 7F. Take stops at the array end, and a non-positive count or a start past
    /// the end gives an empty string.
    /// </summary>
    private static string BytesHex(byte[] bytes, int start, int count)
    {
        if (count <= 0 || start >= bytes.Length)
        {
            return "";
        }

        return string.Join(" ", bytes.Skip(start).Take(count).Select(value => value.ToString("X2")));
    }

    /// <summary>
    /// Returns the offsets where current differs from previous. Bytes beyond the length of previous
    /// count as changed, and bytes present only in previous are ignored. For example, previous
    /// {1,2,3} and current {1,5,3,9} give {1,3}.
    /// </summary>
    private static int[] ChangedBytes(byte[]? previous, byte[] current)
    {
        if (previous == null)
        {
            return Array.Empty<int>();
        }

        var common = Math.Min(previous.Length, current.Length);
        var changes = new List<int>();
        for (var i = 0; i < common; i++)
        {
            if (previous[i] != current[i])
            {
                changes.Add(i);
            }
        }

        for (var i = common; i < current.Length; i++)
        {
            changes.Add(i);
        }

        return changes.ToArray();
    }

    /// <summary>
    /// Makes the same comparison as ChangedBytes but includes the old and new hex values; an
    /// appended byte has an empty From.
    /// </summary>
    private static object[] ChangedByteDetails(byte[]? previous, byte[] current)
    {
        if (previous == null)
        {
            return Array.Empty<object>();
        }

        var common = Math.Min(previous.Length, current.Length);
        var changes = new List<object>();
        for (var i = 0; i < common; i++)
        {
            if (previous[i] != current[i])
            {
                changes.Add(new { Offset = i, From = previous[i].ToString("X2"), To = current[i].ToString("X2") });
            }
        }

        for (var i = common; i < current.Length; i++)
        {
            changes.Add(new { Offset = i, From = "", To = current[i].ToString("X2") });
        }

        return changes.ToArray();
    }

    /// <summary>
    /// Uses the first sample's length as the frame width and, for each offset, tracks the min, the
    /// max and how many frames changed from the frame before. HotOffsets are the twelve offsets
    /// with the most changes, with ties going to the lower offset. Candidates are the eight
    /// best-scoring touchpad offsets from CandidateOffsets. The caller passes only a non-empty
    /// list.
    /// </summary>
    private static object AnalyzeTrace(IReadOnlyList<byte[]> samples)
    {
        var length = samples[0].Length;
        var changes = new int[length];
        // min starts at 255 and max at 0, so the first sample sets both.
        var min = Enumerable.Repeat(255, length).ToArray();
        var max = new int[length];
        for (var sampleIndex = 0; sampleIndex < samples.Count; sampleIndex++)
        {
            var sample = samples[sampleIndex];
            var common = Math.Min(length, sample.Length);
            for (var i = 0; i < common; i++)
            {
                var value = sample[i];
                min[i] = Math.Min(min[i], value);
                max[i] = Math.Max(max[i], value);
                if (sampleIndex > 0 && i < samples[sampleIndex - 1].Length && samples[sampleIndex - 1][i] != value)
                {
                    changes[i] += 1;
                }
            }
        }

        var hotOffsets = Enumerable.Range(0, length)
            .OrderByDescending(index => changes[index])
            .ThenBy(index => index)
            .Take(12)
            .Select(index => new { Offset = index, ChangedFrames = changes[index], Min = min[index], Max = max[index] })
            .ToArray();

        var candidates = CandidateOffsets(samples)
            .OrderByDescending(candidate => candidate.Score)
            .Take(8)
            .Select(candidate => new
            {
                candidate.Offset,
                candidate.Score,
                candidate.ActiveFrames,
                candidate.XMin,
                candidate.XMax,
                candidate.YMin,
                candidate.YMax,
                BytesHex = BytesHex(samples.Last(), candidate.Offset, Math.Min(4, samples.Last().Length - candidate.Offset))
            })
            .ToArray();

        return new
        {
            SampleCount = samples.Count,
            LastReportId = samples.Last().Length == 0 ? "" : $"0x{samples.Last()[0]:X2}",
            LastLength = samples.Last().Length,
            ChangedByOffset = Enumerable.Range(0, length).ToDictionary(index => index.ToString(), index => changes[index]),
            HotOffsets = hotOffsets,
            Candidates = candidates
        };
    }

    /// <summary>
    /// Outcome of AnalyzeCalibration. None yields no offset, confidence none and CanUseForMouse
    /// false, along with the given warning.
    /// </summary>
    private sealed class TouchpadCalibrationResult
    {
        public int? BestOffset { get; init; }
        public string Confidence { get; init; } = "none";
        public bool XMovesRight { get; init; }
        public bool XMovesLeft { get; init; }
        public bool YMovesUp { get; init; }
        public bool YMovesDown { get; init; }
        public bool InvertY { get; init; }
        public bool CanUseForMouse { get; init; }
        public string? Warning { get; init; }

        public static TouchpadCalibrationResult None(string warning) => new() { Warning = warning };
    }

    private TouchpadCalibrationResult AnalyzeCalibration(IReadOnlyDictionary<string, byte[]> samples)
    {
        // Each offset that decodes a valid contact in touch_center is scored
        // by how well the four direction samples move away from it.
        if (!samples.TryGetValue("touch_center", out var center))
        {
            return TouchpadCalibrationResult.None("Missing touch_center sample.");
        }

        var length = center.Length;
        var best = new TouchpadCalibrationResult { Confidence = "none", Warning = "No plausible touchpad offset found." };
        for (var offset = 0; offset <= length - 4; offset++)
        {
            var anchor = DecodeContact(center, offset);
            if (!anchor.Valid)
            {
                continue;
            }

            samples.TryGetValue("move_right", out var right);
            samples.TryGetValue("move_left", out var left);
            samples.TryGetValue("move_up", out var up);
            samples.TryGetValue("move_down", out var down);
            var rightContact = right != null ? DecodeContact(right, offset) : default;
            var leftContact = left != null ? DecodeContact(left, offset) : default;
            var upContact = up != null ? DecodeContact(up, offset) : default;
            var downContact = down != null ? DecodeContact(down, offset) : default;

            // A direction counts only if the contact moved more than 12 units from the center.
            // With a center X of 960, the right sample must exceed 972 and the left sample must be
            // below 948.
            var movesRight = rightContact.Valid && rightContact.X > anchor.X + 12;
            var movesLeft = leftContact.Valid && leftContact.X < anchor.X - 12;
            var upMovesUp = upContact.Valid && upContact.Y < anchor.Y - 12;
            var downMovesDown = downContact.Valid && downContact.Y > anchor.Y + 12;
            var upMovesDown = upContact.Valid && upContact.Y > anchor.Y + 12;
            var downMovesUp = downContact.Valid && downContact.Y < anchor.Y - 12;
            var normalY = upMovesUp && downMovesDown;
            var invertedY = upMovesDown && downMovesUp;

            // Scoring gives 25 each for right and left and 50 for a consistent vertical pair,
            // whether normal or inverted. All four directions give 100, which is high; vertical
            // alone gives 50, which is medium; right alone gives 25, which is low and not usable.
            var score = 0;
            if (movesRight)
            {
                score += 25;
            }
            if (movesLeft)
            {
                score += 25;
            }
            if (normalY || invertedY)
            {
                score += 50;
            }

            var confidence = score >= 100 ? "high" : score >= 50 ? "medium" : score > 0 ? "low" : "none";
            // Only a strictly better confidence replaces the current best, so among equal
            // confidences the lowest offset wins.
            if (Score(confidence) <= Score(best.Confidence))
            {
                continue;
            }

            var usable = confidence == "medium" || confidence == "high";
            best = new TouchpadCalibrationResult
            {
                BestOffset = offset,
                Confidence = confidence,
                XMovesRight = movesRight,
                XMovesLeft = movesLeft,
                YMovesUp = normalY || invertedY,
                YMovesDown = normalY || invertedY,
                InvertY = invertedY,
                CanUseForMouse = usable,
                Warning = usable ? null : "Direction samples did not confirm enough movement."
            };
        }

        return best;
    }

    /// <summary>
    /// Ranks confidence labels so they can be compared, and unknown labels rank the same as none.
    /// </summary>
    private static int Score(string confidence)
    {
        return confidence switch
        {
            "high" => 3,
            "medium" => 2,
            "low" => 1,
            _ => 0
        };
    }

    /// <summary>
    /// For each offset that fits a four-byte contact in the shortest sample, collects the valid
    /// contacts across all samples. The score is xSpan/20 + ySpan/20 + min(activeFrames,120)/12 in
    /// integer division; spans of 400 and 200 with 150 active frames give 20 + 10 + 10 = 40. A
    /// combined span under 12 scores 0, so a contact that never moves does not rank.
    /// </summary>
    private static IEnumerable<TouchpadCandidate> CandidateOffsets(IReadOnlyList<byte[]> samples)
    {
        var length = samples.Min(sample => sample.Length);
        for (var offset = 0; offset <= length - 4; offset++)
        {
            var xs = new List<int>();
            var ys = new List<int>();
            var activeFrames = 0;
            foreach (var sample in samples)
            {
                var contact = DecodeContact(sample, offset);
                if (contact.Valid)
                {
                    activeFrames++;
                    xs.Add(contact.X);
                    ys.Add(contact.Y);
                }
            }

            if (xs.Count == 0 || ys.Count == 0)
            {
                continue;
            }

            var xMin = xs.Min();
            var xMax = xs.Max();
            var yMin = ys.Min();
            var yMax = ys.Max();
            var xSpan = xMax - xMin;
            var ySpan = yMax - yMin;
            var score = xSpan / 20 + ySpan / 20 + Math.Min(activeFrames, 120) / 12;
            if (xSpan + ySpan < 12)
            {
                score = 0;
            }

            yield return new TouchpadCandidate(offset, score, activeFrames, xMin, xMax, yMin, yMax);
        }
    }

    /// <summary>
    /// Decodes four bytes as one contact. Bit 7 of the first byte clear means touching. X is the
    /// second byte with the low nibble of the third as its high bits, and Y is the high nibble of
    /// the third plus the fourth shifted left by 4. Example: 05 C0 23 1E gives X 0x3C0 = 960 and Y
    /// 2 + 0x1E0 = 482, which is valid. Reports too short for the offset give the default value,
    /// which is invalid.
    /// </summary>
    private static DecodedTouchContact DecodeContact(byte[] report, int offset)
    {
        if (offset < 0 || report.Length < offset + 4)
        {
            return default;
        }

        var active = (report[offset] & 0x80) == 0;
        var x = report[offset + 1] | ((report[offset + 2] & 0x0F) << 8);
        var y = ((report[offset + 2] & 0xF0) >> 4) | (report[offset + 3] << 4);
        return new DecodedTouchContact(active && x >= 0 && x <= 1919 && y >= 0 && y <= 1079, x, y);
    }

    private readonly record struct DecodedTouchContact(bool Valid, int X, int Y);

    /// <summary>
    /// Per-offset summary that CandidateOffsets produces and AnalyzeTrace ranks by Score.
    /// </summary>
    private readonly record struct TouchpadCandidate(int Offset, int Score, int ActiveFrames, int XMin, int XMax, int YMin, int YMax);
}
