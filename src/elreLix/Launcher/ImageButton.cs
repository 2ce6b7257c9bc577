/*
 * A button drawn entirely from two pictures of the launcher's art: the hover picture while the
 * mouse is over it, the normal one otherwise. It takes the normal picture's size. While disabled
 * it shows the normal picture dimmed and raises no Click.
 */
namespace elreLix.Launcher;

internal sealed class ImageButton : Control
{
    private readonly Image _normal;
    private readonly Image _hover;
    private bool _over;

    public ImageButton(string normal, string hover)
    {
        _normal = Art.Load(normal);
        _hover = Art.Load(hover);
        Size = _normal.Size;
        // Double buffering keeps the inherited transparency-key back colour from flashing through
        // between the background fill and the picture.
        DoubleBuffered = true;
    }

    protected override void OnMouseEnter(EventArgs e) { _over = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _over = false; Invalidate(); base.OnMouseLeave(e); }
    // Mono delivers no MouseLeave to a disabled control, so a START clicked and left while
    // disabled would keep its hover picture once enabled again.
    protected override void OnEnabledChanged(EventArgs e) { _over = false; base.OnEnabledChanged(e); }

    // Input does not reach a disabled window on Windows, but Click is guarded here as well so the
    // rule does not depend on the platform's message handling.
    protected override void OnClick(EventArgs e) { if (Enabled) base.OnClick(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Drawn into the client rectangle rather than at a point, so a picture's stored DPI cannot
        // rescale it.
        e.Graphics.DrawImage(Enabled && _over ? _hover : _normal, ClientRectangle);
        if (Enabled) return;
        // An opaque picture under a translucent dark fill stays opaque, so no pixel can turn into
        // the window's transparency key the way a faded picture over the key colour could.
        using var shade = new SolidBrush(Color.FromArgb(160, 15, 15, 18));
        e.Graphics.FillRectangle(shade, ClientRectangle);
    }
}
