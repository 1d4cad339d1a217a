namespace EasyVoice.Core.Settings;

/// <summary>
/// A global hotkey: modifier flags, the Win32 virtual key and its name for display.
/// </summary>
public sealed record HotkeySpec(HotkeyModifiers Modifiers, uint VirtualKey, string KeyName)
{
    /// <summary>Modifiers in the order Ctrl, Alt, Shift, Win, then the key, e.g. Ctrl+Alt+Space.</summary>
    public string Describe()
    {
        var parts = new List<string>();
        if (Modifiers.HasFlag(HotkeyModifiers.Control)) parts.Add("Ctrl");
        if (Modifiers.HasFlag(HotkeyModifiers.Alt)) parts.Add("Alt");
        if (Modifiers.HasFlag(HotkeyModifiers.Shift)) parts.Add("Shift");
        if (Modifiers.HasFlag(HotkeyModifiers.Win)) parts.Add("Win");
        parts.Add(KeyName);
        return string.Join("+", parts);
    }
}
