/*
 * Turns dictation on and off around one speech engine at a time. Start asks the injected factory
 * for an engine of the kind set in the settings at that moment, subscribes OnRecognized unless the
 * engine types by itself, and stores the engine only once its Start has succeeded. Stop clears the
 * field first, then stops and disposes the engine. IsActive is derived from that single field, so
 * ActiveChanged fires only on a real change between off and on.
 */
using EasyVoice.App.Input;
using EasyVoice.Core.Settings;
using EasyVoice.Core.Speech;

namespace EasyVoice.App.Dictation;

/// <summary>
/// Включает и выключает диктовку: движок создаётся фабрикой по текущему settings.Engine,
/// распознанный текст печатается в окно с фокусом.
/// </summary>
public sealed class DictationController : IDisposable
{
    private readonly AppSettings _settings;
    private readonly TextInjector _injector;
    private readonly Func<SpeechEngineKind, ISpeechEngine> _createEngine;
    private ISpeechEngine? _engine;

    public DictationController(AppSettings settings, TextInjector injector, Func<SpeechEngineKind, ISpeechEngine> createEngine)
    {
        _settings = settings;
        _injector = injector;
        _createEngine = createEngine;
    }

    public bool IsActive => _engine != null;

    public event Action<bool>? ActiveChanged;
    public event Action<string>? Error;

    public void Toggle()
    {
        if (IsActive) Stop(); else Start();
    }

    public void Start()
    {
        if (IsActive) return;
        ISpeechEngine? engine = null;
        try
        {
            // The kind is read on every Start, so a change to settings.Engine takes effect at the
            // next start without building a new controller.
            engine = _createEngine(_settings.Engine);
            // A passthrough engine types by itself, so its text is not injected a second time.
            if (!engine.IsPassthrough) engine.Recognized += OnRecognized;
            engine.Start();
        }
        catch (Exception ex)
        {
            // A failed start disposes the half-built engine and leaves _engine null, so IsActive
            // stays false and ActiveChanged is not raised.
            engine?.Dispose();
            Error?.Invoke(ex.Message);
            return;
        }
        _engine = engine;
        ActiveChanged?.Invoke(true);
    }

    public void Stop()
    {
        if (_engine is not { } engine) return;
        // Cleared before the engine is stopped, so an engine that throws still leaves the
        // controller inactive, and a second Stop returns at once.
        _engine = null;
        try { engine.Stop(); }
        catch (Exception ex) { Error?.Invoke(ex.Message); }
        finally { engine.Dispose(); }
        ActiveChanged?.Invoke(false);
    }

    private void OnRecognized(object? sender, RecognitionEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(e.Text)) _injector.Type(e.Text);
    }

    public void Dispose() => Stop();
}
