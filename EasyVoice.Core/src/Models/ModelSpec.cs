/*
 * Immutable description of one model per speech engine, covering its URL, archive flag, target
 * name and version.
 */
using EasyVoice.Core.Speech;

namespace EasyVoice.Core.Models;

public sealed record ModelSpec(
    SpeechEngineKind Engine,
    string DisplayName,
    string Url,
    bool IsArchive,
    string TargetName,
    string Version);
