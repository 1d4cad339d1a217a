using EasyVoice.Core.Speech;

namespace EasyVoice.Core.Settings;

/// <summary>User settings; the tray changes them in place and saves them with SettingsStore.</summary>
public sealed class AppSettings
{
    public SpeechEngineKind Engine { get; set; } = SpeechEngineKind.Vosk;
    public HotkeySpec Hotkey { get; set; } = new(HotkeyModifiers.Control | HotkeyModifiers.Alt, 0x20, "Space");
    public bool InterceptControlEnabled { get; set; } = true;
    public bool AutoStart { get; set; }
    public bool AutoUpdateModels { get; set; } = true;
    public bool SkipMicPermissionCheck { get; set; }
    public string? VoskModelPath { get; set; }
    public string? WhisperModelPath { get; set; }
}
