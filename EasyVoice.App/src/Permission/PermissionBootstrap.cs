/*
 * At startup, unless the settings skip the check, reads the Value of the microphone consent key.
 * Only when it is Deny, in any letter case, does it ask whether to open the Windows microphone
 * privacy page. A missing key or value counts as not denied, and any exception is swallowed so
 * startup goes on.
 */
using System.Diagnostics;
using EasyVoice.App.Mic;
using EasyVoice.Core.Settings;
using Microsoft.Win32;

namespace EasyVoice.App.Permission;

/// <summary>
/// При старте: если доступ к микрофону запрещён в параметрах конфиденциальности Windows,
/// предложить открыть их.
/// </summary>
public static class PermissionBootstrap
{
    public static void CheckAndPrompt(AppSettings settings)
    {
        if (settings.SkipMicPermissionCheck) return;
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(MicMonitor.ConsentKey);
            if (!string.Equals(key?.GetValue("Value") as string, "Deny", StringComparison.OrdinalIgnoreCase)) return;
            var ask = MessageBox.Show(
                "Доступ к микрофону запрещён в параметрах конфиденциальности Windows.\n\nОткрыть параметры микрофона?",
                "EasyVoice", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (ask == DialogResult.Yes) Process.Start("ms-settings:privacy-microphone");
        }
        catch { /* best-effort */ }
    }
}
