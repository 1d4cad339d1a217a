/*
 * Compares a catalog model spec with the recorded install to report an UpdateStatus. CheckAsync
 * settles missing files and version differences locally. Only when the versions match does it send
 * an HTTP HEAD request to the catalog URL. Decide then compares the stored ETag, then
 * Last-Modified, then size against the response headers, using the first pair present on both
 * sides. A failed or non-success request yields Unknown.
 */
using System.Net.Http;

namespace EasyVoice.Core.Models;

public enum UpdateStatus { NotInstalled, UpToDate, UpdateAvailable, Unknown }

/// <summary>Checks whether a catalog model differs from what is installed.</summary>
public sealed class ModelUpdateChecker
{
    /// <summary>Shared with <see cref="ModelDownloader"/>'s own client.</summary>
    internal const string UserAgent = "EasyVoice/1.0";

    /// <summary>
    /// Either injected or created with a 30-second timeout and the shared user agent, and reused
    /// for each HEAD request.
    /// </summary>
    private readonly HttpClient _http;

    public ModelUpdateChecker(HttpClient? http = null)
    {
        _http = http ?? CreateDefaultClient();
    }

    private static HttpClient CreateDefaultClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
        return client;
    }

    public async Task<UpdateStatus> CheckAsync(ModelSpec spec, InstalledModelInfo? installed, CancellationToken ct)
    {
        // An archive model is installed as a directory, a single-file model as a file.
        bool exists = installed != null && ModelExists(installed.Path, spec.IsArchive);
        if (installed == null || !exists ||
            !string.Equals(installed.Version, spec.Version, StringComparison.OrdinalIgnoreCase))
        {
            // Skips the network when the answer is already NotInstalled or UpdateAvailable.
            return Decide(installed, spec.Version, exists, null);
        }
        RemoteValidators? remote = await TryHeadAsync(spec.Url, ct).ConfigureAwait(false);
        return Decide(installed, spec.Version, exists, remote);
    }

    /// <summary>
    /// Decide update status. Identical catalog version is NEVER auto-UpdateAvailable — only version
    /// changes (or a changed remote validator) mark an update. Same version + matching validators
    /// = UpToDate; absent validators = Unknown.
    /// </summary>
    public static UpdateStatus Decide(
        InstalledModelInfo? installed, string catalogVersion, bool modelExists, RemoteValidators? remote)
    {
        if (installed == null || !modelExists) return UpdateStatus.NotInstalled;
        if (!string.Equals(installed.Version, catalogVersion, StringComparison.OrdinalIgnoreCase))
            return UpdateStatus.UpdateAvailable;
        if (remote == null) return UpdateStatus.Unknown;

        // Example: a stored ETag "a" against a remote "b" gives UpdateAvailable even if
        // Last-Modified matches, because the first comparable validator decides.
        if (installed.ETag != null && remote.Value.ETag != null)
            return string.Equals(installed.ETag, remote.Value.ETag, StringComparison.Ordinal)
                ? UpdateStatus.UpToDate : UpdateStatus.UpdateAvailable;
        if (installed.LastModified != null && remote.Value.LastModified != null)
            return string.Equals(installed.LastModified, remote.Value.LastModified, StringComparison.Ordinal)
                ? UpdateStatus.UpToDate : UpdateStatus.UpdateAvailable;
        if (installed.Size != null && remote.Value.Size != null)
            return installed.Size == remote.Value.Size ? UpdateStatus.UpToDate : UpdateStatus.UpdateAvailable;
        // Reached when no validator is present on both sides, e.g. only the install has an ETag
        // and only the remote has a size.
        return UpdateStatus.Unknown;
    }

    private static bool ModelExists(string path, bool isArchive) =>
        isArchive ? Directory.Exists(path) : File.Exists(path);

    private async Task<RemoteValidators?> TryHeadAsync(string url, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Head, url);
            using HttpResponseMessage resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            string? etag = resp.Headers.ETag?.Tag;
            DateTimeOffset? lm = resp.Content.Headers.LastModified;
            // Last-Modified is formatted with the round-trip "O" pattern before the ordinal
            // comparison in Decide.
            return new RemoteValidators(etag, lm?.ToString("O"), resp.Content.Headers.ContentLength);
        }
        catch
        {
            // Timeouts, network errors and cancellation all become null, which Decide reports as
            // Unknown.
            return null;
        }
    }
}
