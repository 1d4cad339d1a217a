/*
 * Polls the microphone consent entries in the current user's registry once a second on a
 * thread-pool timer, and raises MicUsageChanged only when the in-use answer differs from the last
 * one. ReadEntries flattens packaged apps and NonPackaged executables into MicUsageEntry values,
 * and MicConsent.AnyActive decides while skipping this executable's own entry. SetEnabled starts
 * or stops the timer; disabling resets the last state and always reports false. The timer object
 * also serves as the lock that guards _lastInUse.
 */
using EasyVoice.Core.Mic;
using Microsoft.Win32;

namespace EasyVoice.App.Mic;

/// <summary>
/// Раз в секунду читает ConsentStore микрофона и сообщает, держит ли его другое приложение.
/// Звук не записывается — только отметки Windows о доступе.
/// </summary>
public sealed class MicMonitor : IDisposable
{
    public const string ConsentKey = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone";

    private readonly System.Threading.Timer _timer;
    private bool? _lastInUse;

    public event Action<bool>? MicUsageChanged;

    public MicMonitor()
    {
        // Created stopped, so nothing polls until SetEnabled(true).
        _timer = new System.Threading.Timer(_ => Poll(), null, Timeout.Infinite, Timeout.Infinite);
    }

    public void SetEnabled(bool enabled)
    {
        lock (_timer)
        {
            if (enabled)
            {
                // A due time of 0 polls at once, then every 1000 ms.
                _timer.Change(0, 1000);
                return;
            }
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
            // After a disable, a poll that finds the microphone free reports nothing, while one
            // that finds it in use reports true.
            _lastInUse = false;
        }
        // Raised outside the lock, so a slow handler does not hold up polls or SetEnabled.
        MicUsageChanged?.Invoke(false);
    }

    private void Poll()
    {
        bool inUse;
        try { inUse = MicConsent.AnyActive(ReadEntries(), IsOwnEntry); }
        catch { return; }
        lock (_timer)
        {
            if (_lastInUse == inUse) return;
            _lastInUse = inUse;
        }
        MicUsageChanged?.Invoke(inUse);
    }

    private static bool IsOwnEntry(MicUsageEntry e) =>
        string.Equals(MicConsent.DecodeNonPackagedKey(e.AppKey), Application.ExecutablePath, StringComparison.OrdinalIgnoreCase);

    private static List<MicUsageEntry> ReadEntries()
    {
        var entries = new List<MicUsageEntry>();
        using RegistryKey? root = Registry.CurrentUser.OpenSubKey(ConsentKey);
        if (root is null) return entries;
        foreach (string app in root.GetSubKeyNames())
        {
            using RegistryKey? key = root.OpenSubKey(app);
            if (key is null) continue;
            // NonPackaged has one more level, with a subkey per executable. Those subkey names are
            // the keys IsOwnEntry decodes.
            if (string.Equals(app, "NonPackaged", StringComparison.OrdinalIgnoreCase))
            {
                foreach (string exe in key.GetSubKeyNames())
                {
                    using RegistryKey? sub = key.OpenSubKey(exe);
                    Add(entries, exe, sub);
                }
            }
            else Add(entries, app, key);
        }
        return entries;
    }

    private static void Add(List<MicUsageEntry> entries, string appKey, RegistryKey? key)
    {
        // A key without LastUsedTimeStop has never used the microphone.
        if (key?.GetValue("LastUsedTimeStop") is long stop) entries.Add(new MicUsageEntry(appKey, stop));
    }

    public void Dispose() => _timer.Dispose();
}
