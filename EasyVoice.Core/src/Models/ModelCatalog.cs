using EasyVoice.Core.Speech;

namespace EasyVoice.Core.Models;

/// <summary>
/// The models the app offers. EASYVOICE_MODEL_MIRROR, when set, replaces the server of each URL and
/// keeps its file name, so a run can be pointed at a server on this machine.
/// </summary>
public static class ModelCatalog
{
    public static IReadOnlyList<ModelSpec> All { get; } = new[]
    {
        new ModelSpec(SpeechEngineKind.Vosk, "Vosk — русская модель (малая)",
            Mirror("https://alphacephei.com/vosk/models/vosk-model-small-ru-0.22.zip"), true, "vosk-model-small-ru-0.22", "0.22"),
        new ModelSpec(SpeechEngineKind.Whisper, "Whisper base (многоязычная)",
            Mirror("https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-base.bin"), false, "ggml-base.bin", "1"),
    };

    private static string Mirror(string url)
    {
        string? mirror = Environment.GetEnvironmentVariable("EASYVOICE_MODEL_MIRROR");
        return string.IsNullOrEmpty(mirror) ? url : mirror!.TrimEnd('/') + "/" + url.Substring(url.LastIndexOf('/') + 1);
    }
}
