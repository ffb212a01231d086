/*
 * Sends single mouse events through the Win32 SendInput call: relative moves, and left and right
 * button presses and releases. Each public method builds one INPUT record. If the call does not
 * report exactly one event inserted, it throws with the Win32 error code attached; off Windows it
 * throws PlatformNotSupportedException instead.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Quaberex.ControllerService.Runtime.Mouse;

public sealed class Win32SendInputMouse
{
    private const int InputMouse = 0;
    private const uint MouseEventMove = 0x0001;
    private const uint MouseEventLeftDown = 0x0002;
    private const uint MouseEventLeftUp = 0x0004;
    private const uint MouseEventRightDown = 0x0008;
    private const uint MouseEventRightUp = 0x0010;
    /// <summary>
    /// Sequential layout mirrors the native INPUT record. The mouse member is the largest in its
    /// union, so this struct's marshaled size matches what SendInput expects in cbSize.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public int Type;
        public MouseInput Mouse;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput
    {
        public int Dx;
        public int Dy;
        public uint MouseData;
        public uint Flags;
        /// <summary>
        /// A zero Time lets the system supply the timestamp.
        /// </summary>
        public uint Time;
        public nuint ExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint nInputs, Input[] pInputs, int cbSize);

    /// <summary>
    /// Without the absolute flag, Dx and Dy are relative motion. A zero move is skipped rather than
    /// sent.
    /// </summary>
    public void MoveRelative(int dx, int dy)
    {
        if (dx == 0 && dy == 0) return;
        SendFlags(MouseEventMove, dx, dy, "SendInput mouse move failed.");
    }

    public void LeftDown() => SendFlags(MouseEventLeftDown, 0, 0, "SendInput left down failed.");

    public void LeftUp() => SendFlags(MouseEventLeftUp, 0, 0, "SendInput left up failed.");

    public void RightDown() => SendFlags(MouseEventRightDown, 0, 0, "SendInput right down failed.");

    public void RightUp() => SendFlags(MouseEventRightUp, 0, 0, "SendInput right up failed.");

    private static void SendFlags(uint flags, int dx, int dy, string errorMessage)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("SendInput mouse is only available on Windows.");
        var input = new Input
        {
            Type = InputMouse,
            Mouse = new MouseInput
            {
                Dx = dx,
                Dy = dy,
                MouseData = 0,
                Flags = flags,
                Time = 0,
                ExtraInfo = 0
            }
        };
        var sent = SendInput(1, new[] { input }, Marshal.SizeOf<Input>());
        if (sent != 1) throw new Win32Exception(Marshal.GetLastWin32Error(), errorMessage);
    }
}
