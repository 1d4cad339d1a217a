/*
 * Bit flags for hotkey modifier keys that combine, e.g. Alt | Shift = 5.
 */
namespace EasyVoice.Core.Settings;

[Flags]
public enum HotkeyModifiers { None = 0, Alt = 1, Control = 2, Shift = 4, Win = 8 }
