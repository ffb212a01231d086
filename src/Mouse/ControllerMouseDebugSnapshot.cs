/*
 * Wraps a mouse engine status, which defaults to an empty status object.
 */
namespace Quaberex.ControllerService.Runtime.Mouse;

public sealed class ControllerMouseDebugSnapshot
{
    public ControllerMouseStatus Status { get; init; } = new();
}
