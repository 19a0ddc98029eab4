/*
 * Draws an image scaled by one uniform ratio and lets the user draw or erase freehand strokes over
 * it. Stroke points are stored as fractions from 0 to 1 of the drawn image rectangle, so the ink
 * stays aligned when the control is resized. ImageRect is the single mapping used for painting and
 * for turning mouse positions into fractions. Mouse down starts a stroke, mouse move appends
 * points, and mouse up ends the stroke and raises InkChanged, which erase, undo and clear also
 * raise when they change anything.
 */
namespace KantanBroadcast;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>
/// 0 is the left or top edge and 1 the right or bottom edge of the drawn image.
/// </summary>
public sealed class InkPointData { public float x { get; set; } public float y { get; set; } }
/// <summary>
/// width is a fraction of the drawn image width; color is a packed ARGB value, and 0 is drawn as
/// black.
/// </summary>
public sealed class InkStrokeData { public List<InkPointData> points { get; set; } public float width { get; set; } public int color { get; set; } }

/// <summary>画像の実アスペクト比に合わせて手書きを表示するコントロール</summary>
public sealed class InkViewer : PictureBox
{
    public List<InkStrokeData> Strokes { get; set; }
    public InkMode Mode { get; set; }
    public Color InkColor { get; set; }
    /// <summary>
    /// When true the image hugs the top of the control instead of being centred vertically;
    /// horizontal centring applies either way.
    /// </summary>
    public bool AlignImageTop { get; set; } = true;
    public Action InkChanged;
    /// <summary>
    /// Stroke being drawn while the left button is held; null between strokes.
    /// </summary>
    private InkStrokeData active;
    public InkViewer() { Strokes=new List<InkStrokeData>(); InkColor=Color.Black; DoubleBuffered=true; SizeMode=PictureBoxSizeMode.Zoom; }
    private RectangleF ImageRect()
    {
        if (Image==null||ClientSize.Width<1||ClientSize.Height<1) return RectangleF.Empty;
        // Example: a 400x300 client with an 800x400 image gives ratio min(0.5, 0.75)=0.5, so the
        // image is drawn at 400x200 at x 0, with y 0 when top-aligned or y 50 when centred.
        float ratio=Math.Min(ClientSize.Width/(float)Image.Width, ClientSize.Height/(float)Image.Height);
        float w=Image.Width*ratio,h=Image.Height*ratio;
        return new RectangleF((ClientSize.Width-w)/2,AlignImageTop?0:(ClientSize.Height-h)/2,w,h);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        // Paints the image itself into ImageRect instead of calling base.OnPaint, so the image and
        // the ink share one rectangle.
        e.Graphics.Clear(BackColor); var r=ImageRect();
        if (Image==null||r.IsEmpty) return;
        e.Graphics.InterpolationMode=InterpolationMode.HighQualityBicubic; e.Graphics.DrawImage(Image,r);
        e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
        foreach (var stroke in Strokes) DrawStroke(e.Graphics,r,stroke);
    }
    private void DrawStroke(Graphics g,RectangleF r,InkStrokeData stroke)
    {
        if (stroke==null||stroke.points==null||stroke.points.Count==0) return;
        // Pen width follows the drawn size: the default 0.004 on a 500-pixel-wide image gives 2
        // pixels, and the Math.Max floor keeps it at 1.5 pixels or more.
        float w=Math.Max(1.5F,r.Width*(stroke.width>0?stroke.width:.004F));
        using var pen=new Pen(Color.FromArgb(stroke.color==0?Color.Black.ToArgb():stroke.color),w)
            {StartCap=LineCap.Round,EndCap=LineCap.Round,LineJoin=LineJoin.Round};
        // A tap leaves one point, which is drawn as a tiny ellipse; the pen width makes it a
        // visible dot.
        if (stroke.points.Count==1)
        {
            var p=stroke.points[0]; g.DrawEllipse(pen,r.Left+p.x*r.Width,r.Top+p.y*r.Height,1,1); return;
        }
        var points=new PointF[stroke.points.Count];
        for (int i=0;i<points.Length;i++) points[i]=new PointF(r.Left+stroke.points[i].x*r.Width,r.Top+stroke.points[i].y*r.Height);
        // Two points are joined by a straight line; three or more are drawn as a cardinal spline
        // with tension 0.35, which smooths corners while staying near the samples.
        if (points.Length==2) g.DrawLine(pen,points[0],points[1]); else g.DrawCurve(pen,points,.35F);
    }
    private InkPointData Normalize(Point p)
    {
        // Returns null outside the drawn image, so a stroke cannot start there and moves outside
        // the image are skipped; otherwise the result is clamped to 0 through 1.
        var r=ImageRect(); if (r.IsEmpty||!r.Contains(p)) return null;
        return new InkPointData{x=Math.Max(0,Math.Min(1,(p.X-r.Left)/r.Width)),y=Math.Max(0,Math.Min(1,(p.Y-r.Top)/r.Height))};
    }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button!=MouseButtons.Left||Mode==InkMode.Off) return;
        if (Mode==InkMode.Eraser) { EraseAt(e.Location); return; }
        var p=Normalize(e.Location); if (p==null) return;
        // A new stroke takes the default width fraction and the current InkColor. It joins Strokes
        // at once, so it paints while it is being drawn.
        active=new InkStrokeData{points=new List<InkPointData>{p},width=.004F,color=InkColor.ToArgb()}; Strokes.Add(active);
        // Capture keeps mouse events coming to this control while the button is held, even when
        // the pointer leaves it.
        Capture=true; Invalidate();
    }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (e.Button!=MouseButtons.Left) return;
        // In eraser mode, dragging keeps erasing on every move.
        if (Mode==InkMode.Eraser) { EraseAt(e.Location); return; }
        if (active==null) return;
        var p=Normalize(e.Location); if (p==null) return;
        var last=active.points[active.points.Count-1];
        // A point is dropped when its summed x and y distance from the last point is under 0.0006,
        // which is 0.6 pixel on a 1000-pixel-wide image.
        if (Math.Abs(last.x-p.x)+Math.Abs(last.y-p.y)>=.0006F) { active.points.Add(p); Invalidate(); }
    }
    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Only a stroke in progress raises InkChanged here; EraseAt has already raised it for
        // eraser changes.
        if (active!=null) { active=null; Capture=false; if (InkChanged!=null) InkChanged(); }
    }
    private void EraseAt(Point point)
    {
        var p=Normalize(point); if (p==null) return; bool changed=false;
        // Walks backwards so RemoveAt does not shift entries that are still to be checked.
        for (int i=Strokes.Count-1;i>=0;i--)
        {
            var stroke=Strokes[i]; if (stroke.points==null) continue;
            // A whole stroke is removed if any of its sample points is within 0.025 of the pointer
            // in fractional units, about 10 pixels on a 400-pixel-wide image. Because x and y are
            // separate fractions, the reach differs between the axes on non-square images.
            bool hit=stroke.points.Exists(q=>Math.Sqrt((q.x-p.x)*(q.x-p.x)+(q.y-p.y)*(q.y-p.y))<.025);
            if (hit) { Strokes.RemoveAt(i); changed=true; }
        }
        if (changed) { Invalidate(); if (InkChanged!=null) InkChanged(); }
    }
    /// <summary>
    /// Removes the last stroke in the list, which is the most recent one drawn with the mouse.
    /// </summary>
    public void UndoInk() { if (Strokes.Count>0) { Strokes.RemoveAt(Strokes.Count-1); Invalidate(); if (InkChanged!=null) InkChanged(); } }
    public void ClearInk() { if (Strokes.Count>0) { Strokes.Clear(); Invalidate(); if (InkChanged!=null) InkChanged(); } }
}
