/*
 * The launcher's progress bar: a dark track of its own fixed size, filled from the left by the
 * share Value gives, a fraction from 0 to 1. Setting Value repaints it.
 */
namespace elreLix.Launcher;

internal sealed class ProgressBar25 : Control
{
    private double _value;

    public ProgressBar25()
    {
        // 398 is the content column's width; 25 high fits between the status line and the button
        // row, since MainForm only places the bar.
        Size = new Size(398, 25);
        // Own colours rather than inherited ones, since the form's back colour is its
        // transparency key.
        BackColor = Color.FromArgb(15, 15, 18);
        ForeColor = Color.FromArgb(214, 168, 64);
        DoubleBuffered = true;
    }

    public double Value { get => _value; set { _value = value; Invalidate(); } }

    protected override void OnPaint(PaintEventArgs e)
    {
        using var fill = new SolidBrush(ForeColor);
        e.Graphics.FillRectangle(fill, 0, 0, (float)(Width * _value), Height);
    }
}
