/*
 * Puts a string on the Windows clipboard as Unicode text through user32 and kernel32 calls. The
 * steps are: open the clipboard, retrying while another process holds it; empty it; copy the text
 * plus a terminating zero into a movable global block; and hand that block over with
 * SetClipboardData. Once the clipboard has been opened, it is closed in a finally on every path.
 * On failure TrySet returns false with a readable reason, which names the holding process when it
 * can be found.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SimpleFlightTraffic;

/// <summary>
/// Copies text to the clipboard. Uses the Win32 API directly with retries, because
/// System.Windows.Clipboard.SetText failed often enough to be worth the low-level route: the clipboard is
/// a shared global and some other program always has it open for a moment, in which case SetText throws
/// (caught, but then nothing was copied and we'd have told the user it was) or gives up. OpenClipboard is
/// retried, and the data is handed to Windows in the documented way (GMEM_MOVEABLE, ownership passes on
/// success only).
/// </summary>
internal static class ClipboardText
{
    const uint CF_UNICODETEXT = 13;
    const uint GMEM_MOVEABLE = 0x0002;

    [DllImport("user32.dll", SetLastError = true)] static extern bool OpenClipboard(IntPtr owner);
    [DllImport("user32.dll", SetLastError = true)] static extern bool CloseClipboard();
    [DllImport("user32.dll", SetLastError = true)] static extern bool EmptyClipboard();
    [DllImport("user32.dll", SetLastError = true)] static extern IntPtr SetClipboardData(uint format, IntPtr mem);
    [DllImport("user32.dll")] static extern IntPtr GetOpenClipboardWindow();
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
    [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr GlobalAlloc(uint flags, nuint bytes);
    [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr GlobalLock(IntPtr mem);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool GlobalUnlock(IntPtr mem);
    [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr GlobalFree(IntPtr mem);

    /// <summary>Copies text; on failure, <paramref name="error"/> says what was in the way and who had
    /// the clipboard open when they could be identified.</summary>
    public static bool TrySet(string text, IntPtr owner, out string error)
    {
        error = "";
        var open = false;
        // Makes up to 20 attempts and sleeps 25 ms after each failure, so a busy clipboard is
        // waited on for about half a second in total.
        for (var attempt = 0; attempt < 20 && !open; attempt++)
        {
            open = OpenClipboard(owner);
            if (!open)
                Thread.Sleep(25);
        }
        if (!open)
        {
            error = HolderText();
            return false;
        }
        try
        {
            if (!EmptyClipboard())
            {
                error = $"EmptyClipboard failed ({Marshal.GetLastWin32Error()})";
                return false;
            }
            // UTF-16 takes two bytes per char plus two for the terminator, so "abc" needs (3 + 1)
            // * 2 = 8 bytes.
            var bytes = (text.Length + 1) * 2;
            var mem = GlobalAlloc(GMEM_MOVEABLE, (nuint)bytes);
            if (mem == IntPtr.Zero)
            {
                error = "Out of memory";
                return false;
            }
            var p = GlobalLock(mem);
            if (p == IntPtr.Zero)
            {
                // Nothing owns the block yet, so it has to be freed here.
                GlobalFree(mem);
                error = "GlobalLock failed";
                return false;
            }
            try
            {
                // Copies the chars from offset 0, then writes a 16-bit zero at byte offset Length
                // * 2; for "abc" that is bytes 6 and 7.
                Marshal.Copy(text.ToCharArray(), 0, p, text.Length);
                Marshal.WriteInt16(p, text.Length * 2, 0); // terminator
            }
            finally
            {
                // The block is unlocked before being handed over, even if the copy throws.
                GlobalUnlock(mem);
            }
            // On success the system owns the handle; we must not free it afterwards.
            if (SetClipboardData(CF_UNICODETEXT, mem) == IntPtr.Zero)
            {
                error = $"SetClipboardData failed ({Marshal.GetLastWin32Error()})";
                // The system did not take ownership, so the block is still ours to free.
                GlobalFree(mem);
                return false;
            }
            return true;
        }
        finally
        {
            CloseClipboard();
        }
    }

    static string HolderText()
    {
        // A zero handle means no holding window can be identified.
        var hwnd = GetOpenClipboardWindow();
        if (hwnd == IntPtr.Zero)
            return "The clipboard was busy.";
        try
        {
            GetWindowThreadProcessId(hwnd, out var pid);
            // The process may have exited between the two calls, which lands in the catch.
            using var p = Process.GetProcessById((int)pid);
            return $"The clipboard is being held open by {p.ProcessName}.exe.";
        }
        catch
        {
            return "Another program is holding the clipboard open.";
        }
    }
}
