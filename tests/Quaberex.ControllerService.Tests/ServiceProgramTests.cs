using System.Text.Json;

namespace Quaberex.ControllerService.Tests;

public class ServiceProgramTests
{
    [Fact]
    public async Task EachCommandIsAnsweredByOneJsonLine()
    {
        var commands = new[]
        {
            "devices", "interfaces", "interface x", "caps", "trace x 250", "status", "start", "start sony-054c-0ce6-00000000",
            "reconnect", "state", "report", "touchpad", "battery", "baseline", "diff full", "calibration-reset",
            "calibration-sample touch_center", "calibration-result", "shortcuts", "shortcuts-clear",
            "mouse-settings {\"movement\":\"dpad\",\"speed\":12}", "mouse-start", "mouse-status", "unlock", "stop", "bogus", "quit", "status",
        };
        var output = new StringWriter();

        await Program.RunAsync(new StringReader(string.Join('\n', commands)), output);

        var lines = output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => JsonDocument.Parse(line).RootElement).ToArray();
        var answered = lines.Where(line => line.GetProperty("type").GetString() == "response").ToArray();
        // "quit" ends the session, so the status after it is never answered.
        Assert.Equal(commands.Length - 1, answered.Length);
        Assert.Equal(commands.Take(commands.Length - 1).Select(command => command.Split(' ')[0]), answered.Select(line => line.GetProperty("command").GetString()));

        JsonElement Answer(int index) => answered[index];
        string? Error(int index) => Answer(index).GetProperty("ok").GetBoolean() ? null : Answer(index).GetProperty("error").GetString();
        JsonElement Result(int index) => Answer(index).GetProperty("result");

        Assert.Equal(0, Result(0).GetArrayLength());
        Assert.Equal(JsonValueKind.Null, Result(2).ValueKind);
        Assert.Equal("Interface HID nao encontrada: x.", Error(4));
        Assert.True(Result(5).GetProperty("serviceStartedAt").GetInt64() > 0);
        Assert.Equal("deviceId vazio.", Error(6));
        Assert.Equal("Dispositivo nao encontrado: sony-054c-0ce6-00000000.", Error(8));
        Assert.False(Result(9).GetProperty("ok").GetBoolean());
        Assert.Equal("Missing touch_center sample.", Result(17).GetProperty("warning").GetString());
        Assert.Equal("dpad", Result(20).GetProperty("status").GetProperty("movement").GetString());
        Assert.Equal("HID read loop is not active.", Error(21));
        Assert.Equal("HID read loop nao esta ativo/saudavel.", Error(23));
        Assert.Equal("Comando desconhecido: bogus.", Error(25));
        Assert.Contains(lines, line => line.GetProperty("type").GetString() == "controller_input_reset");
    }
}
