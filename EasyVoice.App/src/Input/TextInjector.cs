using EasyVoice.App.Interop;

namespace EasyVoice.App.Input;

/// <summary>Печатает текст в окно с фокусом: по символу Unicode — нажатие и отпускание.</summary>
public sealed class TextInjector
{
    public void Type(string text)
    {
        var inputs = new List<NativeMethods.INPUT>(text.Length * 2);
        foreach (char c in text)
        {
            inputs.Add(NativeMethods.Key(0, c, NativeMethods.KEYEVENTF_UNICODE));
            inputs.Add(NativeMethods.Key(0, c, NativeMethods.KEYEVENTF_UNICODE | NativeMethods.KEYEVENTF_KEYUP));
        }
        if (inputs.Count > 0) NativeMethods.Send(inputs.ToArray());
    }
}
