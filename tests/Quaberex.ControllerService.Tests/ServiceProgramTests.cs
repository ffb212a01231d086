/*
 * Runs the service's command loop end to end without hardware. A newline-joined script goes in
 * through a StringReader, and every JSON line Program.RunAsync writes is captured in a
 * StringWriter. The test checks that the answered commands match the script, in order, up to
 * "quit", then spot-checks results and error messages.
 */
using System.Text.Json;

namespace Quaberex.ControllerService.Tests;

public class ServiceProgramTests
{
    [Fact]
    public async Task EachCommandIsAnsweredByOneJsonLine()
    {
        var commands = new[]
        {
            "devices", "interfaces", "interface x", "caps", "trace x 250", "trace-all 250", "status", "start",
            "start sony-054c-0ce6-00000000", "reconnect", "state", "report", "touchpad", "battery", "baseline", "diff full",
            "touchpad-trace 250", "calibration-reset", "calibration-sample touch_center", "calibration-result", "shortcuts",
            "shortcuts-clear", "mouse-settings {\"movement\":\"dpad\",\"speed\":12}", "mouse-start", "mouse-stop", "mouse-status",
            "unlock", "stop", "bogus", "quit", "status",
        };
        var output = new StringWriter();

        await Program.RunAsync(new StringReader(string.Join('\n', commands)), output);

        // Each non-empty output line must parse as its own JSON document, or Parse throws and the
        // test fails; event lines are kept here alongside responses.
        var lines = output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => JsonDocument.Parse(line).RootElement).ToArray();
        // Only "response" lines count as answers, so events such as the input reset don't shift
        // the command-to-answer pairing.
        var answered = lines.Where(line => line.GetProperty("type").GetString() == "response").ToArray();
        // "quit" ends the session, so the status after it is never answered.
        Assert.Equal(commands[..^1].Select(command => command.Split(' ')[0]), answered.Select(line => line.GetProperty("command").GetString()));

        // This relies on the order assertion above; Array.IndexOf takes the first match, so
        // "status" resolves to the answer at index 6, not the unanswered one after "quit".
        JsonElement Answer(string command) => answered[Array.IndexOf(commands, command)];
        // Returns null for an ok answer, so asserting an expected message against a successful
        // command fails visibly.
        string? Error(string command) => Answer(command).GetProperty("ok").GetBoolean() ? null : Answer(command).GetProperty("error").GetString();
        JsonElement Result(string command) => Answer(command).GetProperty("result");

        Assert.Equal(0, Result("devices").GetArrayLength());
        Assert.Equal(JsonValueKind.Null, Result("interface x").ValueKind);
        Assert.Equal("Interface HID nao encontrada: x.", Error("trace x 250"));
        Assert.Equal("none", Result("trace-all 250").GetProperty("confidence").GetString());
        Assert.True(Result("status").GetProperty("serviceStartedAt").GetInt64() > 0);
        Assert.Equal("deviceId vazio.", Error("start"));
        // reconnect without an id takes the id of the last start.
        Assert.Equal("Dispositivo nao encontrado: sony-054c-0ce6-00000000.", Error("reconnect"));
        Assert.False(Result("state").GetProperty("ok").GetBoolean());
        Assert.Equal(JsonValueKind.Null, Result("battery").ValueKind);
        Assert.Equal("Missing touch_center sample.", Result("calibration-result").GetProperty("warning").GetString());
        Assert.Equal("dpad", Result("mouse-settings {\"movement\":\"dpad\",\"speed\":12}").GetProperty("status").GetProperty("movement").GetString());
        Assert.Equal("HID read loop is not active.", Error("mouse-start"));
        Assert.Equal("manual stop", Result("mouse-stop").GetProperty("status").GetProperty("lastStopReason").GetString());
        Assert.Equal("HID read loop nao esta ativo/saudavel.", Error("unlock"));
        Assert.Equal("Comando desconhecido: bogus.", Error("bogus"));
        Assert.Contains(lines, line => line.GetProperty("type").GetString() == "controller_input_reset");
    }
}
