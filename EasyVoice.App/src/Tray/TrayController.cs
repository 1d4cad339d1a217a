/*
 * Owns the tray icon, its two microphone icons and a blink timer, and moves every state change
 * onto the thread that built it. Callers on any thread report microphone use, dictation state or a
 * balloon message, and each goes through RunUi, which posts to the UI thread when needed.
 * Microphone use starts a 500 ms timer that swaps the red and green icons, and the tooltip
 * combines both flags.
 */
using Color = System.Drawing.Color;
using Icon = System.Drawing.Icon;
using EasyVoice.App.Interop;

namespace EasyVoice.App.Tray;

/// <summary>
/// Иконка в трее (микрофон) + контекстное меню.
/// Цвет отражает РЕАЛЬНОЕ состояние захвата микрофона другим приложением:
///   зелёный — никто не использует; красный + моргание — используется.
/// Это честный статус (фон из MicMonitor), а не оценка попыток активации.
/// </summary>
public sealed class TrayController : IDisposable
{
    private readonly NotifyIcon _icon;
    private readonly System.Windows.Forms.Timer _blink;
    private readonly Icon _green;
    private readonly Icon _red;
    private bool _micInUse;
    private bool _showRed;
    private bool _dictating;

    public event Action? ToggleRequested;

    public TrayController(ContextMenuStrip menu)
    {
        // Reading Handle creates the marshal control's window on the constructing thread, so
        // InvokeRequired later reports true for background callers; without it RunUi would run
        // their actions inline on the wrong thread.
        _ = _marshal.Handle;
        _green = IconFactory.CreateMicrophone(Color.LimeGreen, 32);
        _red = IconFactory.CreateMicrophone(Color.Red, 32);

        _icon = new NotifyIcon
        {
            Icon = _green,
            Visible = true,
            Text = "EasyVoice — ожидание",
            ContextMenuStrip = menu
        };
        _icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) ToggleRequested?.Invoke(); };

        _blink = new System.Windows.Forms.Timer { Interval = 500 };
        _blink.Tick += (_, _) =>
        {
            _showRed = !_showRed;
            _icon.Icon = _showRed ? _red : _green;
        };
    }

    /// <summary>Состояние микрофона от MicMonitor: true — другое приложение держит его.</summary>
    public void SetMicInUse(bool inUse)
    {
        RunUi(() =>
        {
            // Repeated reports of the same state return here, so the blink timer is not restarted
            // and its phase is kept.
            if (_micInUse == inUse) return;
            _micInUse = inUse;
            if (inUse)
            {
                _showRed = true;
                _icon.Icon = _red;
                _blink.Start();
            }
            else
            {
                _blink.Stop();
                _icon.Icon = _green;
            }
            UpdateTooltip();
        });
    }

    /// <summary>Индикатор активной диктовки (режим подтверждения).</summary>
    public void SetDictating(bool on)
    {
        RunUi(() =>
        {
            _dictating = on;
            UpdateTooltip();
        });
    }

    public void ShowBalloon(string title, string text)
    {
        RunUi(() =>
        {
            _icon.BalloonTipTitle = title;
            _icon.BalloonTipText = text;
            _icon.ShowBalloonTip(4000);
        });
    }

    private void UpdateTooltip()
    {
        string status = _dictating ? "EasyVoice — диктовка включена" : "EasyVoice — ожидание";
        if (_micInUse) status += " • микрофон используется";
        _icon.Text = status.Length > 63 ? status[..63] : status; // лимит NotifyIcon.Text
    }

    /// <summary>Выполнить действие в контексте UI (вызов из фоновых потоков).</summary>
    public void Post(Action action) => RunUi(action);

    private readonly System.Windows.Forms.Control _marshal = new();

    private void RunUi(Action action)
    {
        // Until the handle exists, or when already on the UI thread, the action runs
        // synchronously; otherwise BeginInvoke queues it and returns without waiting.
        if (_marshal.IsHandleCreated && _marshal.InvokeRequired)
            _marshal.BeginInvoke(action);
        else
            action();
    }

    public void Dispose()
    {
        // The timer is stopped before the icons are disposed, so a late tick cannot assign a
        // disposed icon.
        _blink.Stop();
        _blink.Dispose();
        _icon.Visible = false;
        _icon.Dispose();
        _green.Dispose();
        _red.Dispose();
        _marshal.Dispose();
    }
}
