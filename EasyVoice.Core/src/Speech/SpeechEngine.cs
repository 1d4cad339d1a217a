/*
 * Defines the disposable speech engine contract and the three engine kinds that key stored model
 * info.
 */
namespace EasyVoice.Core.Speech;

/// <summary>A speech-to-text engine.</summary>
public interface ISpeechEngine : IDisposable
{
    event EventHandler<RecognitionEventArgs>? Recognized;
    bool IsPassthrough { get; }
    void Start();
    void Stop();
}

public enum SpeechEngineKind { Vosk, Whisper, WindowsVoiceTyping }
