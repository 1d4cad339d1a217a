/*
 * Records one key combination for the hotkey. Result starts as the current combination. With
 * KeyPreview on, every non-modifier key pressed anywhere in the form replaces it and refreshes the
 * label, so the last press wins. OK closes with that Result; Cancel leaves the caller to ignore
 * it.
 */
using EasyVoice.Core.Settings;

namespace EasyVoice.App.UI;

/// <summary>
/// Диалог переназначения горячей клавиши: захват произвольной комбинации.
/// Чистый UI, никакой логики распознавания.
/// </summary>
public sealed class HotkeyDialog : Form
{
    public HotkeySpec Result { get; private set; }

    private readonly Label _combo;

    public HotkeyDialog(HotkeySpec current)
    {
        Result = current;
        Text = "Задать горячую клавишу";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(360, 150);
        KeyPreview = true;

        var hint = new Label
        {
            Dock = DockStyle.Top,
            Height = 28,
            TextAlign = ContentAlignment.MiddleCenter,
            Text = "Нажмите нужную комбинацию…"
        };
        _combo = new Label
        {
            Dock = DockStyle.Top,
            Height = 66,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 13f, FontStyle.Bold),
            Text = current.Describe()
        };

        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Width = 90, Left = 160, Top = 110 };
        var cancel = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel, Width = 90, Left = 258, Top = 110 };
        // Both labels dock to the top, and the one added later docks first, so the hint sits above
        // the combination.
        Controls.Add(_combo);
        Controls.Add(hint);
        Controls.Add(ok);
        Controls.Add(cancel);
        AcceptButton = ok;
        CancelButton = cancel;

        KeyDown += OnKeyDown;
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        Keys key = e.KeyCode;

        // Модификаторы сами по себе не считаются целевой клавишей.
        if (key is Keys.ControlKey or Keys.ShiftKey or Keys.Menu or Keys.LWin or Keys.RWin)
            return;

        // The Windows keys are skipped as targets but never recorded as a modifier, so a Win
        // combination is stored without Win.
        HotkeyModifiers mods = HotkeyModifiers.None;
        if (e.Control) mods |= HotkeyModifiers.Control;
        if (e.Alt) mods |= HotkeyModifiers.Alt;
        if (e.Shift) mods |= HotkeyModifiers.Shift;

        // KeyCode carries no modifier bits, so the cast gives the plain virtual-key code;
        // Ctrl+Alt+F9 becomes Control|Alt with F9's code and the name "F9".
        Result = new HotkeySpec(mods, (uint)key, key.ToString());
        _combo.Text = Result.Describe();
        e.SuppressKeyPress = true;
        e.Handled = true;
    }
}
