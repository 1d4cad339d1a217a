/*
 * Streams a catalog model into a .part file beside its final name while reporting progress in
 * megabytes. An archive is then unzipped into a .extract folder that is moved into place; a plain
 * file is renamed into place. The earlier copy is deleted only after the download has finished,
 * just before the move, and the finally block deletes both temporary paths on every exit. The
 * result carries the ETag, Last-Modified and byte count for later update checks.
 */
using System.Globalization;
using System.IO.Compression;
using System.Net.Http;

namespace EasyVoice.Core.Models;

/// <summary>
/// Downloads a catalog model into the models folder: a file as is, an archive unpacked into a
/// folder. The earlier copy is replaced only once the new one is complete.
/// </summary>
public sealed class ModelDownloader
{
    /// <summary>
    /// Russian formatting puts a comma in the megabyte figures, as in 1,5.
    /// </summary>
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");
    private readonly HttpClient _http;

    public ModelDownloader(HttpClient? http)
    {
        // A client passed in is used as it is; only the default client gets the infinite timeout
        // and the user agent.
        _http = http ?? CreateDefaultClient();
    }

    private static HttpClient CreateDefaultClient()
    {
        // Models are hundreds of megabytes, so no timeout cuts a slow download short.
        var client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(ModelUpdateChecker.UserAgent);
        return client;
    }

    public async Task<ModelDownloadResult> DownloadAsync(
        ModelSpec spec, string modelsDir, IProgress<ModelProgress>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(modelsDir);
        string target = Path.Combine(modelsDir, spec.TargetName);
        string part = target + ".part";
        string extractDir = target + ".extract";
        try
        {
            using HttpResponseMessage resp = await _http.GetAsync(spec.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            // Content-Length may be absent, in which case total is null and progress shows only
            // the amount received.
            long? total = resp.Content.Headers.ContentLength;
            long received = 0;
            using (Stream src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (FileStream dst = File.Create(part))
            {
                var buffer = new byte[81920];
                int n;
                while ((n = await src.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    await dst.WriteAsync(buffer, 0, n, ct).ConfigureAwait(false);
                    received += n;
                    // With 5242880 of 52428800 bytes received, the text reads 5,0 из 50,0 МБ.
                    string done = total is long t ? $"{Megabytes(received)} из {Megabytes(t)} МБ" : $"{Megabytes(received)} МБ";
                    progress?.Report(new ModelProgress(ModelPhase.Downloading, received, total, done));
                }
            }

            if (spec.IsArchive)
            {
                progress?.Report(new ModelProgress(ModelPhase.Extracting, received, total, "Распаковка…"));
                // A folder left over from an earlier run is removed first, since
                // ExtractToDirectory fails on files that already exist.
                Remove(extractDir);
                ZipFile.ExtractToDirectory(part, extractDir);
                // An archive holding one top folder is unpacked without it.
                string[] dirs = Directory.GetDirectories(extractDir);
                // An archive holding only a vosk-model-small-ru-0.22 folder moves that inner
                // folder to target. A top-level file or a second folder moves the whole extract
                // folder instead.
                string root = dirs.Length == 1 && Directory.GetFiles(extractDir).Length == 0 ? dirs[0] : extractDir;
                // The last cancellation point before the old copy is deleted; after it the swap
                // runs to the end.
                ct.ThrowIfCancellationRequested();
                Remove(target);
                Directory.Move(root, target);
            }
            else
            {
                ct.ThrowIfCancellationRequested();
                Remove(target);
                File.Move(part, target);
            }

            progress?.Report(new ModelProgress(ModelPhase.Done, received, total, "Готово"));
            // Size is the byte count actually received, not Content-Length, and Last-Modified is
            // kept as a round-trip string.
            return new ModelDownloadResult(spec.Version, target, resp.Headers.ETag?.Tag,
                resp.Content.Headers.LastModified?.ToString("O"), received, DateTime.UtcNow);
        }
        finally
        {
            // Partial files go whether the download failed, was cancelled or succeeded.
            Remove(part);
            Remove(extractDir);
        }
    }

    private static string Megabytes(long bytes) => (bytes / 1048576d).ToString("0.0", Ru);

    private static void Remove(string path)
    {
        // Deletes a folder or a file at path, and does nothing if neither exists.
        if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
        else if (File.Exists(path)) File.Delete(path);
    }
}
