using NAudio.Wave;

namespace EasyVoice.App.Speech;

/// <summary>
/// Захват микрофона в PCM16 моно 16 kHz — формат, ожидаемый Vosk и Whisper.
/// DataAvailable передаёт (буфер, длина).
/// </summary>
public sealed class Pcm16Capture : IDisposable
{
    public const int SampleRate = 16000;

    private WaveInEvent? _waveIn;

    public event Action<byte[], int>? DataAvailable;

    public void Start()
    {
        // 100 ms buffers at 16000 Hz mono 16-bit give 3200 bytes per DataAvailable.
        _waveIn = new WaveInEvent
        {
            WaveFormat = new WaveFormat(SampleRate, bits: 16, channels: 1),
            BufferMilliseconds = 100
        };
        // The buffer is handed out with BytesRecorded; only that many bytes are valid.
        _waveIn.DataAvailable += (_, e) => DataAvailable?.Invoke(e.Buffer, e.BytesRecorded);
        _waveIn.StartRecording();
    }

    public void Stop()
    {
        if (_waveIn is null) return;
        try { _waveIn.StopRecording(); } catch { /* уже остановлен */ }
        // The instance is discarded, so Start can be called again and creates a new device.
        _waveIn.Dispose();
        _waveIn = null;
    }

    public void Dispose() => Stop();
}
