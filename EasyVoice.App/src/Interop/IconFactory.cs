/*
 * Draws a microphone scaled to a square of the given size and turns the bitmap into an Icon. The
 * capsule is filled, while the holder arc, stand and base are stroked with a pen whose width grows
 * with the size.
 */
using System.Drawing.Drawing2D;

namespace EasyVoice.App.Interop;

/// <summary>Рисует иконку трея — микрофон заданного цвета на прозрачном фоне.</summary>
internal static class IconFactory
{
    public static Icon CreateMicrophone(Color color, int size)
    {
        using var bmp = new Bitmap(size, size);
        using (Graphics g = Graphics.FromImage(bmp))
        using (var brush = new SolidBrush(color))
        using (var pen = new Pen(color, Math.Max(1f, size / 12f)))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            float s = size;
            // Капсула микрофона.
            float w = s * 0.38f, h = s * 0.55f, x = (s - w) / 2, y = s * 0.04f;
            using (var capsule = new GraphicsPath())
            {
                // Two half-circles of diameter w, the top one starting at y and the bottom one
                // ending at y + h, joined by CloseFigure. At size 32 this gives w = 12.16, h =
                // 17.6, x = 9.92 and y = 1.28.
                capsule.AddArc(x, y, w, w, 180, 180);
                capsule.AddArc(x, y + h - w, w, w, 0, 180);
                capsule.CloseFigure();
                g.FillPath(brush, capsule);
            }
            // Держатель, стойка и основание.
            g.DrawArc(pen, s * 0.2f, s * 0.2f, s * 0.6f, s * 0.5f, 0, 180);
            g.DrawLine(pen, s / 2, s * 0.7f, s / 2, s * 0.88f);
            g.DrawLine(pen, s * 0.3f, s * 0.9f, s * 0.7f, s * 0.9f);
        }
        return Icon.FromHandle(bmp.GetHicon());
    }
}
