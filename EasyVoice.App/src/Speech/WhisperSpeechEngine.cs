/*
 * Records the whole dictation into memory and transcribes it in one pass on Stop. Start loads the
 * model file and builds a processor with automatic language detection whose segment callback
 * raises Recognized. Captured buffers are appended under a lock, and Stop turns the bytes into
 * float samples and runs Process, so all text arrives only after dictation ends.
 */
using EasyVoice.Core.Speech;
using Whisper.net;

namespace EasyVoice.App.Speech;

/// <summary>Whisper: речь копится во время диктовки и распознаётся целиком при остановке.</summary>
public sealed class WhisperSpeechEngine : ISpeechEngine
{
    private readonly string? _modelPath;
    private readonly Pcm16Capture _capture = new();
    private readonly MemoryStream _audio = new();
    private WhisperFactory? _factory;
    private WhisperProcessor? _processor;

    public WhisperSpeechEngine(string? modelPath) => _modelPath = modelPath;

    public event EventHandler<RecognitionEventArgs>? Recognized;

    public bool IsPassthrough => false;

    public void Start()
    {
        if (_modelPath is null || !File.Exists(_modelPath))
            throw new InvalidOperationException(SpeechEngineFactory.ModelMissing);
        _factory = WhisperFactory.FromPath(_modelPath);
        _processor = _factory.CreateBuilder()
            .WithLanguage("auto")
            .WithSegmentEventHandler(segment => Recognized?.Invoke(this, new RecognitionEventArgs(segment.Text)))
            .Build();
        // The capture callback and Stop both use _audio, and both lock it while they do.
        _capture.DataAvailable += (buffer, length) => { lock (_audio) _audio.Write(buffer, 0, length); };
        _capture.Start();
    }

    public void Stop()
    {
        _capture.Stop();
        if (_processor is null) return;
        float[] samples;
        lock (_audio)
        {
            byte[] pcm = _audio.ToArray();
            // Emptying the stream keeps a second Stop from processing the same audio again.
            _audio.SetLength(0);
            // Two bytes per 16-bit sample, read in machine byte order and divided by 32768 into
            // the range -1 to just under 1, with an odd trailing byte dropped. For example, the
            // sample 16384 becomes 0.5.
            samples = new float[pcm.Length / 2];
            for (int i = 0; i < samples.Length; i++)
                samples[i] = BitConverter.ToInt16(pcm, i * 2) / 32768f;
        }
        // An empty recording skips Process, so nothing is raised.
        if (samples.Length > 0) _processor.Process(samples);
    }

    public void Dispose()
    {
        _capture.Dispose();
        _processor?.Dispose();
        _factory?.Dispose();
    }
}
