using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace Garvavel.Revit2024.UI;

/// <summary>
/// Keyboard side of the modeless layer pick. While Revit sits in PickObject it owns the
/// keyboard, so a low-level hook watches for Enter or Space pressed in Revit and reports it as
/// "finish picking"; <see cref="SendEscape"/> then ends PickObject the way the member's own Esc
/// would. Disposing the hook removes it.
/// </summary>
internal sealed class PickKeyHook : IDisposable
{
    /// <summary>Where the hook reports what it did; set by the command for its log.</summary>
    public static Action<string>? Log { get; set; }

    private readonly Action _onEnter;
    private readonly Dispatcher _dispatcher;
    private readonly HookProc _proc;
    private IntPtr _hook;

    /// <param name="onEnter">Runs on the creating thread's dispatcher, after the key press.</param>
    public PickKeyHook(Action onEnter)
    {
        _onEnter = onEnter;
        _dispatcher = Dispatcher.CurrentDispatcher;
        // Kept in a field: the native hook calls it for as long as it is installed.
        _proc = OnKey;
        using (var module = Process.GetCurrentProcess().MainModule)
            _hook = SetWindowsHookEx(WhKeyboardLl, _proc, GetModuleHandle(module?.ModuleName), 0);
        Log?.Invoke(_hook == IntPtr.Zero ? "hook install failed err=" + Marshal.GetLastWin32Error() : "hook installed");
    }

    private IntPtr OnKey(int code, IntPtr wParam, IntPtr lParam)
    {
        try
        {
            int msg = wParam.ToInt32();
            if (code >= 0 && (msg == WmKeyDown || msg == WmSysKeyDown))
            {
                int vk = Marshal.ReadInt32(lParam);
                // Only keys typed into Revit count; the same key in another program passes through.
                if ((vk == VkReturn || vk == VkSpace) && ForegroundIsThisProcess())
                {
                    Log?.Invoke("finish key vk=" + vk);
                    // The command's handler runs after the hook returns, never inside it.
                    _dispatcher.BeginInvoke(_onEnter);
                    // Swallowed, so PickObject does not act on it too.
                    return (IntPtr)1;
                }
            }
        }
        catch (Exception ex) { Log?.Invoke("hook callback failed " + ex.GetType().Name); }
        return CallNextHookEx(_hook, code, wParam, lParam);
    }

    /// <summary>
    /// Sends one Esc keystroke to Revit. False when it cannot: no Revit window, another program
    /// in front, or the input was not accepted.
    /// </summary>
    public static bool SendEscape(IntPtr revitHandle)
    {
        if (revitHandle == IntPtr.Zero) { Log?.Invoke("escape: no Revit window"); return false; }
        if (!ForegroundIsThisProcess()) { Log?.Invoke("escape: another program is in front"); return false; }
        var inputs = new[] { Key(VkEscape, 0), Key(VkEscape, KeyEventFKeyUp) };
        uint sent = SendInput((uint)inputs.Length, inputs, Marshal.SizeOf(typeof(INPUT)));
        Log?.Invoke("escape sent=" + sent);
        return sent == inputs.Length;
    }

    public void Dispose()
    {
        if (_hook == IntPtr.Zero) return;
        UnhookWindowsHookEx(_hook);
        _hook = IntPtr.Zero;
        Log?.Invoke("hook removed");
    }

    private static bool ForegroundIsThisProcess()
    {
        GetWindowThreadProcessId(GetForegroundWindow(), out uint pid);
        return pid == (uint)Process.GetCurrentProcess().Id;
    }

    private static INPUT Key(ushort vk, uint flags)
        => new INPUT { type = InputKeyboard, u = new InputUnion { ki = new KEYBDINPUT { wVk = vk, dwFlags = flags } } };

    private const int WhKeyboardLl = 13;
    private const int WmKeyDown = 0x0100, WmSysKeyDown = 0x0104;
    private const int VkReturn = 0x0D, VkSpace = 0x20;
    private const ushort VkEscape = 0x1B;
    private const uint InputKeyboard = 1, KeyEventFKeyUp = 0x0002;

    private delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT { public uint type; public InputUnion u; }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion { [FieldOffset(0)] public MOUSEINPUT mi; [FieldOffset(0)] public KEYBDINPUT ki; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT { public int dx, dy; public uint mouseData, dwFlags, time; public IntPtr dwExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public IntPtr dwExtraInfo; }

    [DllImport("user32.dll", SetLastError = true)] private static extern IntPtr SetWindowsHookEx(int id, HookProc proc, IntPtr module, uint threadId);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(IntPtr hook);
    [DllImport("user32.dll")] private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
    [DllImport("user32.dll", SetLastError = true)] private static extern uint SendInput(uint count, INPUT[] inputs, int size);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr GetModuleHandle(string? name);
}
