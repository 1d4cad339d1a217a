/*
 * Drives ModelDownloader against FakeServer, an in-process HttpMessageHandler that hands every
 * request to a delegate, so no network is used. Three cases are covered: a single-file model
 * replacing an older copy, a zip model extracted over a stale folder, and a download cancelled
 * mid-stream. Each checks the final folder contents and the returned validators. Each also checks
 * the sequence of progress phases, which Phases records with consecutive repeats collapsed.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using EasyVoice.Core.Models;
using EasyVoice.Core.Speech;

namespace EasyVoice.Tests;

/// <summary>Answers every request of an HttpClient in process.</summary>
internal sealed class FakeServer : HttpMessageHandler
{
    private readonly Func<HttpRequestMessage, HttpResponseMessage> _respond;

    private FakeServer(Func<HttpRequestMessage, HttpResponseMessage> respond) => _respond = respond;

    public static HttpClient Client(Func<HttpRequestMessage, HttpResponseMessage> respond) => new(new FakeServer(respond));

    /// <summary>
    /// Gives the same body, the ETag "v1" and the given Last-Modified for any request, whatever its
    /// method.
    /// </summary>
    public static HttpClient Serving(byte[] body, DateTimeOffset lastModified) => Client(_ =>
    {
        var resp = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) };
        resp.Headers.ETag = new System.Net.Http.Headers.EntityTagHeaderValue("\"v1\"");
        resp.Content.Headers.LastModified = lastModified;
        return resp;
    });

    /// <summary>
    /// The cancellation token is not observed here, so any cancellation must be detected by the
    /// downloader itself.
    /// </summary>
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
        Task.FromResult(_respond(request));
}

public sealed class DownloaderTests
{
    /// <summary>
    /// Keeps one entry per run of equal consecutive phases, so many Downloading reports appear
    /// once; OnReport lets a test act on each report.
    /// </summary>
    private sealed class Phases : IProgress<ModelProgress>
    {
        public readonly List<ModelPhase> Seen = new();
        public Action? OnReport;

        public void Report(ModelProgress value)
        {
            if (Seen.Count == 0 || Seen[^1] != value.Phase) Seen.Add(value.Phase);
            OnReport?.Invoke();
        }
    }

    /// <summary>
    /// A fixed UTC instant, so the expected Last-Modified can be built with the same "O" format.
    /// </summary>
    private static readonly DateTimeOffset Modified = new(2026, 3, 4, 5, 6, 7, TimeSpan.Zero);

    [Fact]
    public async Task AFileModelReplacesTheEarlierCopyAndReportsItsValidators()
    {
        string dir = CoreTests.NewTempDir();
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "ggml-base.bin"), "old");
        // 200,000 bytes cycling through 0 to 255, so any reordering or truncation fails the byte
        // comparison.
        byte[] body = Enumerable.Range(0, 200_000).Select(i => (byte)i).ToArray();
        var spec = new ModelSpec(SpeechEngineKind.Whisper, "w", "http://models.test/ggml-base.bin", false, "ggml-base.bin", "1");
        var phases = new Phases();

        ModelDownloadResult result = await new ModelDownloader(FakeServer.Serving(body, Modified)).DownloadAsync(spec, dir, phases, CancellationToken.None);

        Assert.Equal(Path.Combine(dir, "ggml-base.bin"), result.Path);
        Assert.Equal(body, File.ReadAllBytes(result.Path));
        Assert.Equal(("1", "\"v1\"", Modified.ToString("O"), (long?)body.Length), (result.Version, result.ETag, result.LastModified, result.Size));
        Assert.Equal("Downloading Done", string.Join(" ", phases.Seen));
        // Only the final file may remain: the old copy is replaced and no temporary file is left.
        Assert.Single(Directory.GetFileSystemEntries(dir));
    }

    [Fact]
    public async Task AnArchiveModelIsExtractedIntoItsTargetFolder()
    {
        string dir = CoreTests.NewTempDir();
        Directory.CreateDirectory(Path.Combine(dir, "vosk-model-small-ru-0.22"));
        // A stale file in the target folder must be gone after extraction, showing the folder is
        // replaced rather than merged.
        File.WriteAllText(Path.Combine(dir, "vosk-model-small-ru-0.22", "old.txt"), "old");
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        using (var writer = new StreamWriter(archive.CreateEntry("vosk-model-small-ru-0.22/conf/model.conf").Open()))
            writer.Write("--sample-frequency=16000");
        var spec = new ModelSpec(SpeechEngineKind.Vosk, "v", "http://models.test/vosk-model-small-ru-0.22.zip", true, "vosk-model-small-ru-0.22", "0.22");
        var phases = new Phases();

        ModelDownloadResult result = await new ModelDownloader(FakeServer.Serving(zip.ToArray(), Modified)).DownloadAsync(spec, dir, phases, CancellationToken.None);

        Assert.Equal(Path.Combine(dir, "vosk-model-small-ru-0.22"), result.Path);
        Assert.Equal("--sample-frequency=16000", File.ReadAllText(Path.Combine(result.Path, "conf", "model.conf")));
        Assert.False(File.Exists(Path.Combine(result.Path, "old.txt")));
        Assert.Equal("Downloading Extracting Done", string.Join(" ", phases.Seen));
        // The single entry is the extracted folder; the downloaded archive is not left beside it.
        Assert.Single(Directory.GetFileSystemEntries(dir));
    }

    [Fact]
    public async Task ACancelledDownloadLeavesNothingBehind()
    {
        string dir = CoreTests.NewTempDir();
        var spec = new ModelSpec(SpeechEngineKind.Whisper, "w", "http://models.test/ggml-base.bin", false, "ggml-base.bin", "1");
        using var cts = new CancellationTokenSource();
        // The first progress report cancels the token, so cancellation lands during the transfer.
        var phases = new Phases { OnReport = cts.Cancel };

        // ThrowsAnyAsync also accepts derived types such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            new ModelDownloader(FakeServer.Serving(new byte[300_000], Modified)).DownloadAsync(spec, dir, phases, cts.Token));

        // The folder must exist yet hold no partial file.
        Assert.Empty(Directory.GetFileSystemEntries(dir));
    }
}
