/*
 * Tests for settings persistence, installed-model state persistence, the update decision rule, the
 * HTTP update check and microphone consent parsing. Each disk test gets its own folder from
 * NewTempDir, so runs never share files. The update tests first pin the pure
 * ModelUpdateChecker.Decide rule. The CheckAsync test then uses FakeServer from the downloader
 * tests to confirm that the real checker sends the expected request.
 */
using System.Net.Http;
using EasyVoice.Core.Mic;
using EasyVoice.Core.Models;
using EasyVoice.Core.Settings;
using EasyVoice.Core.Speech;

namespace EasyVoice.Tests;

public sealed class CoreTests
{
    /// <summary>
    /// Only builds a unique path; nothing is created, so callers either create the folder or rely
    /// on the code under test to do so.
    /// </summary>
    internal static string NewTempDir() => Path.Combine(Path.GetTempPath(), "easyvoice-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void SettingsAreSavedAndLoadedBack_AndACorruptFileGivesTheDefaults()
    {
        // The parent folder does not exist yet, so this test also expects Save to create it.
        string path = Path.Combine(NewTempDir(), "settings.json");
        var settings = new AppSettings
        {
            Engine = SpeechEngineKind.Whisper,
            Hotkey = new HotkeySpec(HotkeyModifiers.Shift | HotkeyModifiers.Win, 0x70, "F1"),
            AutoStart = true,
            WhisperModelPath = @"C:\models\ggml-base.bin",
        };
        SettingsStore.Save(path, settings);

        AppSettings loaded = SettingsStore.Load(path);
        Assert.Equal(SpeechEngineKind.Whisper, loaded.Engine);
        Assert.Equal("Shift+Win+F1", loaded.Hotkey.Describe());
        Assert.True(loaded.AutoStart);
        Assert.Equal(settings.WhisperModelPath, loaded.WhisperModelPath);

        // Overwriting the file with malformed JSON checks that Load falls back to defaults instead
        // of throwing.
        File.WriteAllText(path, "{ not json");
        AppSettings defaults = SettingsStore.Load(path);
        Assert.Equal(SpeechEngineKind.Vosk, defaults.Engine);
        Assert.Equal("Ctrl+Alt+Space", defaults.Hotkey.Describe());
        Assert.Equal(0x20u, defaults.Hotkey.VirtualKey);
        Assert.True(defaults.InterceptControlEnabled && defaults.AutoUpdateModels);
        Assert.False(defaults.AutoStart || defaults.SkipMicPermissionCheck);
        Assert.Null(defaults.VoskModelPath);
    }

    [Fact]
    public void InstalledModelStateIsSavedAndLoadedBack()
    {
        string dir = NewTempDir();
        // The ETag keeps its surrounding quotes and Last-Modified is stored as a round-trip
        // string, so both must come back unchanged.
        var info = new InstalledModelInfo(SpeechEngineKind.Whisper, "1", Path.Combine(dir, "ggml-base.bin"),
            "http://127.0.0.1/ggml-base.bin", "\"abc\"", "2026-01-02T03:04:05.0000000+00:00", 42, new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc));
        ModelStateStore.Save(dir, new Dictionary<SpeechEngineKind, InstalledModelInfo> { [info.Engine] = info });

        // Record equality compares every field, so this one assert covers all eight values,
        // including the UTC DateTime.
        Assert.Equal(info, ModelStateStore.Load(dir)[SpeechEngineKind.Whisper]);
        // The engine key must be written as the enum name, not its number.
        Assert.Contains("\"Whisper\"", File.ReadAllText(ModelStateStore.PathFor(dir)));
    }

    [Fact]
    public void UpdateCheckerDecidesByVersionThenTheFirstValidatorPresentOnBothSides()
    {
        var installed = new InstalledModelInfo(SpeechEngineKind.Vosk, "0.22", "m", "u", "\"e1\"", "lm1", 10, DateTime.UtcNow);
        // bare keeps the version but drops all three validators: ETag, Last-Modified and Size.
        var bare = installed with { ETag = null, LastModified = null, Size = null };

        // A missing installed record, or a false third argument, gives NotInstalled before
        // anything else is compared.
        Assert.Equal(UpdateStatus.NotInstalled, ModelUpdateChecker.Decide(null, "0.22", true, null));
        Assert.Equal(UpdateStatus.NotInstalled, ModelUpdateChecker.Decide(installed, "0.22", false, null));
        // A version change alone means UpdateAvailable, with no remote validators needed.
        Assert.Equal(UpdateStatus.UpdateAvailable, ModelUpdateChecker.Decide(installed, "0.23", true, null));
        // Same version and no remote data leaves nothing to compare, so the result is Unknown.
        Assert.Equal(UpdateStatus.Unknown, ModelUpdateChecker.Decide(installed, "0.22", true, null));
        // The ETag decides alone, even when Last-Modified differs.
        Assert.Equal(UpdateStatus.UpToDate, ModelUpdateChecker.Decide(installed, "0.22", true, new RemoteValidators("\"e1\"", "lm2", 11)));
        Assert.Equal(UpdateStatus.UpdateAvailable, ModelUpdateChecker.Decide(installed, "0.22", true, new RemoteValidators("\"e2\"", "lm1", 10)));
        // The remote side has no ETag, so Last-Modified is compared next; lm1 against lm2 differs,
        // which outweighs the equal size of 10.
        Assert.Equal(UpdateStatus.UpdateAvailable, ModelUpdateChecker.Decide(installed, "0.22", true, new RemoteValidators(null, "lm2", 10)));
        // With neither ETag nor Last-Modified installed, Size decides: 10 equals 10, so the
        // differing remote ETag is ignored.
        Assert.Equal(UpdateStatus.UpToDate, ModelUpdateChecker.Decide(installed with { ETag = null, LastModified = null }, "0.22", true, new RemoteValidators("\"e2\"", "lm2", 10)));
        // No validator is present on both sides, so the result is Unknown.
        Assert.Equal(UpdateStatus.Unknown, ModelUpdateChecker.Decide(bare, "0.22", true, new RemoteValidators("\"e2\"", "lm2", 10)));
    }

    [Fact]
    public async Task CheckAsyncAsksTheServerWithHeadOnlyForAnInstalledModelOfTheSameVersion()
    {
        string dir = NewTempDir();
        Directory.CreateDirectory(dir);
        string file = Path.Combine(dir, "ggml-base.bin");
        File.WriteAllText(file, "model");
        // Records the method of every request the checker sends.
        var methods = new List<HttpMethod>();
        var checker = new ModelUpdateChecker(FakeServer.Client(req =>
        {
            methods.Add(req.Method);
            var resp = new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new ByteArrayContent(new byte[5]) };
            resp.Headers.ETag = new System.Net.Http.Headers.EntityTagHeaderValue("\"new\"");
            return resp;
        }));
        var spec = new ModelSpec(SpeechEngineKind.Whisper, "w", "http://models.test/ggml-base.bin", false, "ggml-base.bin", "1");
        var installed = new InstalledModelInfo(SpeechEngineKind.Whisper, "1", file, spec.Url, "\"old\"", null, 5, DateTime.UtcNow);

        // The file exists and the version matches, so the server is asked; the remote ETag "new"
        // differs from "old", so an update is available.
        Assert.Equal(UpdateStatus.UpdateAvailable, await checker.CheckAsync(spec, installed, CancellationToken.None));
        // A missing file gives NotInstalled without any request, which the next assert confirms by
        // seeing exactly one HEAD.
        Assert.Equal(UpdateStatus.NotInstalled, await checker.CheckAsync(spec, installed with { Path = file + ".gone" }, CancellationToken.None));
        Assert.Equal(new[] { HttpMethod.Head }, methods);
    }

    [Fact]
    public void MicConsentCountsOpenEntriesAndSkipsExcludedOnes()
    {
        // A stop time of zero marks an entry still in use.
        Assert.True(MicConsent.IsActive(0));
        Assert.False(MicConsent.IsActive(133_000_000_000_000_000));
        // Non-packaged keys use '#' in place of '\', and decoding restores the path.
        Assert.Equal(@"C:\Program Files\App\app.exe", MicConsent.DecodeNonPackagedKey("C:#Program Files#App#app.exe"));

        // own is open (stop 0) but matches the exclusion predicate; closed has a nonzero stop
        // time.
        var own = new MicUsageEntry("C:#EasyVoice#EasyVoice.App.exe", 0);
        var closed = new MicUsageEntry("Microsoft.WindowsCamera", 5);
        Func<MicUsageEntry, bool> isOwn = e => MicConsent.DecodeNonPackagedKey(e.AppKey) == @"C:\EasyVoice\EasyVoice.App.exe";
        Assert.False(MicConsent.AnyActive(Array.Empty<MicUsageEntry>()));
        // The only open entry is excluded, so nothing counts as active.
        Assert.False(MicConsent.AnyActive(new[] { own, closed }, isOwn));
        // A copy of closed with its stop time reset is open and not excluded, so the result turns
        // true.
        Assert.True(MicConsent.AnyActive(new[] { own, closed, closed with { LastUsedTimeStop = 0 } }, isOwn));
    }
}
