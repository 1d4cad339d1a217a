/*
 * Immutable value pairing an app key with a last-used stop time.
 */
namespace EasyVoice.Core.Mic;

public readonly record struct MicUsageEntry(string AppKey, long LastUsedTimeStop);
