/*
 * Tests the App layer with a fake engine and with real system state. TestEngine records Start,
 * Stop and Dispose, can throw on Start and raises Recognized on demand, and Controller wires it
 * into a DictationController while logging each kind the factory is asked for. Other tests call
 * the real engine factory without models and write a temporary consent entry into the current
 * user's registry for MicMonitor. Typing is checked by redirecting file descriptor 2 while the
 * action runs and reading what native code wrote there.
 */
using System.Runtime.InteropServices;
using EasyVoice.App.Dictation;
using EasyVoice.App.Input;
using EasyVoice.App.Mic;
using EasyVoice.App.Speech;
using EasyVoice.Core.Settings;
using EasyVoice.Core.Speech;
using Microsoft.Win32;

namespace EasyVoice.Tests;

public sealed class AppTests
{
    private sealed class TestEngine : ISpeechEngine
    {
        public bool IsPassthrough { get; init; }
        public Exception? StartError { get; init; }
        public bool Started, Stopped, Disposed;

        public event EventHandler<RecognitionEventArgs>? Recognized;

        public bool HasHandler => Recognized != null;
        public void Say(string text) => Recognized?.Invoke(this, new RecognitionEventArgs(text));

        public void Start()
        {
            if (StartError != null) throw StartError;
            Started = true;
        }

        public void Stop() => Stopped = true;
        public void Dispose() => Disposed = true;
    }

    /// <summary>
    /// Every factory call returns the same engine, and kinds records each requested kind when a
    /// list is given.
    /// </summary>
    private static DictationController Controller(AppSettings settings, ISpeechEngine engine, List<SpeechEngineKind>? kinds = null) =>
        new(settings, new TextInjector(), kind => { kinds?.Add(kind); return engine; });

    [Fact]
    public void ToggleStartsTheEngineOfTheCurrentKindAndStopsIt()
    {
        var engine = new TestEngine();
        var kinds = new List<SpeechEngineKind>();
        var changes = new List<bool>();
        // Whisper rather than the default kind shows that the engine kind comes from the settings.
        var dictation = Controller(new AppSettings { Engine = SpeechEngineKind.Whisper }, engine, kinds);
        dictation.ActiveChanged += changes.Add;

        dictation.Toggle();
        Assert.True(dictation.IsActive && engine.Started);
        dictation.Toggle();

        Assert.False(dictation.IsActive);
        Assert.True(engine.Stopped && engine.Disposed);
        Assert.Equal(new[] { true, false }, changes);
        // Single shows that the factory ran only once; the second Toggle stops the engine without
        // creating another.
        Assert.Equal(SpeechEngineKind.Whisper, Assert.Single(kinds));
    }

    [Fact]
    public void RecognizedTextIsTypedUnlessTheEngineIsPassthrough()
    {
        var passthrough = new TestEngine { IsPassthrough = true };
        Controller(new AppSettings(), passthrough).Start();
        // No handler means the controller never subscribed, so text from a passthrough engine
        // cannot be typed a second time.
        Assert.False(passthrough.HasHandler);

        var engine = new TestEngine();
        Controller(new AppSettings(), engine).Start();
        // Да is two UTF-16 units, U+0414 and U+0430, and each is sent as a key-down and a key-up
        // event.
        string typed = CaptureStderr(() => engine.Say("Да"));

        Assert.Contains("SendInput: U+0414 down", typed);
        Assert.Contains("SendInput: U+0430 up", typed);
    }

    [Fact]
    public void AnEngineThatFailsToStartReportsTheErrorAndDictationStaysOff()
    {
        var engine = new TestEngine { StartError = new InvalidOperationException("нет микрофона") };
        var dictation = Controller(new AppSettings(), engine);
        var errors = new List<string>();
        bool changed = false;
        dictation.Error += errors.Add;
        dictation.ActiveChanged += _ => changed = true;

        dictation.Start();

        Assert.Equal(new[] { "нет микрофона" }, errors);
        Assert.False(dictation.IsActive || changed);
        // Disposed shows that the engine whose Start failed was still cleaned up.
        Assert.True(engine.Disposed);
    }

    [Fact]
    public void EnginesRefuseToStartWithoutTheirModel()
    {
        // Whisper gets no path at all, so it fails on the null check in its Start.
        var settings = new AppSettings { VoskModelPath = CoreTests.NewTempDir(), WhisperModelPath = null };
        foreach (SpeechEngineKind kind in new[] { SpeechEngineKind.Vosk, SpeechEngineKind.Whisper })
        {
            using ISpeechEngine engine = SpeechEngineFactory.Create(kind, settings);
            var error = Assert.Throws<InvalidOperationException>(engine.Start);
            Assert.Contains("«Модели»", error.Message);
        }
    }

    [Fact]
    public void MicMonitorReportsAnotherProgramHoldingTheMicrophoneUntilDisabled()
    {
        // The GUID makes the executable name unique, so it is never this test's own entry and
        // cannot clash with a real program.
        string entry = MicMonitor.ConsentKey + @"\NonPackaged\C:#Tests#recorder-" + Guid.NewGuid().ToString("N") + ".exe";
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(entry))
            key.SetValue("LastUsedTimeStop", 0L, RegistryValueKind.QWord);
        // Reports arrive on the timer thread, so a blocking collection lets TryTake wait up to 5
        // seconds for each one.
        var reports = new System.Collections.Concurrent.BlockingCollection<bool>();
        using var monitor = new MicMonitor();
        monitor.MicUsageChanged += reports.Add;
        try
        {
            monitor.SetEnabled(true);
            Assert.True(reports.TryTake(out bool inUse, 5000) && inUse);
            monitor.SetEnabled(false);
            // Disabling reports false directly, without waiting for a poll.
            Assert.True(reports.TryTake(out inUse, 5000));
            Assert.False(inUse);
        }
        finally { Registry.CurrentUser.DeleteSubKeyTree(entry); }
    }

    [DllImport("libc")] private static extern int dup(int fd);
    [DllImport("libc")] private static extern int dup2(int fd, int fd2);
    [DllImport("libc")] private static extern int close(int fd);

    /// <summary>What native code (the user32 stand-in) writes to stderr while the action runs.</summary>
    private static string CaptureStderr(Action action)
    {
        string file = Path.GetTempFileName();
        using (var sink = new FileStream(file, FileMode.Create))
        {
            // saved keeps the original stderr so it can be restored, while dup2 points descriptor
            // 2 at the temporary file.
            int saved = dup(2);
            dup2((int)sink.SafeFileHandle.DangerousGetHandle(), 2);
            try { action(); }
            finally
            {
                dup2(saved, 2);
                close(saved);
            }
        }
        // Read after the FileStream is closed and stderr is restored, so the file holds only what
        // the action wrote.
        return File.ReadAllText(file);
    }
}
