namespace EasyVoice.Core.Models;

/// <summary>
/// What a finished download hands its callers; LastModified is in round-trip "O" format.
/// </summary>
public sealed record ModelDownloadResult(
    string Version,
    string Path,
    string? ETag,
    string? LastModified,
    long? Size,
    DateTime DownloadedUtc);
