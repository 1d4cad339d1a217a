using EasyVoice.App.Interop;
using EasyVoice.Core.Settings;

namespace EasyVoice.App.Input;

/// <summary>
/// Глобальная горячая клавиша через RegisterHotKey на собственном окне сообщений.
/// Значения HotkeyModifiers совпадают с флагами MOD_ в Win32.
/// </summary>
public sealed class HotkeyManager : NativeWindow, IDisposable
{
    private const int HotkeyId = 1;
    private bool _registered;

    public event Action? Pressed;

    public HotkeyManager() => CreateHandle(new CreateParams { Caption = "EasyVoice.Hotkeys" });

    /// <summary>Снимает прежнюю комбинацию и регистрирует новую; false — она занята.</summary>
    public bool Register(HotkeySpec spec)
    {
        Unregister();
        _registered = NativeMethods.RegisterHotKey(Handle, HotkeyId, (uint)spec.Modifiers, spec.VirtualKey);
        return _registered;
    }

    private void Unregister()
    {
        if (_registered) NativeMethods.UnregisterHotKey(Handle, HotkeyId);
        _registered = false;
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == NativeMethods.WM_HOTKEY) Pressed?.Invoke();
        base.WndProc(ref m);
    }

    public void Dispose()
    {
        Unregister();
        DestroyHandle();
    }
}
