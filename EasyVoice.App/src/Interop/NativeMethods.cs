/*
 * Declares the user32 calls the app uses and the INPUT layouts passed to SendInput. Key builds one
 * keyboard event and Send hands an array of events to SendInput together with the struct size
 * Windows checks.
 */
using System.Runtime.InteropServices;

namespace EasyVoice.App.Interop;

/// <summary>Вызовы user32: глобальные горячие клавиши и синтез нажатий.</summary>
internal static class NativeMethods
{
    public const int WM_HOTKEY = 0x0312;
    public const uint INPUT_KEYBOARD = 1;
    public const uint KEYEVENTF_KEYUP = 0x0002;
    public const uint KEYEVENTF_UNICODE = 0x0004;

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

    /// <summary>Одно событие клавиатуры: виртуальная клавиша или (с KEYEVENTF_UNICODE) символ.</summary>
    public static INPUT Key(ushort vk, ushort scan, uint flags) =>
        new() { Type = INPUT_KEYBOARD, U = new InputUnion { Keyboard = new KEYBDINPUT { wVk = vk, wScan = scan, dwFlags = flags } } };

    /// <summary>
    /// cbSize must equal the native size of INPUT. Marshal.SizeOf supplies it, and that size
    /// changes with pointer width through dwExtraInfo.
    /// </summary>
    public static uint Send(INPUT[] inputs) => SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());

    [StructLayout(LayoutKind.Sequential)]
    public struct INPUT
    {
        public uint Type;
        /// <summary>
        /// Sequential layout puts U after Type and pads it to the union's pointer alignment. In a
        /// 64-bit process that is 8 bytes before a 32-byte union.
        /// </summary>
        public InputUnion U;
    }

    // The union holds MOUSEINPUT, its largest member, so INPUT is 40 bytes in a 64-bit process.
    [StructLayout(LayoutKind.Explicit)]
    public struct InputUnion
    {
        [FieldOffset(0)] public MOUSEINPUT Mouse;
        /// <summary>
        /// Both variants start at offset 0, as in the native union, so writing Keyboard fills the
        /// first bytes of the same storage.
        /// </summary>
        [FieldOffset(0)] public KEYBDINPUT Keyboard;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MOUSEINPUT
    {
        public int dx, dy;
        public uint mouseData, dwFlags, time;
        public IntPtr dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct KEYBDINPUT
    {
        /// <summary>
        /// With KEYEVENTF_UNICODE set, wScan carries the UTF-16 code unit and wVk must be 0.
        /// TextInjector builds its events this way.
        /// </summary>
        public ushort wVk, wScan;
        public uint dwFlags, time;
        public IntPtr dwExtraInfo;
    }
}
