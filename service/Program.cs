using System.Globalization;
using System.Text.Json;
using Quaberex.ControllerService.Runtime.Discovery;
using Quaberex.ControllerService.Runtime.Hid;
using Quaberex.ControllerService.Runtime.Input;
using Quaberex.ControllerService.Runtime.Mouse;
using Quaberex.ControllerService.Runtime.Parsing;

namespace Quaberex.ControllerService;

/// <summary>
/// Sidecar entry point. Reads one command per line from standard input and answers each with one
/// JSON line on standard output, where the runtime's events are written too as they happen.
/// </summary>
public static class Program
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static Task Main() => RunAsync(Console.In, Console.Out);

    /// <summary>
    /// Ends on "quit" or at the end of input, and then disposes the diagnostics, which stops any
    /// read loop.
    /// </summary>
    public static async Task RunAsync(TextReader input, TextWriter output)
    {
        var writeGate = new object();
        // Events come from the read loop's thread, so the lock keeps every line whole.
        void Write(object value)
        {
            lock (writeGate)
            {
                var now = Now();
                if (value is ControllerInputActionEvent actionEvent)
                {
                    actionEvent.SidecarWriteStartedAt = now;
                }
                if (value is ControllerInputStateEvent stateEvent)
                {
                    stateEvent.SidecarWriteStartedAt = now;
                    stateEvent.JsonWrittenAt = now;
                }
                output.WriteLine(JsonSerializer.Serialize(value, JsonOptions));
                output.Flush();
            }
        }

        var discovery = new ControllerDeviceDiscovery();
        var interfaces = new HidInterfaceDiscovery();
        using var diagnostics = new SonyHidReadDiagnostics(discovery, serviceStartedAt: Now());
        diagnostics.SetShortcutEventSink(Write);
        diagnostics.SetInputActionEventSink(Write);
        diagnostics.SetInputResetEventSink(Write);
        diagnostics.SetInputStateEventSink(Write);
        string? lastStartedDeviceId = null;

        while (await input.ReadLineAsync() is { } line)
        {
            var parts = line.Trim().Split(' ', 2);
            var command = parts[0];
            if (command.Length == 0)
            {
                continue;
            }

            var rest = parts.Length > 1 ? parts[1].Trim() : "";
            var args = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string Arg(int index) => index < args.Length ? args[index] : "";
            int Ms(int index) => index < args.Length ? int.Parse(args[index], CultureInfo.InvariantCulture) : 0;

            try
            {
                object? result = command switch
                {
                    "devices" => discovery.Discover(),
                    "interfaces" => interfaces.Interfaces(),
                    "interface" => interfaces.FindInterface(Arg(0)),
                    "caps" => interfaces.Caps(Arg(0)),
                    "trace" => await interfaces.TraceAsync(Arg(0), Ms(1), CancellationToken.None),
                    "trace-all" => await interfaces.TraceAllAsync(Ms(0), CancellationToken.None),
                    "start" => diagnostics.StartRead(lastStartedDeviceId = Arg(0)),
                    "stop" => diagnostics.StopRead(),
                    "status" => diagnostics.Status(),
                    "reconnect" => Reconnect(diagnostics, args.Length > 0 ? Arg(0) : lastStartedDeviceId ?? ""),
                    "state" => ParsedStateDebug(diagnostics.ParsedState()),
                    "report" => diagnostics.ReportDebug(),
                    "touchpad" => diagnostics.TouchpadDebug(),
                    "battery" => diagnostics.BatteryDebug(),
                    "baseline" => diagnostics.ReportBaseline(),
                    "diff" => diagnostics.ReportDiffDebug(Arg(0) == "full"),
                    "touchpad-trace" => await diagnostics.TouchpadTraceAsync(Ms(0), CancellationToken.None),
                    "calibration-reset" => diagnostics.CalibrationReset(),
                    "calibration-sample" => diagnostics.CalibrationSample(Arg(0)),
                    "calibration-result" => diagnostics.CalibrationResult(),
                    "shortcuts" => diagnostics.ShortcutStatus(),
                    "shortcuts-clear" => diagnostics.ClearShortcutDebug(),
                    "mouse-settings" => MouseDebug(diagnostics.MouseSetSettingsFromFrontend(
                        JsonSerializer.Deserialize<ControllerMouseSettings>(rest, JsonOptions)!)),
                    "mouse-start" => MouseDebug(diagnostics.MouseStart()),
                    "mouse-stop" => MouseDebug(diagnostics.MouseStop()),
                    "mouse-status" => MouseDebug(diagnostics.MouseStatus()),
                    "unlock" => await diagnostics.SendDualSenseBluetoothUnlockOutputReportAsync(CancellationToken.None),
                    "quit" => null,
                    _ => throw new InvalidOperationException($"Comando desconhecido: {command}.")
                };
                Write(new { type = "response", command, ok = true, result });
            }
            catch (Exception error)
            {
                Write(new { type = "response", command, ok = false, error = error.Message });
            }

            if (command == "quit")
            {
                break;
            }
        }
    }

    private static HidReadStatus Reconnect(SonyHidReadDiagnostics diagnostics, string deviceId)
    {
        diagnostics.StopRead();
        return diagnostics.StartRead(deviceId);
    }

    private static ParsedReportDebug ParsedStateDebug(NormalizedControllerState? state) => new()
    {
        Ok = state is { IsParsed: true },
        State = state ?? new NormalizedControllerState(),
        Message = state is null ? "Nenhum report HID disponivel." : state.IsParsed ? null : state.ParserWarning
    };

    private static ControllerMouseDebugSnapshot MouseDebug(ControllerMouseStatus status) => new() { Status = status };

    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}
