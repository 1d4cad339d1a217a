using EasyVoice.Core.Speech;

namespace EasyVoice.Core.Models;

/// <summary>
/// One installed model as ModelStateStore persists it; ETag, LastModified and Size are the
/// validators ModelUpdateChecker compares on the next check.
/// </summary>
public sealed record InstalledModelInfo(
    SpeechEngineKind Engine,
    string Version,
    string Path,
    string Url,
    string? ETag,
    string? LastModified,
    long? Size,
    DateTime DownloadedUtc);
