/*
 * The two news views of the launcher window. NewsPanel draws the feed's entries, title over date,
 * straight onto the window's art and reports which one was clicked. NewsDetail covers the whole
 * window with a dimmed picture of it and one entry's full text, until the window hides it.
 */
using System.Drawing.Imaging;

namespace elreLix.Launcher;

internal sealed class NewsPanel : Control
{
    private const int RowHeight = 40;
    private readonly Font _titleFont = new("Verdana", 9f, FontStyle.Bold);
    private IReadOnlyList<NewsItem> _items = [];

    public event Action<NewsItem>? ItemClicked;

    public NewsPanel()
    {
        // A transparent back colour paints the window's art behind the list.
        SetStyle(ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        ForeColor = Color.White;
        Font = new Font("Verdana", 8f);
        DoubleBuffered = true;
    }

    public void SetItems(IReadOnlyList<NewsItem> items) { _items = items; Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Rows below the panel's bottom edge are clipped away.
        for (var i = 0; i < _items.Count; i++)
        {
            var top = i * RowHeight;
            TextRenderer.DrawText(e.Graphics, _items[i].Title, _titleFont, new Rectangle(0, top + 4, Width, 18), ForeColor, TextFormatFlags.EndEllipsis);
            TextRenderer.DrawText(e.Graphics, _items[i].Date, Font, new Rectangle(0, top + 22, Width, 16), Color.Silver, TextFormatFlags.EndEllipsis);
        }
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        var row = e.Y / RowHeight;
        if (row < _items.Count) ItemClicked?.Invoke(_items[row]);
    }
}

internal sealed class NewsDetail : Control
{
    private readonly Font _titleFont = new("Verdana", 14f, FontStyle.Bold);
    private NewsItem? _item;
    private Bitmap? _background;

    public NewsDetail()
    {
        // The window adds this control above all others, so it stays hidden until an entry opens.
        Visible = false;
        ForeColor = Color.White;
        Font = new Font("Verdana", 10f);
        DoubleBuffered = true;
    }

    public void Show(NewsItem item, Bitmap background, Color key)
    {
        // The window hands over a new picture each time, so the previous one is no longer needed.
        _background?.Dispose();
        _background = background;
        // Key-coloured pixels become see-through and the back colour fills them with the key again,
        // so the dimming in OnPaint leaves the window's transparent parts transparent.
        _background.MakeTransparent(key);
        BackColor = key;
        _item = item;
        Show();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // A third of each colour channel keeps the art recognisable and the white text readable.
        using var dim = new ImageAttributes();
        dim.SetColorMatrix(new ColorMatrix { Matrix00 = 0.33f, Matrix11 = 0.33f, Matrix22 = 0.33f });
        e.Graphics.DrawImage(_background!, ClientRectangle, 0, 0, _background!.Width, _background.Height, GraphicsUnit.Pixel, dim);
        var area = Rectangle.Inflate(ClientRectangle, -48, -48);
        TextRenderer.DrawText(e.Graphics, _item!.Title, _titleFont, area with { Height = 28 }, ForeColor, TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(e.Graphics, _item.Date, Font, new Rectangle(area.X, area.Y + 30, area.Width, 20), Color.Silver, TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(e.Graphics, _item.Text, Font, Rectangle.FromLTRB(area.X, area.Y + 60, area.Right, area.Bottom), ForeColor, TextFormatFlags.WordBreak);
    }
}
