/*
 * Tests of the window parts as they are drawn: ImageButton's hover picture and disabled state,
 * and ProgressBar25's filled share. Mouse events are raised through the protected On* methods,
 * as WinForms input would, and the result is read from DrawToBitmap.
 */
using System.Reflection;
using elreLix.Launcher;

namespace Launcher.Tests;

// Windows Forms under Mono wants one window-making test at a time.
[Collection("Windows Forms")]
public class WindowPartsTests
{
    internal static void Raise(Control control, string method, EventArgs? args = null) =>
        control.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(control, [args ?? EventArgs.Empty]);

    private static Color Pixel(Control control, int x, int y)
    {
        using var image = new Bitmap(control.Width, control.Height);
        control.DrawToBitmap(image, new Rectangle(Point.Empty, control.Size));
        return image.GetPixel(x, y);
    }

    private static int Argb(string art) => ((Bitmap)Art.Load(art)).GetPixel(0, 0).ToArgb();

    [Fact]
    public void ImageButtonShowsTheHoverPictureOnlyWhileTheMouseIsOverIt()
    {
        using var button = new ImageButton("start.png", "start-hover.png");
        Assert.NotEqual(Argb("start.png"), Argb("start-hover.png"));
        Raise(button, "OnMouseEnter");
        Assert.Equal(Argb("start-hover.png"), Pixel(button, 5, 5).ToArgb());
        Raise(button, "OnMouseLeave");
        Assert.Equal(Argb("start.png"), Pixel(button, 5, 5).ToArgb());
    }

    [Fact]
    public void DisabledImageButtonLooksDisabledAndRaisesNoClick()
    {
        using var button = new ImageButton("start.png", "start-hover.png");
        var clicks = 0;
        button.Click += (_, _) => clicks++;
        button.Enabled = false;
        Raise(button, "OnClick");
        Assert.Equal(0, clicks);
        Assert.NotEqual(Argb("start.png"), Pixel(button, 5, 5).ToArgb());
        button.Enabled = true;
        Raise(button, "OnClick");
        Assert.Equal(1, clicks);
    }

    [Fact]
    public void ProgressBarFillsTheShareItIsGiven()
    {
        using var bar = new ProgressBar25 { Value = 0.25 };
        var edge = bar.Width / 4;
        Assert.Equal(bar.ForeColor.ToArgb(), Pixel(bar, edge - 2, bar.Height / 2).ToArgb());
        Assert.Equal(bar.BackColor.ToArgb(), Pixel(bar, edge + 2, bar.Height / 2).ToArgb());
    }
}
