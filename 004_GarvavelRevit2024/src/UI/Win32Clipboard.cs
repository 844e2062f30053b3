using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Garvavel.Revit2024.UI;

/// <summary>
/// Puts text on the clipboard through the Win32 calls directly, owned by a given window. WPF's
/// Clipboard goes through OLE, which fails more often while another process holds the
/// clipboard. Each failure throws, so <see cref="Garvavel.Core.Licensing.ClipboardRetry"/>
/// can try again.
/// </summary>
internal static class Win32Clipboard
{
    private const uint CfUnicodeText = 13;
    private const uint GmemMoveable = 0x0002;

    public static void SetText(IntPtr owner, string text)
    {
        if (!OpenClipboard(owner)) throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            if (!EmptyClipboard()) throw new Win32Exception(Marshal.GetLastWin32Error());
            int bytes = ((text ?? "").Length + 1) * 2;
            IntPtr mem = GlobalAlloc(GmemMoveable, (UIntPtr)bytes);
            if (mem == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
            bool handedOver = false;
            try
            {
                IntPtr dst = GlobalLock(mem);
                if (dst == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
                try
                {
                    Marshal.Copy((text ?? "").ToCharArray(), 0, dst, (text ?? "").Length);
                    Marshal.WriteInt16(dst, (text ?? "").Length * 2, 0);
                }
                finally { GlobalUnlock(mem); }
                if (SetClipboardData(CfUnicodeText, mem) == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
                // From here the clipboard owns the memory.
                handedOver = true;
            }
            finally
            {
                if (!handedOver) GlobalFree(mem);
            }
        }
        finally { CloseClipboard(); }
    }

    [DllImport("user32.dll", SetLastError = true)] private static extern bool OpenClipboard(IntPtr owner);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool EmptyClipboard();
    [DllImport("user32.dll", SetLastError = true)] private static extern IntPtr SetClipboardData(uint format, IntPtr mem);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool CloseClipboard();
    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr GlobalAlloc(uint flags, UIntPtr bytes);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr GlobalLock(IntPtr mem);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GlobalUnlock(IntPtr mem);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr GlobalFree(IntPtr mem);
}
