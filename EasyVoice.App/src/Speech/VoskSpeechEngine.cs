/*
 * Feeds captured audio straight into a Vosk recognizer. Start loads the model folder and
 * subscribes to the capture, each buffer goes through AcceptWaveform, and each finished
 * utterance's JSON text is raised as Recognized. Stop ends capture and raises whatever FinalResult
 * still holds.
 */
using System.Text.Json;
using EasyVoice.Core.Speech;
using Vosk;

namespace EasyVoice.App.Speech;

/// <summary>Офлайн-распознавание Vosk: фразы приходят по ходу речи, остаток — при остановке.</summary>
public sealed class VoskSpeechEngine : ISpeechEngine
{
    private readonly string? _modelPath;
    private readonly Pcm16Capture _capture = new();
    private Model? _model;
    private VoskRecognizer? _recognizer;

    public VoskSpeechEngine(string? modelPath) => _modelPath = modelPath;

    public event EventHandler<RecognitionEventArgs>? Recognized;

    public bool IsPassthrough => false;

    public void Start()
    {
        // The model is a folder, hence Directory.Exists, and a missing one fails before any native
        // model is loaded.
        if (_modelPath is null || !Directory.Exists(_modelPath))
            throw new InvalidOperationException(SpeechEngineFactory.ModelMissing);
        _model = new Model(_modelPath);
        // The recognizer takes its rate from the capture class, so it reads the samples at the
        // rate they are recorded.
        _recognizer = new VoskRecognizer(_model, Pcm16Capture.SampleRate);
        _capture.DataAvailable += OnData;
        _capture.Start();
    }

    private void OnData(byte[] buffer, int length)
    {
        if (_recognizer!.AcceptWaveform(buffer, length)) Raise(_recognizer.Result());
    }

    public void Stop()
    {
        _capture.Stop();
        if (_recognizer != null) Raise(_recognizer.FinalResult());
    }

    private void Raise(string json)
    {
        using JsonDocument doc = JsonDocument.Parse(json);
        // A result without a text property raises nothing. A null text becomes an empty string,
        // which DictationController does not type.
        if (doc.RootElement.TryGetProperty("text", out JsonElement text))
            Recognized?.Invoke(this, new RecognitionEventArgs(text.GetString()));
    }

    public void Dispose()
    {
        _capture.Dispose();
        _recognizer?.Dispose();
        _model?.Dispose();
    }
}
