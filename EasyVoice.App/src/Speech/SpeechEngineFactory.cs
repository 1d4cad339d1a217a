/*
 * Maps a SpeechEngineKind to a new engine, giving Vosk a folder path and Whisper a file path from
 * the settings. The paths are not checked here, so a missing model surfaces as ModelMissing when
 * the engine's Start runs, and an unknown kind throws.
 */
using EasyVoice.Core.Settings;
using EasyVoice.Core.Speech;

namespace EasyVoice.App.Speech;

/// <summary>Создаёт движок распознавания выбранного вида с путями моделей из настроек.</summary>
public static class SpeechEngineFactory
{
    internal const string ModelMissing = "Модель не скачана. Скачайте её в меню «Модели».";

    public static ISpeechEngine Create(SpeechEngineKind kind, AppSettings settings) => kind switch
    {
        SpeechEngineKind.Vosk => new VoskSpeechEngine(settings.VoskModelPath),
        SpeechEngineKind.Whisper => new WhisperSpeechEngine(settings.WhisperModelPath),
        SpeechEngineKind.WindowsVoiceTyping => new WindowsVoiceTypingEngine(),
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
    };
}
