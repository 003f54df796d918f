/*
 * Installs a system-wide low-level keyboard hook and turns each key press into a short key name,
 * which it raises through KeyDown. The hook is set in the constructor and removed by Dispose.
 * KeyMap translates virtual-key codes into these names.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BooomKeys.Windows;

internal sealed class KeyboardHook : IDisposable
{
    private const int WH_KEYBOARD_LL = 13;
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_SYSKEYDOWN = 0x0104;
    private delegate nint HookProc(int code, nint wParam, nint lParam);
    private readonly HookProc callback;
    private nint hook;

    public event Action<string>? KeyDown;

    public KeyboardHook()
    {
        // The delegate is stored in a field so the garbage collector cannot free it while native
        // code still calls it through the hook.
        callback = Handle;
        using Process process = Process.GetCurrentProcess();
        using ProcessModule module = process.MainModule!;
        // Windows calls a low-level hook on the thread that installed it, and that thread must
        // pump messages.
        hook = SetWindowsHookEx(WH_KEYBOARD_LL, callback, GetModuleHandle(module.ModuleName), 0);
        if (hook == IntPtr.Zero) throw new System.ComponentModel.Win32Exception();
    }

    private nint Handle(int code, nint message, nint data)
    {
        // A negative code means the message must be passed on without processing. Key-up messages
        // are ignored.
        if (code >= 0 && (message == WM_KEYDOWN || message == WM_SYSKEYDOWN))
        {
            var input = Marshal.PtrToStructure<Kbd>(data);
            // Bit 0 of flags marks an extended key, which KeyMap uses to tell numpad Enter apart
            // from the main Enter.
            KeyDown?.Invoke(KeyMap.FromVirtualKey((int)input.vkCode, (int)input.scanCode, (input.flags & 0x01) != 0));
        }
        // The next hook is always called, so keys are observed but never blocked.
        return CallNextHookEx(hook, code, message, data);
    }

    public void Dispose()
    {
        if (hook != IntPtr.Zero)
        {
            UnhookWindowsHookEx(hook);
            hook = IntPtr.Zero;
        }
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int id, HookProc cb, nint mod, uint thread);
    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint h);
    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint h, int c, nint w, nint l);
    [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
    private static extern nint GetModuleHandle(string n);
    [StructLayout(LayoutKind.Sequential)]
    private struct Kbd { public uint vkCode, scanCode, flags, time; public nuint extra; }
}

internal static class KeyMap
{
    /// <summary>
    /// Letters map to lowercase and digits and F-keys to text. For example, vk 0x41 gives "a" and
    /// 0x70 gives "f1". Any unlisted code yields "default", and the scan code is not used.
    /// </summary>
    public static string FromVirtualKey(int vk, int scan, bool extended)
    {
        if (vk is >= 0x41 and <= 0x5A) return ((char)vk).ToString().ToLowerInvariant();
        if (vk is >= 0x30 and <= 0x39) return ((char)vk).ToString();
        if (vk is >= 0x70 and <= 0x7B) return $"f{vk - 0x6F}";
        if (vk is >= 0x60 and <= 0x69) return $"numpad{vk - 0x60}";
        return vk switch
        {
            0x1B => "esc", 0x09 => "tab", 0x20 => "space", 0x0D => extended ? "numpadEnter" : "enter", 0x08 => "backspace",
            0x14 => "capsLock", 0xA0 => "shiftLeft", 0xA1 => "shiftRight", 0xA2 => "ctrlLeft", 0xA3 => "ctrlRight",
            0xA4 => "altLeft", 0xA5 => "altRight", 0x5B => "metaLeft", 0x5C => "metaRight", 0x5D => "menu",
            0x2D => "insert", 0x2E => "delete", 0x24 => "home", 0x23 => "end", 0x21 => "pageUp", 0x22 => "pageDown",
            0x25 => "arrowLeft", 0x26 => "arrowUp", 0x27 => "arrowRight", 0x28 => "arrowDown", 0x90 => "numLock",
            0x6F => "numpadDivide", 0x6A => "numpadMultiply", 0x6D => "numpadSubtract", 0x6B => "numpadAdd", 0x6E => "numpadDecimal",
            0xBA => ";", 0xBB => "=", 0xBC => ",", 0xBD => "-", 0xBE => ".", 0xBF => "/", 0xC0 => "`", 0xDB => "[", 0xDC => "\\", 0xDD => "]", 0xDE => "'",
            0x2C => "printScreen", 0x91 => "scrollLock", 0x13 => "pause",
            _ => "default"
        };
    }
}
