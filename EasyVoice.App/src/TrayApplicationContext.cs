/*
 * Wires the app together at startup: one loaded settings object is shared by the dictation
 * controller, the engine factory and every menu handler, which change it and persist it through
 * Save. Tray click and hotkey toggle dictation, while controller and microphone-monitor events
 * update the tray. Models arrive either through a modal dialog or through a thread-pool timer that
 * checks daily. Both paths end by recording model state, pointing settings at the new path and
 * saving.
 */
using EasyVoice.App.Dictation;
using EasyVoice.App.Input;
using EasyVoice.App.Mic;
using EasyVoice.App.Permission;
using EasyVoice.App.Speech;
using EasyVoice.App.Tray;
using EasyVoice.App.UI;
using EasyVoice.Core.Models;
using EasyVoice.Core.Settings;
using EasyVoice.Core.Speech;
using Microsoft.Win32;

namespace EasyVoice.App;

/// <summary>
/// Приложение-контекст: сборка из слоёв. Никакой UI над активным экраном — только трей+меню.
/// </summary>
public sealed class TrayApplicationContext : ApplicationContext
{
    /// <summary>
    /// Per-user autostart lives under this HKCU Run key; the value name doubles as the title of
    /// every balloon.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "EasyVoice";

    private readonly string _settingsPath = SettingsStore.DefaultPath;
    private readonly AppSettings _settings;
    // Модели — рядом с файлом настроек.
    private readonly string _modelsDir = Path.Combine(Path.GetDirectoryName(SettingsStore.DefaultPath)!, "models");

    private readonly TextInjector _injector = new();
    private readonly MicMonitor _mic = new();
    private readonly HotkeyManager _hotkeys = new();
    private readonly DictationController _dictation;

    private readonly ContextMenuStrip _menu = new();
    private readonly TrayController _tray;

    private readonly ModelUpdateService _updates;
    private readonly System.Threading.Timer _updateTimer;
    /// <summary>
    /// Set for the duration of one auto-update run, so a timer tick arriving while a check or
    /// download is still in progress returns at once.
    /// </summary>
    private volatile bool _autoUpdateBusy;

    private ToolStripMenuItem? _interceptItem;
    private ToolStripMenuItem? _autostartItem;
    private ToolStripMenuItem? _skipPermItem;
    private ToolStripMenuItem? _autoUpdateItem;
    private ToolStripMenuItem? _voskItem;
    private ToolStripMenuItem? _whisperItem;
    private ToolStripMenuItem? _winhItem;

    public TrayApplicationContext()
    {
        _settings = SettingsStore.Load(_settingsPath);
        // The factory receives the engine kind from the controller and builds the engine from the
        // same settings object the menu edits.
        _dictation = new DictationController(_settings, _injector,
            kind => SpeechEngineFactory.Create(kind, _settings));

        _updates = new ModelUpdateService(_modelsDir);
        // Created disarmed, with infinite due time and period; StartAutoUpdate arms it and
        // OnToggleAutoUpdate disarms it. Its callback runs on a thread-pool thread.
        _updateTimer = new System.Threading.Timer(_ => RunAutoUpdate(), null, Timeout.Infinite, Timeout.Infinite);

        // BuildMenu must run first because TrayController attaches the finished menu strip to the
        // icon.
        BuildMenu();
        _tray = new TrayController(_menu);
        _tray.ToggleRequested += () => _dictation.Toggle();

        _dictation.ActiveChanged += on => _tray.SetDictating(on);
        _dictation.Error += msg => _tray.ShowBalloon(RunValueName, msg);

        // Зелёный/красный — реальный, честный захват микрофона другим приложением (без записи аудио).
        _mic.MicUsageChanged += inUse => _tray.SetMicInUse(inUse);
        _hotkeys.Pressed += () => _dictation.Toggle();

        // Проверяем/просим разрешение перехвата микрофона.
        PermissionBootstrap.CheckAndPrompt(_settings);

        // If registration fails the app keeps running, and dictation can still be toggled by
        // left-clicking the tray icon.
        if (!_hotkeys.Register(_settings.Hotkey))
            _tray.ShowBalloon(RunValueName, $"Не удалось назначить горячую клавишу {_settings.Hotkey.Describe()} — возможно, она занята.");

        _mic.SetEnabled(_settings.InterceptControlEnabled);
        ApplyAutostart(_settings.AutoStart);
        if (_settings.AutoUpdateModels)
            StartAutoUpdate();
    }

    // ---------------- menu ----------------

    private void BuildMenu()
    {
        var hkItem = new ToolStripMenuItem("Задать горячую клавишу…", null, (_, _) => OnSetHotkey());
        // CheckOnClick flips Checked before the Click handler runs, so each toggle handler reads
        // the new value straight from its item.
        _interceptItem = new ToolStripMenuItem("Контроль перехвата доступа", null, (_, _) => OnToggleIntercept())
        { Checked = _settings.InterceptControlEnabled, CheckOnClick = true };

        var engineMenu = new ToolStripMenuItem("Движок распознавания");
        _voskItem = new ToolStripMenuItem("Vosk (офлайн)", null, (_, _) => SetEngine(SpeechEngineKind.Vosk));
        _whisperItem = new ToolStripMenuItem("Whisper (локально)", null, (_, _) => SetEngine(SpeechEngineKind.Whisper));
        _winhItem = new ToolStripMenuItem("Win+H (встроенная)", null, (_, _) => SetEngine(SpeechEngineKind.WindowsVoiceTyping));
        // Engine items are not CheckOnClick; UpdateEngineChecks checks the one matching
        // settings.Engine.
        engineMenu.DropDownItems.AddRange(new ToolStripItem[] { _voskItem, _whisperItem, _winhItem });

        var modelsMenu = new ToolStripMenuItem("Модели");
        // One download item is added per catalog entry, and each lambda captures its own spec
        // because the foreach variable is fresh per iteration.
        foreach (ModelSpec spec in ModelCatalog.All)
        {
            var item = new ToolStripMenuItem($"Скачать: {spec.DisplayName}");
            item.Click += (_, _) => DownloadModelInteractive(spec);
            modelsMenu.DropDownItems.Add(item);
        }
        var checkNow = new ToolStripMenuItem("Проверить обновления", null, (_, _) => OnCheckUpdates());
        modelsMenu.DropDownItems.Add(new ToolStripSeparator());
        modelsMenu.DropDownItems.Add(checkNow);

        _autoUpdateItem = new ToolStripMenuItem("Автообновление моделей", null, (_, _) => OnToggleAutoUpdate())
        { Checked = _settings.AutoUpdateModels, CheckOnClick = true };
        modelsMenu.DropDownItems.Add(_autoUpdateItem);

        _autostartItem = new ToolStripMenuItem("Запускать при старте Windows", null, (_, _) => OnToggleAutostart())
        { Checked = _settings.AutoStart, CheckOnClick = true };

        _skipPermItem = new ToolStripMenuItem("Не проверять разрешение микрофона", null, (_, _) => OnToggleSkipPerm())
        { Checked = _settings.SkipMicPermissionCheck, CheckOnClick = true };

        var exitItem = new ToolStripMenuItem("Выключить", null, (_, _) => OnExit());

        _menu.Items.AddRange(new ToolStripItem[]
        {
            hkItem,
            _interceptItem,
            engineMenu,
            modelsMenu,
            new ToolStripSeparator(),
            _autostartItem,
            _skipPermItem,
            new ToolStripSeparator(),
            exitItem
        });
        UpdateEngineChecks();
    }

    private void UpdateEngineChecks()
    {
        _voskItem!.Checked = _settings.Engine == SpeechEngineKind.Vosk;
        _whisperItem!.Checked = _settings.Engine == SpeechEngineKind.Whisper;
        _winhItem!.Checked = _settings.Engine == SpeechEngineKind.WindowsVoiceTyping;
    }

    private void SetEngine(SpeechEngineKind kind)
    {
        // A running session is stopped before the engine kind changes and started again
        // afterwards, so no session runs across the switch.
        bool wasActive = _dictation.IsActive;
        if (wasActive) _dictation.Stop();
        _settings.Engine = kind;
        UpdateEngineChecks();
        Save();
        if (wasActive) _dictation.Start();
    }

    // ---------------- models ----------------

    /// <summary>Интерактивная загрузка модели (прогресс в диалоге).</summary>
    private void DownloadModelInteractive(ModelSpec spec)
    {
        using var dlg = new ModelDownloadForm(spec, _modelsDir);
        if (dlg.ShowDialog() != DialogResult.OK || dlg.Result is null) return;

        // Record writes the model state file, ApplyModelPath points the engine setting at the new
        // folder, and Save persists settings; an automatic download ends with the same three
        // steps.
        _updates.Record(spec, dlg.Result);
        ApplyModelPath(spec.Engine, dlg.Result.Path);
        Save();
        _tray.ShowBalloon(RunValueName, $"Модель готова: {spec.DisplayName}");
    }

    private void ApplyModelPath(SpeechEngineKind engine, string path)
    {
        // WindowsVoiceTyping and any other kind have no model path, so they fall through
        // untouched.
        switch (engine)
        {
            case SpeechEngineKind.Vosk: _settings.VoskModelPath = path; break;
            case SpeechEngineKind.Whisper: _settings.WhisperModelPath = path; break;
        }
    }

    private async void OnCheckUpdates()
    {
        _tray.ShowBalloon(RunValueName, "Проверяю обновления моделей…");
        IReadOnlyList<ModelSpec> updates;
        // The await resumes on the UI thread, which is why message boxes and the download dialog
        // below can be shown directly.
        try { updates = await _updates.FindUpdatesAsync(CancellationToken.None); }
        catch { _tray.ShowBalloon(RunValueName, "Не удалось проверить обновления."); return; }

        if (updates.Count == 0) { _tray.ShowBalloon(RunValueName, "Все модели актуальны."); return; }

        // Each outdated model gets its own Yes/No prompt and, on Yes, its own modal download
        // before the next one is asked about.
        foreach (ModelSpec spec in updates)
        {
            var ask = MessageBox.Show(
                $"Доступно обновление модели:\n{spec.DisplayName}\n\nСкачать сейчас?",
                RunValueName, MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            if (ask == DialogResult.Yes) DownloadModelInteractive(spec);
        }
    }

    private void OnToggleAutoUpdate()
    {
        _settings.AutoUpdateModels = _autoUpdateItem!.Checked;
        Save();
        // Disabling only disarms the timer; a run already in progress finishes its downloads.
        if (_settings.AutoUpdateModels) StartAutoUpdate(); else _updateTimer.Change(Timeout.Infinite, Timeout.Infinite);
    }

    private void StartAutoUpdate()
    {
        // Первая проверка через 20 с после старта (не мешаем запуску), далее раз в сутки.
        _updateTimer.Change(TimeSpan.FromSeconds(20), TimeSpan.FromHours(24));
    }

    /// <summary>Фоновый тик: проверить и, при наличии обновления, скачать без вопросов.</summary>
    private async void RunAutoUpdate()
    {
        if (_autoUpdateBusy) return;
        _autoUpdateBusy = true;
        try
        {
            // With no synchronization context these awaits resume on thread-pool threads, so
            // settings changes and balloons are posted to the UI thread through the tray.
            IReadOnlyList<ModelSpec> updates = await _updates.FindUpdatesAsync(CancellationToken.None);
            // Any failure ends the whole run. With two updates pending, an exception on the first
            // leaves the second for the next daily tick.
            foreach (ModelSpec spec in updates)
            {
                _tray.Post(() => _tray.ShowBalloon(RunValueName, $"Загружаю обновление: {spec.DisplayName}…"));
                // DownloadAsync has already recorded the model state, so only the settings path
                // and the save remain for the UI thread.
                ModelDownloadResult result = await _updates.DownloadAsync(spec, CancellationToken.None);
                _tray.Post(() =>
                {
                    ApplyModelPath(spec.Engine, result.Path);
                    Save();
                    _tray.ShowBalloon(RunValueName, $"Модель обновлена: {spec.DisplayName}");
                });
            }
        }
        catch { /* тихо: сбой обновления не должен ломать приложение */ }
        finally { _autoUpdateBusy = false; }
    }

    private void OnSetHotkey()
    {
        // The dialog starts with the current combination, so pressing OK without pressing a key
        // keeps it.
        using var dialog = new HotkeyDialog(_settings.Hotkey);
        if (dialog.ShowDialog() != DialogResult.OK) return;
        _settings.Hotkey = dialog.Result;
        Save();
        // The new combination is saved even when registration fails, so it is tried again at the
        // next start.
        if (!_hotkeys.Register(_settings.Hotkey))
            _tray.ShowBalloon(RunValueName, $"Комбинация {_settings.Hotkey.Describe()} занята другой программой.");
    }

    private void OnToggleIntercept()
    {
        _settings.InterceptControlEnabled = _interceptItem!.Checked;
        _mic.SetEnabled(_settings.InterceptControlEnabled);
        Save();
    }

    private void OnToggleAutostart()
    {
        _settings.AutoStart = _autostartItem!.Checked;
        ApplyAutostart(_settings.AutoStart);
        Save();
    }

    private void OnToggleSkipPerm()
    {
        _settings.SkipMicPermissionCheck = _skipPermItem!.Checked;
        Save();
    }

    private static void ApplyAutostart(bool on)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            if (key is null) return;
            // The path is quoted so that an install folder with spaces still launches; turning
            // autostart off deletes the value and ignores it being absent.
            if (on) key.SetValue(RunValueName, $"\"{Application.ExecutablePath}\"");
            else key.DeleteValue(RunValueName, throwOnMissingValue: false);
        }
        catch { /* best-effort */ }
    }

    private void Save()
    {
        // A failed write is swallowed, and the in-memory settings keep the change for this
        // session.
        try { SettingsStore.Save(_settingsPath, _settings); }
        catch { /* best-effort */ }
    }

    /// <summary>
    /// Ends the message loop; Application.Run then returns and its caller disposes the context.
    /// </summary>
    private void OnExit() => ExitThread();

    // ---------------- lifetime ----------------

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timer goes first so no new auto-update tick starts during teardown; the menu is
            // disposed after the tray icon that references it.
            _updateTimer.Dispose();
            _dictation.Dispose();
            _mic.Dispose();
            _hotkeys.Dispose();
            _tray.Dispose();
            _menu.Dispose();
        }
        base.Dispose(disposing);
    }
}
