namespace EasyVoice.Core.Speech;

/// <summary>The text an engine recognized.</summary>
public sealed class RecognitionEventArgs : EventArgs
{
    public RecognitionEventArgs(string? text) => Text = text ?? string.Empty;

    public string Text { get; }
}
