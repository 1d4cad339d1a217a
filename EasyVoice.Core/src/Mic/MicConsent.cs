namespace EasyVoice.Core.Mic;

/// <summary>Pure consent-store parsing/classification, split out so it is unit-testable without a
/// real registry.</summary>
public static class MicConsent
{
    /// <summary>An open entry has a 0 stop timestamp.</summary>
    public static bool IsActive(long lastUsedTimeStop) => lastUsedTimeStop == 0L;
    /// <summary>
    /// Active means the app still holds the microphone, since its stop time is not yet recorded.
    /// </summary>
    public static bool IsActive(MicUsageEntry entry) => IsActive(entry.LastUsedTimeStop);

    /// <summary>NonPackaged `#`-escaping → `\` to recover the exe path.</summary>
    public static string DecodeNonPackagedKey(string appKey) =>
        string.IsNullOrEmpty(appKey) ? appKey : appKey.Replace('#', '\\');

    /// <summary>
    /// Returns false for an empty sequence; exclude lets the caller skip entries, such as this
    /// app's own.
    /// </summary>
    public static bool AnyActive(IEnumerable<MicUsageEntry> entries, Func<MicUsageEntry, bool>? exclude = null)
    {
        foreach (var e in entries)
        {
            if (exclude != null && exclude(e)) continue;
            if (IsActive(e)) return true;
        }
        return false;
    }
}
