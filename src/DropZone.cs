using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace VfcNxt;

/// <summary>
/// The drop target. Tall, it fills the empty queue column; short, it is the strip above the
/// queue. A click asks for the Open dialog through BrowseRequested.
/// </summary>
internal sealed class DropZone : DrawnControl
{
    private bool _interactive = true;
    private bool _highlight;

    public DropZone()
    {
        Cursor = Cursors.Hand;
    }

    public event EventHandler BrowseRequested;

    public void SetInteractionEnabled(bool enabled)
    {
        _interactive = enabled;
        if (!enabled)
        {
            _highlight = false;
        }

        Cursor = enabled ? Cursors.Hand : Cursors.Default;
        Invalidate();
    }

    public void SetDropHighlight(bool highlight)
    {
        if (_highlight != highlight)
        {
            _highlight = highlight && _interactive;
            Invalidate();
        }
    }

    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        if (_interactive)
        {
            BrowseRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var active = _interactive && (_highlight || Hover);
        var fill = !_interactive ? Theme.FieldFill : active ? Theme.AccentSoft : Theme.Surface;
        var border = !_interactive ? Theme.Border : active ? Theme.Accent : Color.FromArgb(190, 203, 222);
        var r = Inset(ClientRectangle);
        FillRounded(g, r, S(14f), fill, Color.Empty);
        using (var path = RoundedPath(r, S(14f)))
        using (var pen = new Pen(border, Math.Max(1f, S(1.5f))) { DashStyle = DashStyle.Dash })
        {
            g.DrawPath(pen, path);
        }

        var title = _highlight ? "Release to add the videos" : "Drop video files or folders here";
        var hint = _interactive ? "or click to browse  ·  Ctrl+O" : "Adding files is paused while converting";
        var ink = _interactive ? Theme.TextPrimary : Theme.TextMuted;
        var iconColor = _interactive ? Theme.Accent : Theme.TextMuted;
        using var titleFont = Theme.Semibold(Height > S(160f) ? 12f : 10f);
        using var hintFont = Theme.Font(8.75f);

        if (Height > S(160f))
        {
            var size = S(56f);
            var top = Height / 2 - S(72f);
            var icon = new Rectangle((Width - size) / 2, top, size, size);
            DrawIcon(g, icon, iconColor, _interactive ? Theme.AccentSoft : Theme.Border);
            DrawText(g, title, titleFont, new Rectangle(0, icon.Bottom + S(16f), Width, S(28f)), ink, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
            DrawText(g, hint, hintFont, new Rectangle(0, icon.Bottom + S(46f), Width, S(22f)), Theme.TextSecondary, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
            DrawText(g, "MP4, MKV, MOV, AVI, WebM, WMV, MPEG, TS and many more", hintFont, new Rectangle(0, icon.Bottom + S(70f), Width, S(22f)), Theme.TextMuted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
            return;
        }

        var small = S(40f);
        var smallIcon = new Rectangle(S(22f), (Height - small) / 2, small, small);
        DrawIcon(g, smallIcon, iconColor, _interactive ? Theme.AccentSoft : Theme.Border);
        var left = smallIcon.Right + S(16f);
        DrawText(g, title, titleFont, new Rectangle(left, Height / 2 - S(22f), Width - left - S(16f), S(22f)), ink, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        DrawText(g, hint, hintFont, new Rectangle(left, Height / 2, Width - left - S(16f), S(20f)), Theme.TextSecondary, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
    }

    /// <summary>A round badge with an arrow pointing down into a tray.</summary>
    private static void DrawIcon(Graphics g, Rectangle r, Color ink, Color fill)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var brush = new SolidBrush(fill))
        {
            g.FillEllipse(brush, r);
        }

        using var pen = new Pen(ink, Math.Max(1.5f, r.Width / 20f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        float cx = r.X + r.Width / 2f, u = r.Width / 10f;
        g.DrawLine(pen, cx, r.Y + u * 2.6f, cx, r.Y + u * 6f);
        g.DrawLines(pen, new[] { new PointF(cx - u * 1.6f, r.Y + u * 4.5f), new PointF(cx, r.Y + u * 6f), new PointF(cx + u * 1.6f, r.Y + u * 4.5f) });
        g.DrawLines(pen, new[] { new PointF(cx - u * 3f, r.Y + u * 6f), new PointF(cx - u * 3f, r.Y + u * 7.4f), new PointF(cx + u * 3f, r.Y + u * 7.4f), new PointF(cx + u * 3f, r.Y + u * 6f) });
    }
}
