// Stand-in for the Vosk NuGet package, which is not served here. Only the members the Vosk engine
// calls, bound to the native libvosk (vosk_*); where libvosk or the model is missing, the Model
// constructor throws.
using System.Runtime.InteropServices;
using System.Text;

namespace Vosk;

public sealed class Model : IDisposable
{
    internal IntPtr Handle;

    public Model(string modelPath)
    {
        Handle = Native.vosk_model_new(modelPath);
        if (Handle == IntPtr.Zero) throw new IOException($"Не удалось загрузить модель Vosk: {modelPath}");
    }

    public void Dispose()
    {
        if (Handle != IntPtr.Zero) Native.vosk_model_free(Handle);
        Handle = IntPtr.Zero;
    }
}

public sealed class VoskRecognizer : IDisposable
{
    private IntPtr _handle;

    public VoskRecognizer(Model model, float sampleRate)
    {
        _handle = Native.vosk_recognizer_new(model.Handle, sampleRate);
        if (_handle == IntPtr.Zero) throw new InvalidOperationException("Не удалось создать распознаватель Vosk.");
    }

    /// <summary>True when an utterance is complete and <see cref="Result"/> holds its text.</summary>
    public bool AcceptWaveform(byte[] data, int length) =>
        Native.vosk_recognizer_accept_waveform(_handle, data, length) != 0;

    public string Result() => Utf8(Native.vosk_recognizer_result(_handle));

    public string FinalResult() => Utf8(Native.vosk_recognizer_final_result(_handle));

    public void Dispose()
    {
        if (_handle != IntPtr.Zero) Native.vosk_recognizer_free(_handle);
        _handle = IntPtr.Zero;
    }

    private static string Utf8(IntPtr s)
    {
        if (s == IntPtr.Zero) return string.Empty;
        int n = 0;
        while (Marshal.ReadByte(s, n) != 0) n++;
        var bytes = new byte[n];
        Marshal.Copy(s, bytes, 0, n);
        return Encoding.UTF8.GetString(bytes);
    }
}

internal static class Native
{
    private const string Lib = "libvosk";

    [DllImport(Lib)] public static extern IntPtr vosk_model_new(string modelPath);
    [DllImport(Lib)] public static extern void vosk_model_free(IntPtr model);
    [DllImport(Lib)] public static extern IntPtr vosk_recognizer_new(IntPtr model, float sampleRate);
    [DllImport(Lib)] public static extern void vosk_recognizer_free(IntPtr recognizer);
    [DllImport(Lib)] public static extern int vosk_recognizer_accept_waveform(IntPtr recognizer, byte[] data, int length);
    [DllImport(Lib)] public static extern IntPtr vosk_recognizer_result(IntPtr recognizer);
    [DllImport(Lib)] public static extern IntPtr vosk_recognizer_final_result(IntPtr recognizer);
}
