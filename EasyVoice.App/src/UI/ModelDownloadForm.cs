/*
 * Runs one model download inside a modal dialog. The download starts when the form is first shown,
 * and progress reports update the bar and status text. The form closes itself with OK, Cancel or
 * Abort depending on how the await ended. A single cancellation source is shared by the Cancel
 * button and by closing the window, and the caller reads Result after ShowDialog returns OK.
 */
using EasyVoice.Core.Models;

namespace EasyVoice.App.UI;

/// <summary>
/// Отдельное окно прогресса скачивания/распаковки модели.
/// После завершения результат в <see cref="Result"/>.
/// Чистый UI-слой: вся работа с сетью/диском в <see cref="ModelDownloader"/>.
/// </summary>
public sealed class ModelDownloadForm : Form
{
    private readonly ModelSpec _spec;
    private readonly string _modelsDir;
    private readonly ProgressBar _bar;
    private readonly Label _status;
    private readonly Button _cancel;
    private readonly CancellationTokenSource _cts = new();

    public ModelDownloadResult? Result { get; private set; }
    public string? ResultPath => Result?.Path;

    public ModelDownloadForm(ModelSpec spec, string modelsDir)
    {
        _spec = spec;
        _modelsDir = modelsDir;

        Text = "Загрузка модели";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(420, 130);

        var nameLabel = new Label { Left = 16, Top = 14, Width = 388, Height = 22, Text = _spec.DisplayName, Font = new Font("Segoe UI", 10f, FontStyle.Bold) };
        _bar = new ProgressBar { Left = 16, Top = 48, Width = 388, Height = 22, Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30 };
        _status = new Label { Left = 16, Top = 76, Width = 388, Height = 20, Text = "Подготовка…" };
        _cancel = new Button { Text = "Отмена", Width = 90, Left = 314, Top = 98 };
        // The button is disabled so cancellation is requested once; the form closes only when the
        // awaited download ends with OperationCanceledException.
        _cancel.Click += (_, _) => { _cancel.Enabled = false; _status.Text = "Отмена…"; _cts.Cancel(); };

        Controls.Add(nameLabel);
        Controls.Add(_bar);
        Controls.Add(_status);
        Controls.Add(_cancel);

        Shown += OnShown;
        // Closing from the title bar also cancels the token. If the caller has disposed the form
        // by the time the download ends, CloseWith and Report return without touching it.
        FormClosing += (_, _) => _cts.Cancel();
    }

    private async void OnShown(object? sender, EventArgs e)
    {
        // Progress captures the UI synchronization context here, so Report runs on the UI thread.
        var progress = new Progress<ModelProgress>(Report);
        try
        {
            var downloader = new ModelDownloader(null);
            Result = await downloader.DownloadAsync(_spec, _modelsDir, progress, _cts.Token);
            CloseWith(DialogResult.OK);
        }
        catch (OperationCanceledException)
        {
            CloseWith(DialogResult.Cancel);
        }
        catch (Exception ex)
        {
            // The message box is skipped once the form is disposed; Abort, like Cancel, makes the
            // caller discard the download.
            if (!IsDisposed)
                MessageBox.Show($"Не удалось загрузить модель:\n{ex.Message}", "EasyVoice", MessageBoxButtons.OK, MessageBoxIcon.Error);
            CloseWith(DialogResult.Abort);
        }
    }

    private void Report(ModelProgress p)
    {
        if (IsDisposed) return;
        switch (p.Phase)
        {
            case ModelPhase.Downloading:
                // Without a known fraction the bar stays in marquee mode; a fraction of 0.374
                // switches it to continuous and sets 37.
                if (p.Fraction is double f)
                {
                    _bar.Style = ProgressBarStyle.Continuous;
                    _bar.Value = (int)Math.Round(f * 100);
                }
                _status.Text = $"Загрузка: {p.Message}";
                break;
            case ModelPhase.Extracting:
                _bar.Style = ProgressBarStyle.Marquee;
                _status.Text = p.Message;
                break;
            case ModelPhase.Done:
                _bar.Style = ProgressBarStyle.Continuous;
                _bar.Value = 100;
                _status.Text = p.Message;
                break;
        }
    }

    private void CloseWith(DialogResult result)
    {
        if (IsDisposed) return;
        DialogResult = result;
        Close();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _cts.Dispose();
        base.Dispose(disposing);
    }
}
