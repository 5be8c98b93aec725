/*
 * A progress bar that fills to Percent and draws its Text on the left with a remaining-time
 * estimate on the right.
 */
using System.Diagnostics;
using System.Windows.Forms;

namespace UsbAuswerfen;

internal sealed class WorkProgress : Control
{
    /// <summary>
    /// Expected in 0..100; assigning it does not repaint, so the new value shows on the next paint.
    /// </summary>
    internal int Percent;
    /// <summary>
    /// Timing starts when the control is created, so the estimate covers all time since then.
    /// </summary>
    internal readonly Stopwatch Elapsed = Stopwatch.StartNew();

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(SystemColors.ControlLight);
        e.Graphics.FillRectangle(Brushes.LightSteelBlue, 0, 0, Width * Percent / 100, Height);
        // Remaining seconds extrapolate the elapsed rate; e.g. 30 s at 25% gives 30*75/25 = 90 s.
        // At 0% or below no estimate is shown.
        double? total = Percent <= 0 ? null : Elapsed.Elapsed.TotalSeconds * (100 - Percent) / Percent;
        string time = total == null
            ? $"{Percent}% | ETA: {RuntimeSafety.T("wird ermittelt", "estimating")} | {RuntimeSafety.T("Ende", "End")}: -"
            : $"{Percent}% | ETA: {total:0}s | {DateTime.Now.AddSeconds(total.Value):HH:mm:ss}";
        // The time text gets its measured width plus 16; the label takes the rest and ends with an
        // ellipsis if too long.
        int timeWidth = TextRenderer.MeasureText(time, Font).Width + 16;
        TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(4, 0, Math.Max(0, Width - timeWidth - 8), Height),
            ForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(e.Graphics, time, Font, new Rectangle(Width - timeWidth, 0, timeWidth, Height),
            ForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
    }
}
