using EasyVoice.App.Interop;
using EasyVoice.Core.Speech;

namespace EasyVoice.App.Speech;

/// <summary>
/// Голосовой ввод Windows (Win+H): Windows сама печатает текст, поэтому движок лишь нажимает
/// Win+H при включении и выключении.
/// </summary>
public sealed class WindowsVoiceTypingEngine : ISpeechEngine
{
    private const ushort VK_LWIN = 0x5B;
    private const ushort VK_H = 0x48;

    // Windows types the text itself, so nothing is ever raised here.
    public event EventHandler<RecognitionEventArgs>? Recognized { add { } remove { } }

    public bool IsPassthrough => true;

    public void Start() => PressWinH();

    public void Stop() => PressWinH();

    private static void PressWinH() => NativeMethods.Send(new[]
    {
        NativeMethods.Key(VK_LWIN, 0, 0),
        NativeMethods.Key(VK_H, 0, 0),
        NativeMethods.Key(VK_H, 0, NativeMethods.KEYEVENTF_KEYUP),
        NativeMethods.Key(VK_LWIN, 0, NativeMethods.KEYEVENTF_KEYUP),
    });

    public void Dispose() { }
}
