/*
 * Result of one router Update: a reset event or action events, never both.
 */
namespace Quaberex.ControllerService.Runtime.Input;

public sealed class ControllerInputRouterUpdate
{
    public ControllerInputResetEvent? ResetEvent { get; init; }

    public IReadOnlyList<ControllerInputActionEvent> Events { get; init; } =
        Array.Empty<ControllerInputActionEvent>();
}
