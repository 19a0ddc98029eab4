/*
 * Paints a five-bar activity indicator: varied bar heights while Moving is true and flat 4-pixel
 * bars otherwise, in a light or a dark colour scheme. The owner animates it by changing Frame and
 * invalidating.
 */
namespace KantanBroadcast;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

internal sealed class LevelMeter : Control
{
    public bool Moving { get; set; }
    /// <summary>
    /// Rotation offset into the height table; setting it does not repaint, so the caller must call
    /// Invalidate.
    /// </summary>
    public int Frame { get; set; }
    private bool darkMode;
    public bool DarkMode
    {
        get { return darkMode; }
        set { darkMode=value; BackColor=value?Color.FromArgb(48,56,64):Color.FromArgb(218,235,250); Invalidate(); }
    }
    public LevelMeter() { DoubleBuffered=true; BackColor=Color.FromArgb(218,235,250); }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
        int[] heights=Moving? new[]{10,22,15,26,13} : new[]{4,4,4,4,4};
        using var bar=new SolidBrush(darkMode?Color.FromArgb(111,183,230):Color.FromArgb(31,83,125));
        for (int i=0;i<heights.Length;i++)
        {
            // Example: with Frame 1, bar 0 takes height 22 and bar 4 takes height 10.
            int h=heights[(i+Frame)%heights.Length];
            // Each bar is 6 pixels wide and 10 pixels apart starting at x 5, centred vertically.
            e.Graphics.FillRectangle(bar,5+i*10,(Height-h)/2,6,h);
        }
    }
}
