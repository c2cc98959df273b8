using System;
using System.Drawing;
using System.Windows.Forms;

namespace VfcNxt;

/// <summary>
/// One queue row for its Item: name, details, status and, while converting, progress. The remove
/// mark raises RemoveRequested unless Busy; a failed card raises DetailsRequested when clicked, a
/// done card offers Play and Show.
/// </summary>
internal sealed class FileCard : DrawnControl
{
    private bool _busy;

    public FileCard(VideoItem item)
    {
        Item = item;
    }

    public event EventHandler RemoveRequested;
    public event EventHandler DetailsRequested;
    public event EventHandler PlayRequested;
    public event EventHandler OpenRequested;

    public VideoItem Item { get; }

    public bool Busy
    {
        get => _busy;
        set
        {
            _busy = value;
            Invalidate();
        }
    }

    private bool IsDone => Item.State == VideoItemState.Done;

    private Rectangle RemoveBounds => new(Width - S(40f), S(12f), S(26f), S(26f));
    private Rectangle ShowBounds => new(Width - S(76f), Height - S(34f), S(60f), S(24f));
    private Rectangle PlayBounds => new(Width - S(140f), Height - S(34f), S(58f), S(24f));

    private Color StatusColor
    {
        get
        {
            switch (Item.State)
            {
                case VideoItemState.Done: return Theme.Success;
                case VideoItemState.Failed: return Theme.Danger;
                case VideoItemState.Canceled: return Theme.Warning;
                case VideoItemState.Analyzing:
                case VideoItemState.Converting: return Theme.Accent;
                default: return Theme.TextMuted;
            }
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var onControl = (!_busy && RemoveBounds.Contains(e.Location)) ||
                        (IsDone && (PlayBounds.Contains(e.Location) || ShowBounds.Contains(e.Location)));
        Cursor = onControl || Item.State == VideoItemState.Failed ? Cursors.Hand : Cursors.Default;
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        if (RemoveBounds.Contains(e.Location))
        {
            if (!_busy)
            {
                RemoveRequested?.Invoke(this, EventArgs.Empty);
            }
        }
        else if (IsDone && PlayBounds.Contains(e.Location))
        {
            PlayRequested?.Invoke(this, EventArgs.Empty);
        }
        else if (IsDone && ShowBounds.Contains(e.Location))
        {
            OpenRequested?.Invoke(this, EventArgs.Empty);
        }
        else if (Item.State == VideoItemState.Failed)
        {
            DetailsRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var failed = Item.State == VideoItemState.Failed;
        FillRounded(g, Inset(ClientRectangle), S(11f), Theme.Surface, failed ? Color.FromArgb(245, 190, 190) : Hover ? Color.FromArgb(196, 211, 235) : Theme.Border);

        var badge = new Rectangle(S(14f), (Height - S(44f)) / 2, S(44f), S(44f));
        FillRounded(g, badge, S(9f), failed ? Color.FromArgb(254, 236, 236) : Theme.AccentSoft, Color.Empty);
        var extension = string.IsNullOrEmpty(Item.Extension) ? "FILE" : Item.Extension.TrimStart('.').ToUpperInvariant();
        using (var badgeFont = Theme.Semibold(extension.Length > 4 ? 6.5f : 7.5f))
        {
            DrawText(g, extension, badgeFont, badge, failed ? Theme.Danger : Theme.AccentDark, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        }

        var left = badge.Right + S(14f);
        var statusWidth = S(96f);
        var textWidth = Math.Max(S(40f), Width - left - statusWidth - S(48f));
        using (var nameFont = Theme.Semibold(9.5f))
        {
            DrawText(g, Item.FileName, nameFont, new Rectangle(left, S(14f), textWidth, S(22f)), Theme.TextPrimary, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        }

        using var font = Theme.Font(8.5f);
        var subWidth = IsDone ? Math.Max(S(40f), PlayBounds.Left - left - S(8f)) : Width - left - S(48f);
        DrawText(g, Item.SubText, font, new Rectangle(left, S(38f), subWidth, S(20f)), failed ? Theme.Danger : Theme.TextSecondary, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);

        using (var statusFont = Theme.Semibold(8.5f))
        {
            DrawText(g, Item.StatusText, statusFont, new Rectangle(RemoveBounds.Left - S(8f) - statusWidth, RemoveBounds.Top, statusWidth, RemoveBounds.Height), StatusColor, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        }

        var removeInk = _busy ? Theme.Border : Theme.TextMuted;
        using (var pen = new Pen(removeInk, Math.Max(1.5f, S(1.6f))))
        {
            var c = RemoveBounds;
            var d = S(5f);
            g.DrawLine(pen, c.X + c.Width / 2 - d, c.Y + c.Height / 2 - d, c.X + c.Width / 2 + d, c.Y + c.Height / 2 + d);
            g.DrawLine(pen, c.X + c.Width / 2 + d, c.Y + c.Height / 2 - d, c.X + c.Width / 2 - d, c.Y + c.Height / 2 + d);
        }

        if (Item.State == VideoItemState.Converting || Item.State == VideoItemState.Analyzing)
        {
            var track = new RectangleF(left, Height - S(18f), Width - left - S(22f), S(5f));
            FillRounded(g, track, track.Height / 2, Theme.Border, Color.Empty);
            if (Item.Progress > 0)
            {
                var bar = new RectangleF(track.X, track.Y, Math.Max(track.Height, track.Width * Math.Min(100, Item.Progress) / 100f), track.Height);
                FillRounded(g, bar, track.Height / 2, Theme.Accent, Color.Empty);
            }
        }

        if (IsDone)
        {
            DrawAction(g, PlayBounds, "Play", font);
            DrawAction(g, ShowBounds, "Show", font);
        }
    }

    private static void DrawAction(Graphics g, Rectangle bounds, string text, Font font)
    {
        FillRounded(g, bounds, S(6f), Theme.AccentSoft, Color.Empty);
        DrawText(g, text, font, bounds, Theme.AccentDark, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
    }
}
