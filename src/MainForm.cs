/*
 * Main window of a desktop video converter. The constructor builds a header, a workspace and a
 * footer, and the Layout methods then place every control by hand in 96-DPI design pixels scaled
 * through U. Queued files live in _items, with one FileCard per item kept in step in _cards. The
 * chosen format, quality, resolution and optional output folder go to
 * VideoConversionEngine.ConvertAsync. Engine updates come back through a Progress callback into
 * ApplyUpdate, and the returned summary goes to FinishConversion. The _isConverting flag blocks
 * every action that would change the queue or the settings during a run, and _closing stops UI
 * updates once the window starts to close.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace VfcNxt;

internal sealed class MainForm : Form
{
    /// <summary>
    /// Queued items in queue order. Each entry gets exactly one FileCard in _cards when it is
    /// added, and RemoveItem and ClearQueue take items and cards out together.
    /// </summary>
    private readonly List<VideoItem> _items = new();
    /// <summary>
    /// Cards are matched to items by reference in RemoveItem and by VideoItem.Index in ApplyUpdate,
    /// not by their position in this list.
    /// </summary>
    private readonly List<FileCard> _cards = new();
    private readonly VideoConversionEngine _engine = new();
    private readonly ToolTip _toolTip = new();

    private readonly Panel _header = new();
    private readonly Panel _main = new();
    private readonly Panel _footer = new();
    private readonly LogoMark _logo = new();
    private readonly Label _titleLabel;
    private readonly Label _subtitleLabel;
    private readonly Pill _portablePill = new();
    private readonly SoftButton _aboutButton = new();
    private readonly DropZone _dropZone = new();
    private readonly FlowLayoutPanel _queue = new();
    private readonly Label _queueLabel;
    private readonly Label _queueCount;
    private readonly LinkLabel _clearLink;

    private readonly CardPanel _settings = new();
    private readonly Label _sectionConversion;
    private readonly Label _formatLabel;
    private readonly ComboBox _formatCombo = new();
    private readonly ComboArrow _formatArrow = new();
    private readonly Label _formatDescription;
    private readonly Label _qualityLabel;
    private readonly ComboBox _qualityCombo = new();
    private readonly ComboArrow _qualityArrow = new();
    private readonly Label _resolutionLabel;
    private readonly ComboBox _resolutionCombo = new();
    private readonly ComboArrow _resolutionArrow = new();
    private readonly Panel _divider = new();
    private readonly Label _sectionSave;
    private readonly CardPanel _pathBox = new();
    private readonly Label _outputPathLabel;
    private readonly SoftButton _browseFolder = new();
    private readonly LinkLabel _resetFolder;
    private readonly InfoNote _infoNote = new();
    private readonly Label _summaryLabel;
    private readonly AccentButton _convertButton = new();

    private readonly StatusDot _statusDot = new();
    private readonly Label _statusLabel;
    private readonly MiniProgressBar _overallBar = new();
    private readonly Label _progressLabel;
    private readonly LinkLabel _openFolderLink;

    /// <summary>
    /// Starts at the first format, which matches the SelectedIndex = 0 set on the format combo in
    /// the constructor.
    /// </summary>
    private VideoOutputFormat _format = VideoOutputFormats.All[0];
    /// <summary>
    /// Null until the first PopulateQualities call. That call then picks the preset at index 1 of
    /// VideoQualityPreset.All, because no preset matches null.
    /// </summary>
    private VideoQualityPreset _quality;
    private VideoResolution _resolution = VideoResolution.Default;
    private string _customOutputFolder;
    private string _lastOutputFolder;
    /// <summary>
    /// Source of VideoItem.Index. It only ever increases, and ClearQueue does not reset it, so an
    /// index stays unique for the life of the window even after items are removed.
    /// </summary>
    private int _nextIndex;
    private bool _initializing = true;
    /// <summary>
    /// Raised while PopulateQualities clears and refills the quality and resolution combos, so the
    /// SelectedIndexChanged events from that rebuild do not overwrite _quality and _resolution
    /// halfway through.
    /// </summary>
    private bool _updatingQualities;
    private bool _isConverting;
    /// <summary>
    /// Decides whether the overall bar and the percent label are shown. The value only takes effect
    /// when LayoutFooter runs, so each place that changes it then calls LayoutFooter.
    /// </summary>
    private bool _showOverall;
    /// <summary>
    /// Once true, the conversion result handling, the catch blocks and ApplyUpdate leave the UI
    /// alone.
    /// </summary>
    private volatile bool _closing;
    /// <summary>
    /// Exists only during a run. ConvertButton_Click creates it, and its finally block disposes it
    /// and sets it back to null.
    /// </summary>
    private CancellationTokenSource _cts;
    /// <summary>
    /// Kept so that MainForm_FormClosing can wait briefly for a running conversion; it is reset to
    /// null when the run ends.
    /// </summary>
    private Task<VideoConversionSummary> _activeTask;
    private readonly float _scale;

    /// <summary>
    /// Turns a 96-DPI design size into device pixels. For example, at 144 DPI the scale is 1.5, so
    /// U(28) gives 42 and U(46) gives 69.
    /// </summary>
    private int U(float designPixels)
    {
        return (int)Math.Round(designPixels * _scale);
    }

    public MainForm(string[] initialFiles = null)
    {
        // Graphics for the desktop window (handle zero), read once to get the screen's horizontal
        // DPI.
        using (var measure = Graphics.FromHwnd(IntPtr.Zero))
        {
            _scale = measure.DpiX / 96f;
        }

        // Falls back to 1:1 if the DPI reading gives a scale of zero or less, so U never gives
        // zero or negative sizes.
        if (_scale <= 0f)
        {
            _scale = 1f;
        }

        // Assigned before any control or font below is built.
        Theme.UiScale = _scale;

        // Tooltip timings are in milliseconds: a tip appears after 0.45 s and stays up to 15 s.
        _toolTip.AutoPopDelay = 15000;
        _toolTip.InitialDelay = 450;
        _toolTip.ReshowDelay = 120;
        _toolTip.ShowAlways = true;

        Text = "VFC NXT - Video File Converter";
        StartPosition = FormStartPosition.CenterScreen;
        // The design size is 1040x680. SizeFromClientSize adds the window frame, so the minimum of
        // 960x680 applies to the client area.
        ClientSize = new Size(U(1040f), U(680f));
        MinimumSize = SizeFromClientSize(new Size(U(960f), U(680f)));
        BackColor = Theme.Background;
        Font = Theme.Font(9f);
        // Sizes come only from U; WinForms automatic scaling is turned off here.
        AutoScaleMode = AutoScaleMode.None;
        DoubleBuffered = true;
        KeyPreview = true;
        AllowDrop = true;

        // Uses the icon built into the running executable as the window icon.
        try
        {
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
        catch
        {
            // Keep the system icon if extraction is unavailable.
        }

        _header.BackColor = Theme.HeaderBackground;
        _main.BackColor = Theme.Background;
        _footer.BackColor = Theme.HeaderBackground;

        // One-pixel border line along the bottom edge of the header.
        _header.Paint += (s, e) =>
        {
            using var pen = new Pen(Theme.Border, 1f);
            e.Graphics.DrawLine(pen, 0, _header.Height - 1, _header.Width, _header.Height - 1);
        };

        // One-pixel border line along the top edge of the footer.
        _footer.Paint += (s, e) =>
        {
            using var pen = new Pen(Theme.Border, 1f);
            e.Graphics.DrawLine(pen, 0, 0, _footer.Width, 0);
        };

        _titleLabel = MakeLabel("VFC NXT - Video File Converter", Theme.Semibold(15.5f), Theme.TextPrimary);
        _subtitleLabel = MakeLabel("Fast, offline video conversion for Windows 10 & 11", Theme.Font(9.25f), Theme.TextSecondary);
        _portablePill.Text = "PORTABLE  ·  NO INSTALL";
        _portablePill.Font = Theme.Semibold(8f);
        _portablePill.ForeColor = Theme.Accent;

        _aboutButton.Text = "About";
        _aboutButton.Font = Theme.Font(8.75f);
        _aboutButton.SurfaceColor = Theme.HeaderBackground;
        _aboutButton.Click += (s, e) => ShowAbout();

        _header.Controls.Add(_logo);
        _header.Controls.Add(_titleLabel);
        _header.Controls.Add(_subtitleLabel);
        _header.Controls.Add(_portablePill);
        _header.Controls.Add(_aboutButton);

        // The queue header controls sit on the workspace background, so they replace the white
        // BackColor that MakeLabel and MakeLink set.
        _queueLabel = MakeLabel("QUEUE", Theme.Semibold(8f), Theme.TextMuted);
        _queueLabel.BackColor = Theme.Background;
        _queueCount = MakeLabel(string.Empty, Theme.Font(8.25f), Theme.TextMuted);
        _queueCount.BackColor = Theme.Background;
        _clearLink = MakeLink("Clear all", 8.5f, Theme.TextSecondary);
        _clearLink.BackColor = Theme.Background;
        _clearLink.LinkClicked += (s, e) => ClearQueue();

        // A vertical, non-wrapping list that scrolls. Cards do not stretch to its width, so
        // UpdateQueueCardWidths sizes them each time the panel resizes.
        _queue.AutoScroll = true;
        _queue.FlowDirection = FlowDirection.TopDown;
        _queue.WrapContents = false;
        _queue.BackColor = Theme.Background;
        _queue.Padding = new Padding(0);
        _queue.Margin = new Padding(0);
        _queue.SizeChanged += (s, e) => UpdateQueueCardWidths();

        // Clicking to browse in the drop zone opens the same file dialog as Ctrl+O.
        _dropZone.BrowseRequested += (s, e) => BrowseFiles();

        _main.Controls.Add(_dropZone);
        _main.Controls.Add(_queueLabel);
        _main.Controls.Add(_queueCount);
        _main.Controls.Add(_clearLink);
        _main.Controls.Add(_queue);

        _settings.FillColor = Theme.Surface;
        _settings.BorderColor = Theme.Border;
        _settings.CornerRadius = 14;

        _sectionConversion = MakeSection("CONVERSION");
        _formatLabel = MakeFieldLabel("Output format");
        _formatDescription = MakeLabel(string.Empty, Theme.Font(8.4f), Theme.TextSecondary);
        _formatDescription.AutoEllipsis = true;
        _qualityLabel = MakeFieldLabel("Quality");
        _resolutionLabel = MakeFieldLabel("Resolution");

        _divider.BackColor = Theme.Border;
        _sectionSave = MakeSection("SAVE TO");

        _summaryLabel = MakeLabel(string.Empty, Theme.Font(8.4f), Theme.TextMuted);
        _summaryLabel.TextAlign = ContentAlignment.MiddleLeft;
        _summaryLabel.AutoEllipsis = true;

        // ConfigureCombo sets unscaled values for ItemHeight and DropDownHeight. The lines that
        // follow must come after it so the scaled values replace them.
        ConfigureCombo(_formatCombo, "Output format");
        ConfigureCombo(_qualityCombo, "Quality");
        ConfigureCombo(_resolutionCombo, "Resolution");
        _formatCombo.ItemHeight = U(27f);
        _qualityCombo.ItemHeight = U(27f);
        _resolutionCombo.ItemHeight = U(27f);
        _formatCombo.DropDownHeight = U(420f);
        _qualityCombo.DropDownHeight = U(300f);
        _resolutionCombo.DropDownHeight = U(240f);
        // Format choices come from VideoOutputFormats.All, and the label shows how many there are.
        _formatCombo.Items.AddRange(VideoOutputFormats.All.Cast<object>().ToArray());
        _formatLabel.Text = "Output format  ·  " + VideoOutputFormats.All.Count.ToString() + " options";
        _formatCombo.SelectedIndexChanged += FormatCombo_SelectedIndexChanged;
        _qualityCombo.SelectedIndexChanged += QualityCombo_SelectedIndexChanged;
        _resolutionCombo.SelectedIndexChanged += ResolutionCombo_SelectedIndexChanged;

        // Uses the same fill colour as _outputPathLabel, so the label blends into the box around
        // it.
        _pathBox.FillColor = Color.FromArgb(249, 251, 254);
        _pathBox.BorderColor = Theme.Border;
        _pathBox.CornerRadius = 9;
        _pathBox.Cursor = Cursors.Hand;
        _pathBox.Click += (s, e) => BrowseOutputFolder();

        _outputPathLabel = new Label
        {
            AutoSize = false,
            AutoEllipsis = true,
            BackColor = Color.FromArgb(249, 251, 254),
            ForeColor = Theme.TextSecondary,
            Font = Theme.Font(8.7f),
            TextAlign = ContentAlignment.MiddleLeft,
            UseMnemonic = false,
            Cursor = Cursors.Hand
        };
        _outputPathLabel.Click += (s, e) => BrowseOutputFolder();
        // The label covers the box, so both the label and the box have Click handlers that open
        // the folder browser.
        _pathBox.Controls.Add(_outputPathLabel);

        _browseFolder.Text = "Browse folder…";
        _browseFolder.SurfaceColor = Theme.Surface;
        _browseFolder.Click += (s, e) => BrowseOutputFolder();

        _resetFolder = MakeLink("Use source folder", 8.5f, Theme.Accent);
        _resetFolder.TextAlign = ContentAlignment.MiddleRight;
        _resetFolder.LinkClicked += (s, e) => ResetOutputFolder();

        _infoNote.Text = "Originals are never overwritten. Converted videos are saved with a unique name.";

        // Starts disabled; UpdateSummary enables it and changes its text once files are queued.
        _convertButton.Text = "Add files to convert";
        _convertButton.Enabled = false;
        _convertButton.SurfaceColor = Theme.Surface;
        _convertButton.CornerRadius = 11;
        _convertButton.Click += ConvertButton_Click;

        _settings.Controls.Add(_sectionConversion);
        _settings.Controls.Add(_formatLabel);
        _settings.Controls.Add(_formatCombo);
        _settings.Controls.Add(_formatDescription);
        _settings.Controls.Add(_qualityLabel);
        _settings.Controls.Add(_qualityCombo);
        _settings.Controls.Add(_resolutionLabel);
        _settings.Controls.Add(_resolutionCombo);
        _settings.Controls.Add(_divider);
        _settings.Controls.Add(_sectionSave);
        _settings.Controls.Add(_pathBox);
        _settings.Controls.Add(_browseFolder);
        _settings.Controls.Add(_resetFolder);
        _settings.Controls.Add(_infoNote);
        _settings.Controls.Add(_summaryLabel);
        _settings.Controls.Add(_convertButton);

        // Each arrow is drawn over the right end of its combo. Controls added later sit behind
        // earlier ones in the z-order, so BringToFront is needed to put the arrows on top.
        _formatArrow.Target = _formatCombo;
        _qualityArrow.Target = _qualityCombo;
        _resolutionArrow.Target = _resolutionCombo;
        _settings.Controls.Add(_formatArrow);
        _settings.Controls.Add(_qualityArrow);
        _settings.Controls.Add(_resolutionArrow);
        _formatArrow.BringToFront();
        _qualityArrow.BringToFront();
        _resolutionArrow.BringToFront();

        _main.Controls.Add(_settings);

        _statusLabel = MakeLabel("Ready. Drop video files to get started.", Theme.Font(9f), Theme.TextPrimary);
        _statusLabel.AutoEllipsis = true;
        _progressLabel = MakeLabel(string.Empty, Theme.Semibold(8.5f), Theme.TextSecondary);
        _progressLabel.TextAlign = ContentAlignment.MiddleRight;
        _openFolderLink = MakeLink("Open output folder", 9f, Theme.Accent);
        _openFolderLink.TextAlign = ContentAlignment.MiddleRight;
        // Greys out the open-folder link until a run or a file add finds an output folder that
        // exists.
        SetOpenFolderEnabled(false);
        _openFolderLink.LinkClicked += (s, e) => OpenOutputFolder();

        _footer.Controls.Add(_statusDot);
        _footer.Controls.Add(_statusLabel);
        _footer.Controls.Add(_overallBar);
        _footer.Controls.Add(_progressLabel);
        _footer.Controls.Add(_openFolderLink);

        Controls.Add(_main);
        Controls.Add(_header);
        Controls.Add(_footer);

        // Set while _initializing is still true, so FormatCombo_SelectedIndexChanged returns
        // early; PopulateQualities is called directly instead.
        _formatCombo.SelectedIndex = 0;
        PopulateQualities();
        // From here on, layout and the combo handlers are active.
        _initializing = false;
        _showOverall = false;
        _overallBar.Visible = false;
        _progressLabel.Visible = false;
        UpdateOutputFolderLabel();
        UpdateSummary();
        // Runs after every static control is in the tree, so each one gets the drop handlers.
        // Cards made later are wired one by one in AddFiles.
        WireDropTree(this);

        Resize += (s, e) => LayoutAll();
        FormClosing += MainForm_FormClosing;
        // LayoutAll did nothing while the window was initializing, so this first explicit call
        // places everything.
        LayoutAll();

        // Paths passed in at startup go through the same checks as dropped or browsed files.
        if (initialFiles != null && initialFiles.Length > 0)
        {
            AddFiles(initialFiles);
        }
    }

    /// <summary>
    /// Makes a fixed-size label on white. UseMnemonic is false so that an '&amp;' in text such as a
    /// file path is shown as is rather than as an access-key underline.
    /// </summary>
    private static Label MakeLabel(string text, Font font, Color color)
    {
        return new Label
        {
            Text = text,
            AutoSize = false,
            BackColor = Color.White,
            ForeColor = color,
            Font = font,
            TextAlign = ContentAlignment.MiddleLeft,
            UseMnemonic = false
        };
    }

    private static Label MakeSection(string text)
    {
        return MakeLabel(text, Theme.Semibold(8f), Theme.TextMuted);
    }

    private static Label MakeFieldLabel(string text)
    {
        return MakeLabel(text, Theme.Font(9f), Theme.TextPrimary);
    }

    /// <summary>
    /// Enabled, active and visited links share one colour so a link does not change look after a
    /// click; DisabledLinkColor is the only other state.
    /// </summary>
    private static LinkLabel MakeLink(string text, float size, Color color)
    {
        return new LinkLabel
        {
            Text = text,
            AutoSize = false,
            BackColor = Color.White,
            LinkColor = color,
            ActiveLinkColor = color,
            VisitedLinkColor = color,
            DisabledLinkColor = Theme.TextMuted,
            LinkBehavior = LinkBehavior.HoverUnderline,
            Font = Theme.Font(size),
            TextAlign = ContentAlignment.MiddleLeft,
            TabStop = true
        };
    }

    /// <summary>
    /// Turns a combo into a read-only list that is drawn by Combo_DrawItem. IntegralHeight is off
    /// so the list uses DropDownHeight rather than fitting to whole items.
    /// </summary>
    private static void ConfigureCombo(ComboBox combo, string accessibleName)
    {
        combo.DropDownStyle = ComboBoxStyle.DropDownList;
        combo.FlatStyle = FlatStyle.Flat;
        combo.BackColor = Theme.FieldFill;
        combo.ForeColor = Theme.TextPrimary;
        combo.Font = Theme.Font(9.5f);
        combo.IntegralHeight = false;
        combo.DropDownHeight = 300;
        combo.DrawMode = DrawMode.OwnerDrawFixed;
        combo.ItemHeight = 27;
        combo.AccessibleName = accessibleName;
        combo.DrawItem += Combo_DrawItem;
    }

    /// <summary>
    /// Draws one list row. A negative index means there is no item to draw, so nothing is painted.
    /// The selected row gets a soft accent fill with dark accent text, and a disabled combo uses
    /// muted text.
    /// </summary>
    private static void Combo_DrawItem(object sender, DrawItemEventArgs e)
    {
        if (e.Index < 0)
        {
            return;
        }

        var combo = (ComboBox)sender;
        var selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
        var background = selected ? Theme.AccentSoft : Color.White;
        var foreground = !combo.Enabled ? Theme.TextMuted : selected ? Theme.AccentDark : Theme.TextPrimary;

        using (var brush = new SolidBrush(background))
        {
            e.Graphics.FillRectangle(brush, e.Bounds);
        }

        // A null item is drawn as empty text. The text is inset 9 unscaled pixels on each side and
        // cut with an ellipsis.
        var text = combo.Items[e.Index]?.ToString() ?? string.Empty;
        var textRect = new Rectangle(e.Bounds.X + 9, e.Bounds.Y, e.Bounds.Width - 18, e.Bounds.Height);
        TextRenderer.DrawText(
            e.Graphics,
            text,
            combo.Font,
            textRect,
            foreground,
            TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding
        );
    }

    /// <summary>
    /// Top-level layout. It is skipped during construction and when the client area is under 100 px
    /// on either side, as happens when the window is minimized. The header is 84 and the footer 58
    /// design px tall, and the main panel fills the space between them.
    /// </summary>
    private void LayoutAll()
    {
        if (_initializing)
        {
            return;
        }

        var clientWidth = ClientSize.Width;
        var clientHeight = ClientSize.Height;
        if (clientWidth < 100 || clientHeight < 100)
        {
            return;
        }

        var headerHeight = U(84f);
        var footerHeight = U(58f);

        _header.SetBounds(0, 0, clientWidth, headerHeight);
        _footer.SetBounds(0, clientHeight - footerHeight, clientWidth, footerHeight);
        _main.SetBounds(0, headerHeight, clientWidth, clientHeight - headerHeight - footerHeight);

        _logo.SetBounds(U(28f), U(19f), U(46f), U(46f));
        _titleLabel.SetBounds(U(88f), U(17f), U(500f), U(30f));
        _subtitleLabel.SetBounds(U(89f), U(48f), U(600f), U(22f));
        // The pill's right edge sits 28 px from the window edge, and About sits 10 px to its left.
        // At scale 1 and a width of 1040, the pill is at x = 824 and About at x = 752.
        _portablePill.SetBounds(clientWidth - U(28f) - U(188f), U(28f), U(188f), U(27f));
        _aboutButton.SetBounds(clientWidth - U(28f) - U(188f) - U(10f) - U(62f), U(28f), U(62f), U(27f));

        LayoutFooter();
        LayoutWorkspace();
    }

    /// <summary>
    /// Lays out the footer from right to left: the open-folder link, then the percent label 14 px
    /// to its left, then the bar 12 px further left. At scale 1 and a width of 1040: link x = 852,
    /// label x = 796, bar x = 652, and the status label width is max(120, 652 - 62) = 590.
    /// </summary>
    private void LayoutFooter()
    {
        var width = _footer.ClientSize.Width;
        _statusDot.SetBounds(U(28f), U(25f), U(9f), U(9f));
        _openFolderLink.SetBounds(width - U(28f) - U(160f), U(17f), U(160f), U(24f));

        var barWidth = U(132f);
        var progressRight = _openFolderLink.Left - U(14f);
        _progressLabel.SetBounds(progressRight - U(42f), U(16f), U(42f), U(24f));
        _overallBar.SetBounds(progressRight - U(42f) - U(12f) - barWidth, U(27f), barWidth, U(6f));

        var statusRight = _overallBar.Left - U(62f);
        _statusLabel.SetBounds(U(46f), U(16f), Math.Max(U(120f), statusRight), U(26f));

        // This is where _showOverall is applied; changing the flag alone does not show or hide the
        // bar.
        _overallBar.Visible = _showOverall;
        _progressLabel.Visible = _showOverall;
    }

    /// <summary>
    /// Splits the workspace into a settings panel fixed to the right and a queue column that takes
    /// the rest. At scale 1 and a 1040x680 client, the content is 984x502 (538 less the 22 + 14
    /// padding). That is at least 900, so the settings panel is 344 wide and the queue column is
    /// 984 - 344 - 22 = 618.
    /// </summary>
    private void LayoutWorkspace()
    {
        if (_initializing)
        {
            return;
        }

        var sideMargin = U(28f);
        var paddingTop = U(22f);
        var paddingRight = U(28f);
        var paddingBottom = U(14f);

        var contentRect = new Rectangle(
            sideMargin,
            paddingTop,
            Math.Max(U(200f), _main.ClientSize.Width - sideMargin - paddingRight),
            Math.Max(U(200f), _main.ClientSize.Height - paddingTop - paddingBottom)
        );

        var settingsWidth = U(344f);
        var gap = U(22f);
        // Narrower content gets a 320-wide settings panel; the queue column never drops below 260.
        if (contentRect.Width < U(900f))
        {
            settingsWidth = U(320f);
        }

        var queueWidth = Math.Max(U(260f), contentRect.Width - settingsWidth - gap);

        _settings.SetBounds(contentRect.Right - settingsWidth, contentRect.Top, settingsWidth, contentRect.Height);
        LayoutSettings();

        var hasFiles = _items.Count > 0;
        _queueLabel.Visible = hasFiles;
        _queueCount.Visible = hasFiles;
        _clearLink.Visible = hasFiles;
        _queue.Visible = hasFiles;

        // With an empty queue, the drop zone fills the whole column. Otherwise it shrinks to an 84
        // px strip with the queue header and the list below it.
        if (!hasFiles)
        {
            _dropZone.SetBounds(contentRect.Left, contentRect.Top, queueWidth, contentRect.Height);
            return;
        }

        var dropHeight = U(84f);
        _dropZone.SetBounds(contentRect.Left, contentRect.Top, queueWidth, dropHeight);

        var queueTop = _dropZone.Bottom + U(14f);
        _queueLabel.SetBounds(contentRect.Left, queueTop, U(76f), U(22f));
        _queueCount.SetBounds(contentRect.Left + U(84f), queueTop, U(100f), U(22f));
        _clearLink.SetBounds(contentRect.Left + queueWidth - U(76f), queueTop, U(76f), U(22f));

        var listTop = queueTop + U(32f);
        // The list runs to the bottom of the content area and is at least 40 px tall.
        _queue.SetBounds(contentRect.Left, listTop, queueWidth, Math.Max(U(40f), contentRect.Bottom - listTop));
        UpdateQueueCardWidths();
    }

    /// <summary>
    /// Lays out the settings card. The top controls sit at fixed offsets, and the note, summary and
    /// button are anchored to the bottom. For a client height of 502: buttonTop = 502 - 22 - 48 =
    /// 432, summaryTop = 432 - 10 - 18 = 404, noteTop = 404 - 12 - 62 = 330.
    /// </summary>
    private void LayoutSettings()
    {
        var width = _settings.ClientSize.Width;
        var height = _settings.ClientSize.Height;
        if (width < U(100f) || height < U(100f))
        {
            return;
        }

        var margin = U(22f);
        var innerWidth = width - U(44f);

        _sectionConversion.SetBounds(margin, U(22f), innerWidth, U(16f));

        _formatLabel.SetBounds(margin, U(48f), innerWidth, U(17f));
        _formatCombo.SetBounds(margin, U(66f), innerWidth, U(32f));
        // The arrow covers the combo's last 50 px and reaches 2 px past its right edge.
        _formatArrow.SetBounds(_formatCombo.Right - U(50f), _formatCombo.Top, U(52f), _formatCombo.Height);
        _formatDescription.SetBounds(margin, U(102f), innerWidth, U(18f));

        // Two equal columns with a 12 px gap. With a client width of 344, innerWidth is 300, each
        // column is (300 - 12) / 2 = 144, and the second column starts at 22 + 144 + 12 = 178.
        var columnWidth = (innerWidth - U(12f)) / 2;
        var column2 = margin + columnWidth + U(12f);

        _qualityLabel.SetBounds(margin, U(130f), columnWidth, U(17f));
        _qualityCombo.SetBounds(margin, U(148f), columnWidth, U(32f));
        _qualityArrow.SetBounds(_qualityCombo.Right - U(38f), _qualityCombo.Top, U(40f), _qualityCombo.Height);

        _resolutionLabel.SetBounds(column2, U(130f), columnWidth, U(17f));
        _resolutionCombo.SetBounds(column2, U(148f), columnWidth, U(32f));
        _resolutionArrow.SetBounds(_resolutionCombo.Right - U(38f), _resolutionCombo.Top, U(40f), _resolutionCombo.Height);

        // At least one pixel tall, even if scaling would round the height to zero.
        _divider.SetBounds(margin, U(196f), innerWidth, Math.Max(1, U(1f)));
        _sectionSave.SetBounds(margin, U(214f), innerWidth, U(16f));

        _pathBox.SetBounds(margin, U(234f), innerWidth, U(40f));
        _outputPathLabel.SetBounds(U(12f), 0, innerWidth - U(24f), U(40f));

        _browseFolder.SetBounds(margin, U(284f), U(166f), U(32f));
        _resetFolder.SetBounds(margin + U(174f), U(284f), innerWidth - U(174f), U(32f));

        var buttonTop = height - U(22f) - U(48f);
        var summaryTop = buttonTop - U(10f) - U(18f);
        var noteTop = summaryTop - U(12f) - U(62f);

        _infoNote.SetBounds(margin, noteTop, innerWidth, U(62f));
        _summaryLabel.SetBounds(margin, summaryTop, innerWidth, U(18f));
        _convertButton.SetBounds(margin, buttonTop, innerWidth, U(48f));

        // Worked out again on every layout, because the reset link only applies when a custom
        // folder is set and no run is active.
        var hasCustomFolder = !string.IsNullOrWhiteSpace(_customOutputFolder);
        _resetFolder.Enabled = hasCustomFolder && !_isConverting;
    }

    /// <summary>
    /// Does nothing during a conversion. The first filter lists the same extensions as
    /// KnownMediaExtensions, but "All files" lets through any file, and AddFiles does not check the
    /// extensions of individually chosen files.
    /// </summary>
    private void BrowseFiles()
    {
        if (_isConverting)
        {
            return;
        }

        using var dialog = new OpenFileDialog
        {
            Title = "Add video files",
            Multiselect = true,
            CheckFileExists = true,
            RestoreDirectory = true,
            Filter = "All supported videos|" +
                "*.mp4;*.m4v;*.mkv;*.webm;*.mov;*.qt;*.avi;*.wmv;*.asf;*.flv;*.f4v;*.mpg;*.mpeg;*.mpe;*.m1v;*.m2v;*.mpv;" +
                "*.vob;*.ts;*.m2ts;*.mts;*.m2t;*.3gp;*.3g2;*.ogv;*.ogg;*.rm;*.rmvb;*.mxf;*.gxf;*.nut;*.wtv;*.dvr-ms;*.dv;*.swf;*.roq;" +
                "*.y4m;*.ivf;*.obu;*.h264;*.h265;*.hevc;*.264;*.265;*.av1;*.vp8;*.vp9;*.mjpeg;*.mjpg;*.mjp;*.h261;*.h263;*.mod;*.tod;" +
                "*.vro;*.bik;*.smk;*.flc;*.fli;*.cine;*.r3d;*.gif;*.apng;*.webp|" +
                "Common videos|*.mp4;*.mkv;*.webm;*.mov;*.avi;*.wmv;*.flv;*.mpg;*.mpeg;*.ts;*.m2ts;*.3gp;*.ogv;*.mxf|" +
                "All files|*.*"
        };

        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            AddFiles(dialog.FileNames);
        }
    }

    /// <summary>
    /// Used only to filter the files found inside a dropped or chosen folder. It holds leading-dot
    /// extensions, which is what Path.GetExtension returns, and compares them without regard to
    /// case.
    /// </summary>
    private static readonly HashSet<string> KnownMediaExtensions = new(new[]
    {
        ".mp4",".m4v",".mkv",".webm",".mov",".qt",".avi",".wmv",".asf",".flv",".f4v",".mpg",".mpeg",".mpe",".m1v",".m2v",".mpv",
        ".vob",".ts",".m2ts",".mts",".m2t",".3gp",".3g2",".ogv",".ogg",".rm",".rmvb",".mxf",".gxf",".nut",".wtv",".dvr-ms",".dv",".swf",".roq",
        ".y4m",".ivf",".obu",".h264",".h265",".hevc",".264",".265",".av1",".vp8",".vp9",".mjpeg",".mjpg",".mjp",".h261",".h263",".mod",".tod",
        ".vro",".bik",".smk",".flc",".fli",".cine",".r3d",".gif",".apng",".webp"
    }, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Resolves each path to a full path and queues new files. A folder expands to the known-media
    /// files at its top level only. Blank paths are skipped quietly. Paths that cannot be resolved,
    /// missing files, unreadable folders and paths already queued all add to the duplicates
    /// counter, which only picks the status message when nothing was added.
    /// </summary>
    private void AddFiles(IEnumerable<string> paths)
    {
        if (_isConverting || paths == null)
        {
            return;
        }

        // Full paths of what is already queued, compared without regard to case. SafeFullPath
        // keeps a stored path that cannot be resolved as its raw text.
        var existing = new HashSet<string>(_items.Select(i => SafeFullPath(i.InputPath)), StringComparer.OrdinalIgnoreCase);
        var addedPaths = new List<string>();
        var duplicates = 0;

        foreach (var path in paths)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                continue;
            }

            string fullPath;
            try
            {
                fullPath = Path.GetFullPath(path);
            }
            catch
            {
                duplicates++;
                continue;
            }

            // For example, a dropped folder holds a.mp4, b.txt and an a.mp4 that is already
            // queued. b.txt is skipped without being counted, a.mp4 counts as a duplicate, and the
            // status reads "No new files were added."
            if (Directory.Exists(fullPath))
            {
                try
                {
                    foreach (var file in Directory.EnumerateFiles(fullPath, "*", SearchOption.TopDirectoryOnly))
                    {
                        if (!KnownMediaExtensions.Contains(Path.GetExtension(file)))
                        {
                            continue;
                        }

                        var resolved = Path.GetFullPath(file);
                        if (existing.Add(resolved))
                        {
                            addedPaths.Add(resolved);
                        }
                        else
                        {
                            duplicates++;
                        }
                    }
                }
                catch
                {
                    duplicates++;
                }

                continue;
            }

            if (!File.Exists(fullPath))
            {
                duplicates++;
                continue;
            }

            // HashSet.Add returns false for a path that is already queued or that appeared earlier
            // in the same batch, so a file listed twice is only added once.
            if (existing.Add(fullPath))
            {
                addedPaths.Add(fullPath);
            }
            else
            {
                duplicates++;
            }
        }

        if (addedPaths.Count == 0)
        {
            SetStatus(duplicates > 0 ? "No new files were added." : "No files were found.", Theme.TextMuted);
            return;
        }

        foreach (var path in addedPaths)
        {
            // Each card's handlers capture their own item, so removing, showing details, opening
            // or playing acts on that item whatever its position in the list.
            var item = new VideoItem(_nextIndex++, path);
            _items.Add(item);

            var card = new FileCard(item)
            {
                Height = U(82f),
                Margin = new Padding(0, 0, 0, U(8f))
            };
            card.RemoveRequested += (s, e) => RemoveItem(item);
            card.DetailsRequested += (s, e) => ShowItemError(item);
            card.OpenRequested += (s, e) => OpenOutputFile(item);
            card.PlayRequested += (s, e) => PlayOutput(item);

            _cards.Add(card);
            _queue.Controls.Add(card);
            _toolTip.SetToolTip(card, item.InputPath);
            // WireDropTree only ran in the constructor, so each new card has to get the drop
            // handlers here.
            AttachDrop(card);
        }

        // Adding files clears the overall progress left from the previous run. The open-folder
        // link stays available only if the last output folder still exists.
        _showOverall = false;
        _overallBar.Value = 0;
        _progressLabel.Text = string.Empty;
        SetOpenFolderEnabled(!string.IsNullOrEmpty(_lastOutputFolder) && Directory.Exists(_lastOutputFolder));
        LayoutFooter();
        SetStatus(addedPaths.Count == 1 ? "Added 1 file." : "Added " + addedPaths.Count.ToString() + " files.", Theme.Accent);
        UpdateSummary();
        LayoutWorkspace();
        UpdateQueueCardWidths();
    }

    /// <summary>
    /// Takes out one item and its card, and disposes the card. It is blocked during a conversion
    /// and ignores items that are no longer queued. The open-folder link keeps its current state.
    /// </summary>
    private void RemoveItem(VideoItem item)
    {
        if (_isConverting || item == null)
        {
            return;
        }

        var index = _items.IndexOf(item);
        if (index < 0)
        {
            return;
        }

        var card = _cards.FirstOrDefault(c => ReferenceEquals(c.Item, item));
        if (card != null)
        {
            _queue.Controls.Remove(card);
            _cards.Remove(card);
            card.Dispose();
        }

        _items.RemoveAt(index);
        _showOverall = false;
        _overallBar.Value = 0;
        _progressLabel.Text = string.Empty;
        LayoutFooter();
        SetStatus("File removed.", Theme.TextMuted);
        UpdateSummary();
        LayoutWorkspace();
    }

    /// <summary>
    /// Empties the queue and disposes every card. Unlike RemoveItem, it also disables the
    /// open-folder link. _nextIndex keeps counting up.
    /// </summary>
    private void ClearQueue()
    {
        if (_isConverting)
        {
            return;
        }

        foreach (var card in _cards.ToList())
        {
            _queue.Controls.Remove(card);
            card.Dispose();
        }

        _cards.Clear();
        _items.Clear();
        _showOverall = false;
        _overallBar.Value = 0;
        _progressLabel.Text = string.Empty;
        SetOpenFolderEnabled(false);
        LayoutFooter();
        SetStatus("Ready. Drop video files to get started.", Theme.TextMuted);
        UpdateSummary();
        LayoutWorkspace();
    }

    /// <summary>
    /// Gives every card the queue panel's client width less 22 px, with a floor of 240, and only
    /// writes widths that differ so cards that already fit are left alone.
    /// </summary>
    private void UpdateQueueCardWidths()
    {
        var width = Math.Max(U(240f), _queue.ClientSize.Width - U(22f));
        foreach (var card in _cards)
        {
            if (card.Width != width)
            {
                card.Width = width;
            }
        }
    }

    /// <summary>
    /// A new format rebuilds the quality and resolution lists so the resolution combo is enabled or
    /// disabled for formats with a fixed size, then refreshes the summary.
    /// </summary>
    private void FormatCombo_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (_initializing)
        {
            return;
        }

        var selected = _formatCombo.SelectedItem as VideoOutputFormat;
        if (selected != null)
        {
            _format = selected;
            PopulateQualities();
            UpdateSummary();
        }
    }

    /// <summary>
    /// Ignored while PopulateQualities is rebuilding the list; PopulateQualities sets _quality
    /// itself.
    /// </summary>
    private void QualityCombo_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (_initializing || _updatingQualities)
        {
            return;
        }

        var selected = _qualityCombo.SelectedItem as VideoQualityPreset;
        if (selected != null)
        {
            _quality = selected;
            UpdateSummary();
        }
    }

    /// <summary>
    /// Ignored while PopulateQualities is rebuilding the list; PopulateQualities sets _resolution
    /// itself.
    /// </summary>
    private void ResolutionCombo_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (_initializing || _updatingQualities)
        {
            return;
        }

        var selected = _resolutionCombo.SelectedItem as VideoResolution;
        if (selected != null)
        {
            _resolution = selected;
            UpdateSummary();
        }
    }

    /// <summary>
    /// Refills both combos from the static lists and keeps the current choices, found by reference.
    /// The quality falls back to index 1 and the resolution to index 0 when nothing matches, as on
    /// the first call when _quality is null. The fields are then read back from the combos.
    /// </summary>
    private void PopulateQualities()
    {
        _updatingQualities = true;
        _qualityCombo.BeginUpdate();
        _resolutionCombo.BeginUpdate();
        try
        {
            var qualityIndex = 1;
            for (var i = 0; i < VideoQualityPreset.All.Count; i++)
            {
                if (ReferenceEquals(VideoQualityPreset.All[i], _quality))
                {
                    qualityIndex = i;
                }
            }

            var resolutionIndex = 0;
            for (var i = 0; i < VideoResolution.All.Count; i++)
            {
                if (ReferenceEquals(VideoResolution.All[i], _resolution))
                {
                    resolutionIndex = i;
                }
            }

            _qualityCombo.Items.Clear();
            foreach (var quality in VideoQualityPreset.All)
            {
                _qualityCombo.Items.Add(quality);
            }

            _qualityCombo.SelectedIndex = qualityIndex;
            _quality = (VideoQualityPreset)_qualityCombo.SelectedItem;

            _resolutionCombo.Items.Clear();
            foreach (var resolution in VideoResolution.All)
            {
                _resolutionCombo.Items.Add(resolution);
            }

            _resolutionCombo.SelectedIndex = resolutionIndex;
            _resolution = (VideoResolution)_resolutionCombo.SelectedItem;

            // Resolution is locked while converting and for formats with a fixed output size; the
            // arrow cursors follow whether each combo is enabled.
            _qualityCombo.Enabled = !_isConverting;
            _resolutionCombo.Enabled = !_isConverting && !_format.HasFixedSize;
            _formatDescription.Text = _format.Description + (_format.HasFixedSize ? "  ·  fixed output size" : string.Empty);
            _formatArrow.Cursor = _formatCombo.Enabled ? Cursors.Hand : Cursors.Default;
            _qualityArrow.Cursor = _qualityCombo.Enabled ? Cursors.Hand : Cursors.Default;
            _resolutionArrow.Cursor = _resolutionCombo.Enabled ? Cursors.Hand : Cursors.Default;
            _formatArrow.Invalidate();
            _qualityArrow.Invalidate();
            _resolutionArrow.Invalidate();
        }
        finally
        {
            _resolutionCombo.EndUpdate();
            _qualityCombo.EndUpdate();
            _updatingQualities = false;
        }
    }

    /// <summary>
    /// Refreshes the summary line, the queue count and the convert button. During a run the button
    /// stays enabled as Cancel and keeps its text, so only the labels change.
    /// </summary>
    private void UpdateSummary()
    {
        if (_items.Count == 0)
        {
            _summaryLabel.Text = "Add video files to get started.";
            _convertButton.Text = "Add files to convert";
            if (!_isConverting)
            {
                _convertButton.Enabled = false;
            }

            _queueCount.Text = string.Empty;
            return;
        }

        var formatName = ShortFormatName(_format);
        var qualityName = ShortQualityName(_quality);
        // A fixed-size format shows "Fixed size" whatever the resolution setting; a null
        // resolution shows "Original".
        var resLabel = _format.HasFixedSize ? "Fixed size" : _resolution == null ? "Original" : _resolution.ShortLabel;

        var count = _items.Count;
        _summaryLabel.Text = count.ToString() + (count == 1 ? " file" : " files") + "  ·  " + formatName + "  ·  " + qualityName + "  ·  " + resLabel;
        _queueCount.Text = count.ToString() + (count == 1 ? " file" : " files");

        if (!_isConverting)
        {
            _convertButton.Text = "Convert to " + formatName;
            _convertButton.Enabled = count > 0;
        }
    }

    private static string ShortFormatName(VideoOutputFormat format)
    {
        return format?.ShortName ?? string.Empty;
    }

    /// <summary>
    /// Shortens a preset label to the text before its first em dash. For example, a label "Balanced
    /// — smaller files" gives "Balanced". A dash at position 0, or no dash, leaves the whole label,
    /// trimmed.
    /// </summary>
    private static string ShortQualityName(VideoQualityPreset quality)
    {
        if (quality == null)
        {
            return string.Empty;
        }

        var text = quality.Label;
        var dashIndex = text.IndexOf('—');
        if (dashIndex > 0)
        {
            text = text.Substring(0, dashIndex);
        }

        return text.Trim();
    }

    /// <summary>
    /// Progress callbacks and the end of a run can arrive after the window is disposed; they are
    /// ignored then.
    /// </summary>
    private void SetStatus(string text, Color color)
    {
        if (IsDisposed)
        {
            return;
        }

        _statusLabel.Text = text;
        _statusDot.DotColor = color;
    }

    /// <summary>
    /// Sets every link colour state and ForeColor to the same colour, so the link looks either
    /// fully accented or fully muted.
    /// </summary>
    private void SetOpenFolderEnabled(bool enabled)
    {
        if (_openFolderLink == null)
        {
            return;
        }

        var color = enabled ? Theme.Accent : Theme.TextMuted;
        _openFolderLink.Enabled = enabled;
        _openFolderLink.LinkColor = color;
        _openFolderLink.ActiveLinkColor = color;
        _openFolderLink.VisitedLinkColor = color;
        _openFolderLink.ForeColor = color;
    }

    /// <summary>
    /// Switches the whole UI between idle and running, and is the place where _isConverting changes
    /// during a run. The convert button stays enabled in both states: while busy it turns into a
    /// red Cancel button, and when idle UpdateSummary sets its normal text and enabled state.
    /// </summary>
    private void SetBusyUi(bool busy)
    {
        _isConverting = busy;

        _formatCombo.Enabled = !busy;
        _qualityCombo.Enabled = !busy;
        _resolutionCombo.Enabled = !busy && !_format.HasFixedSize;
        _browseFolder.Enabled = !busy;
        _resetFolder.Enabled = !busy && !string.IsNullOrWhiteSpace(_customOutputFolder);
        _clearLink.Enabled = !busy;
        _dropZone.SetInteractionEnabled(!busy);

        foreach (var card in _cards)
        {
            card.Busy = busy;
        }

        _formatArrow.Cursor = busy ? Cursors.Default : Cursors.Hand;
        _qualityArrow.Cursor = busy ? Cursors.Default : Cursors.Hand;
        _resolutionArrow.Cursor = busy || _format.HasFixedSize ? Cursors.Default : Cursors.Hand;
        _formatArrow.Invalidate();
        _qualityArrow.Invalidate();
        _resolutionArrow.Invalidate();

        _convertButton.Danger = busy;
        _convertButton.Enabled = true;
        if (busy)
        {
            _convertButton.Text = "Cancel conversion";
        }
        else
        {
            UpdateSummary();
        }
    }

    /// <summary>
    /// Also serves as the cancel button while a run is active. Before a new run, every item's
    /// results are cleared so the cards do not show output, errors or media details from an earlier
    /// run.
    /// </summary>
    private async void ConvertButton_Click(object sender, EventArgs e)
    {
        if (_isConverting)
        {
            CancelConversion();
            return;
        }

        if (_items.Count == 0)
        {
            return;
        }

        foreach (var item in _items)
        {
            item.State = VideoItemState.Ready;
            item.Progress = 0;
            item.OutputPath = null;
            item.Error = null;
            item.Width = 0;
            item.Height = 0;
            item.DurationSeconds = 0;
            item.CodecText = null;
            item.HasAudio = false;
            item.FormatText = null;
        }

        foreach (var card in _cards)
        {
            card.Invalidate();
            _toolTip.SetToolTip(card, card.Item.InputPath);
        }

        _showOverall = true;
        _overallBar.Value = 0;
        _overallBar.BarColor = Theme.Accent;
        _progressLabel.Text = "0%";
        LayoutFooter();
        SetStatus("Starting the video engine…", Theme.Accent);
        SetBusyUi(true);

        _cts = new CancellationTokenSource();
        // The Progress object is created here on the UI thread, so ApplyUpdate is posted back to
        // this thread and can touch controls directly.
        var progress = new Progress<VideoConversionUpdate>(ApplyUpdate);

        // Items is a new list, but the VideoItem objects in it are the same ones the cards show,
        // and ApplyUpdate changes them in place. OutputFolder is null when no custom folder was
        // chosen, and null quality or resolution falls back to the defaults.
        var request = new VideoConversionRequest
        {
            Items = _items.ToList(),
            Format = _format,
            Quality = _quality ?? VideoQualityPreset.Default,
            Resolution = _resolution ?? VideoResolution.Default,
            OutputFolder = _customOutputFolder
        };

        try
        {
            // Stored so MainForm_FormClosing can wait on the running conversion.
            _activeTask = _engine.ConvertAsync(request, progress, _cts.Token);
            var summary = await _activeTask;

            // If the window began closing during the run, the result is dropped without touching
            // controls.
            if (!_closing)
            {
                FinishConversion(summary);
                UpdateSummary();
            }
        }
        catch (OperationCanceledException)
        {
            if (!_closing)
            {
                SetStatus("Conversion canceled.", Theme.Warning);
            }
        }
        catch (Exception ex)
        {
            if (!_closing)
            {
                SetStatus("Conversion could not start.", Theme.Danger);
                MessageBox.Show(
                    this,
                    "The conversion could not start.\n\n" + ex.Message,
                    "VFC NXT - Video File Converter",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
            }
        }
        finally
        {
            _isConverting = false;
            _cts?.Dispose();
            _cts = null;
            _activeTask = null;

            if (!_closing && !IsDisposed)
            {
                SetBusyUi(false);
                UpdateSummary();
                LayoutFooter();
            }
        }
    }

    /// <summary>
    /// Only asks for cancellation. The button stays disabled as "Canceling…" until the run ends and
    /// the finally block in ConvertButton_Click calls SetBusyUi(false).
    /// </summary>
    private void CancelConversion()
    {
        if (!_isConverting || _cts == null)
        {
            return;
        }

        _cts.Cancel();
        _convertButton.Enabled = false;
        _convertButton.Text = "Canceling…";
        SetStatus("Canceling the conversion…", Theme.Warning);
    }

    /// <summary>
    /// Merges one engine update into the UI. Only fields that the update carries are copied, so an
    /// update may hold just a percent. Items and cards are found by VideoItem.Index, not by list
    /// position.
    /// </summary>
    private void ApplyUpdate(VideoConversionUpdate update)
    {
        if (update == null || IsDisposed || Disposing)
        {
            return;
        }

        if (_closing)
        {
            return;
        }

        // A negative Index marks a batch-level update, which carries only Message and
        // OverallPercent. Zero or more targets one queued item.
        if (update.Index >= 0)
        {
            var item = _items.FirstOrDefault(i => i.Index == update.Index);
            var card = _cards.FirstOrDefault(c => c.Item != null && c.Item.Index == update.Index);

            if (item != null)
            {
                if (update.State.HasValue)
                {
                    item.State = update.State.Value;
                }
                if (update.Percent.HasValue)
                {
                    item.Progress = update.Percent.Value;
                }
                if (update.OutputPath != null)
                {
                    item.OutputPath = update.OutputPath;
                }
                if (update.Error != null)
                {
                    item.Error = update.Error;
                }
                if (update.Width.HasValue)
                {
                    item.Width = update.Width.Value;
                }
                if (update.Height.HasValue)
                {
                    item.Height = update.Height.Value;
                }
                if (update.DurationSeconds.HasValue)
                {
                    item.DurationSeconds = update.DurationSeconds.Value;
                }
                if (update.CodecText != null)
                {
                    item.CodecText = update.CodecText;
                }
                if (update.HasAudio.HasValue)
                {
                    item.HasAudio = update.HasAudio.Value;
                }

                // A finished item always shows full progress, even if the last percent it got was
                // lower.
                if (item.State == VideoItemState.Done)
                {
                    item.Progress = 100;
                }

                if (card != null)
                {
                    card.Invalidate();
                    if (item.State == VideoItemState.Failed)
                    {
                        _toolTip.SetToolTip(card, item.InputPath + "\r\n\r\n" + (item.Error ?? "Conversion failed."));
                    }
                    else if (item.State == VideoItemState.Done)
                    {
                        _toolTip.SetToolTip(card, item.InputPath + "\r\n\r\nOutput: " + item.OutputPath);
                    }
                }
            }

            // The position shown to the user is the item's place in the queue, not its Index. For
            // example, after a clear the queued indexes might be 5, 6 and 7, and an update for
            // Index 6 reads "2 of 3". If no item matches, Index + 1 is used.
            var number = item == null ? update.Index + 1 : _items.IndexOf(item) + 1;
            var total = Math.Max(1, _items.Count);

            // The status text depends on update.State, not item.State, so updates without a state
            // change the progress but leave the status line as it is.
            if (update.State == VideoItemState.Analyzing)
            {
                SetStatus("Reading " + Truncate(item?.FileName, 62) + "…", Theme.Accent);
            }
            else if (update.State == VideoItemState.Converting)
            {
                SetStatus(
                    "Converting " + number.ToString() + " of " + total.ToString() + "  ·  " + Truncate(item?.FileName, 52),
                    Theme.Accent
                );
            }
            else if (update.State == VideoItemState.Done)
            {
                // The engine's completed count is preferred when present, because items may finish
                // in a different order from the queue.
                SetStatus(
                    "Converted " + (update.Completed ?? number).ToString() + " of " + total.ToString() + "…",
                    Theme.Success
                );
            }
            else if (update.State == VideoItemState.Failed)
            {
                SetStatus(
                    "Could not convert " + Truncate(item?.FileName, 54) + " — click it for details.",
                    Theme.Danger
                );
            }
            else if (update.State == VideoItemState.Canceled)
            {
                SetStatus("Conversion canceled.", Theme.Warning);
            }
        }
        else
        {
            if (!string.IsNullOrWhiteSpace(update.Message))
            {
                SetStatus(update.Message, Theme.Accent);
            }
        }

        if (update.OverallPercent.HasValue)
        {
            // Clamped to 0..100, so a reported 104 shows 100% and -3 shows 0%.
            var overall = Math.Max(0, Math.Min(100, update.OverallPercent.Value));
            _overallBar.Value = overall;
            _progressLabel.Text = overall + "%";
        }
    }

    /// <summary>
    /// Sets the final bar, colour, output folder and status from the summary. When the run was
    /// canceled, canceled items do not count as processed. For example, with Total 4, Succeeded 2,
    /// Failed 1, Canceled 1: canceled gives 3/4 = 75%, not canceled gives 4/4 = 100%.
    /// </summary>
    private void FinishConversion(VideoConversionSummary summary)
    {
        _showOverall = true;

        var processed = summary.WasCanceled
            ? summary.Succeeded + summary.Failed
            : summary.Succeeded + summary.Failed + summary.Canceled;
        var overall = summary.Total > 0 ? (int)Math.Round(processed * 100d / summary.Total) : 0;
        // A run that finished without failures always ends at 100%, even if rounding or the counts
        // would give less.
        if (!summary.WasCanceled && summary.Failed == 0)
        {
            overall = 100;
        }

        _overallBar.Value = Math.Max(0, Math.Min(100, overall));
        _progressLabel.Text = _overallBar.Value + "%";
        _overallBar.BarColor = summary.Failed > 0 || summary.WasCanceled ? Theme.Warning : Theme.Success;
        LayoutFooter();

        // The folder for "Open output folder" is taken from the engine's last folder first, then
        // the custom folder, then the source folder of the first queued item.
        if (!string.IsNullOrEmpty(summary.LastOutputFolder))
        {
            _lastOutputFolder = summary.LastOutputFolder;
        }
        else if (!string.IsNullOrEmpty(_customOutputFolder))
        {
            _lastOutputFolder = _customOutputFolder;
        }
        else if (_items.Count > 0)
        {
            _lastOutputFolder = Path.GetDirectoryName(_items[0].InputPath);
        }

        SetOpenFolderEnabled(!string.IsNullOrEmpty(_lastOutputFolder) && Directory.Exists(_lastOutputFolder));

        if (summary.WasCanceled)
        {
            SetStatus("Canceled — " + summary.Succeeded + " of " + summary.Total + " files converted.", Theme.Warning);
        }
        else if (summary.Failed > 0)
        {
            if (summary.Succeeded == 0)
            {
                SetStatus("Conversion failed — click a failed file for details.", Theme.Danger);
            }
            else
            {
                SetStatus(
                    "Finished with " + summary.Failed + (summary.Failed == 1 ? " error" : " errors") +
                    " — " + summary.Succeeded + " of " + summary.Total + " converted.",
                    Theme.Warning
                );
            }
        }
        else
        {
            SetStatus(
                "Done — " + summary.Succeeded + (summary.Succeeded == 1 ? " file" : " files") + " converted.",
                Theme.Success
            );
        }
    }

    /// <summary>
    /// Shortens text to at most max characters, ending with an ellipsis when cut. For max 52 and a
    /// 60-character name, it keeps 51 characters plus "…". Null or empty text becomes "file".
    /// </summary>
    private static string Truncate(string text, int max)
    {
        if (string.IsNullOrEmpty(text))
        {
            return "file";
        }

        if (text.Length > max)
        {
            return text.Substring(0, Math.Max(1, max - 1)) + "…";
        }

        return text;
    }

    /// <summary>
    /// Opens at the current custom folder when it still exists. A chosen folder replaces the
    /// setting, and LayoutSettings then enables the reset link.
    /// </summary>
    private void BrowseOutputFolder()
    {
        if (_isConverting)
        {
            return;
        }

        using var dialog = new FolderBrowserDialog
        {
            Description = "Choose where converted files are saved",
            ShowNewFolderButton = true
        };

        if (!string.IsNullOrWhiteSpace(_customOutputFolder) && Directory.Exists(_customOutputFolder))
        {
            dialog.SelectedPath = _customOutputFolder;
        }

        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            _customOutputFolder = dialog.SelectedPath;
            UpdateOutputFolderLabel();
            LayoutSettings();
        }
    }

    /// <summary>
    /// Clearing the custom folder means output goes back to the source folders, as the label
    /// explains, and the reset link is disabled.
    /// </summary>
    private void ResetOutputFolder()
    {
        if (_isConverting)
        {
            return;
        }

        _customOutputFolder = null;
        UpdateOutputFolderLabel();
        LayoutSettings();
    }

    /// <summary>
    /// Shows either the custom folder or a muted note about source folders, sets matching tooltips
    /// on the box and the label, and enables the reset link when it applies.
    /// </summary>
    private void UpdateOutputFolderLabel()
    {
        if (string.IsNullOrWhiteSpace(_customOutputFolder))
        {
            _outputPathLabel.Text = "Same folder as each original file";
            _outputPathLabel.ForeColor = Theme.TextMuted;
            _toolTip.SetToolTip(_pathBox, "Converted files are saved next to their source files.");
            _toolTip.SetToolTip(_outputPathLabel, "Converted files are saved next to their source files.");
            _resetFolder.Enabled = false;
        }
        else
        {
            _outputPathLabel.Text = _customOutputFolder;
            _outputPathLabel.ForeColor = Theme.TextPrimary;
            _toolTip.SetToolTip(_pathBox, _customOutputFolder);
            _toolTip.SetToolTip(_outputPathLabel, _customOutputFolder);
            _resetFolder.Enabled = !_isConverting;
        }
    }

    /// <summary>
    /// Only items marked Done whose output file still exists can be played. The file opens with its
    /// default Windows application through the shell.
    /// </summary>
    private void PlayOutput(VideoItem item)
    {
        if (item == null || item.State != VideoItemState.Done || string.IsNullOrEmpty(item.OutputPath) || !File.Exists(item.OutputPath))
        {
            SetStatus("The converted video is not available.", Theme.Danger);
            return;
        }

        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = item.OutputPath,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            SetStatus("Could not open the video: " + ex.Message, Theme.Danger);
        }
    }

    private void ShowAbout()
    {
        using var dialog = new AboutDialog();
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Falls back in turn to the last output folder, then the custom folder, then the first queued
    /// file's folder. The path is quoted so folders with spaces open correctly in Explorer.
    /// </summary>
    private void OpenOutputFolder()
    {
        var folder = _lastOutputFolder;
        if (string.IsNullOrEmpty(folder) && !string.IsNullOrWhiteSpace(_customOutputFolder))
        {
            folder = _customOutputFolder;
        }

        if (string.IsNullOrEmpty(folder) && _items.Count > 0)
        {
            folder = Path.GetDirectoryName(_items[0].InputPath);
        }

        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
        {
            SetStatus("The output folder is not available yet.", Theme.TextMuted);
            return;
        }

        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = "\"" + folder + "\"",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            SetStatus("Could not open the folder: " + ex.Message, Theme.Danger);
        }
    }

    /// <summary>
    /// Opens Explorer with the output file selected. A missing file, or a failure to start
    /// Explorer, falls back to opening the folder.
    /// </summary>
    private void OpenOutputFile(VideoItem item)
    {
        if (item == null || string.IsNullOrEmpty(item.OutputPath) || !File.Exists(item.OutputPath))
        {
            OpenOutputFolder();
            return;
        }

        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = "/select,\"" + item.OutputPath + "\"",
                UseShellExecute = true
            });
        }
        catch
        {
            OpenOutputFolder();
        }
    }

    /// <summary>
    /// Shows the stored error for a card, or "Unknown error." when the card has none.
    /// </summary>
    private void ShowItemError(VideoItem item)
    {
        if (item == null)
        {
            return;
        }

        var text = "Could not convert:\n" + item.InputPath + "\n\n" +
                   (string.IsNullOrWhiteSpace(item.Error) ? "Unknown error." : item.Error);

        MessageBox.Show(this, text, "Conversion failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Walks the control tree depth first and attaches the drop handlers to every control, so a
    /// drop anywhere in the window reaches AddFiles.
    /// </summary>
    private void WireDropTree(Control root)
    {
        foreach (Control child in root.Controls)
        {
            WireDropTree(child);
        }

        AttachDrop(root);
    }

    private void AttachDrop(Control control)
    {
        control.AllowDrop = true;
        control.DragEnter += DragEnterHandler;
        control.DragLeave += DragLeaveHandler;
        control.DragDrop += DragDropHandler;
    }

    /// <summary>
    /// Accepts only file drops, and shows them as a copy. The drop zone is highlighted wherever in
    /// the window the drag enters.
    /// </summary>
    private void DragEnterHandler(object sender, DragEventArgs e)
    {
        if (_isConverting)
        {
            e.Effect = DragDropEffects.None;
            return;
        }

        if (e.Data != null && e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            e.Effect = DragDropEffects.Copy;
            _dropZone.SetDropHighlight(true);
        }
        else
        {
            e.Effect = DragDropEffects.None;
        }
    }

    private void DragLeaveHandler(object sender, EventArgs e)
    {
        _dropZone.SetDropHighlight(false);
    }

    /// <summary>
    /// Clears the highlight first so it goes away even when the drop is refused. A file drop
    /// supplies its paths as a string array.
    /// </summary>
    private void DragDropHandler(object sender, DragEventArgs e)
    {
        _dropZone.SetDropHighlight(false);

        if (_isConverting || e.Data == null || !e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            return;
        }

        var paths = e.Data.GetData(DataFormats.FileDrop) as string[];
        if (paths != null)
        {
            AddFiles(paths);
        }
    }

    /// <summary>
    /// With no run active, the window simply closes. During a run the user must confirm; answering
    /// No cancels the close.
    /// </summary>
    private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
    {
        if (!_isConverting)
        {
            _closing = true;
            return;
        }

        if (MessageBox.Show(
                this,
                "A conversion is still running. Cancel it and close VFC NXT?",
                "VFC NXT - Video File Converter",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question
            ) != DialogResult.Yes)
        {
            e.Cancel = true;
            return;
        }

        // _closing is set before cancelling so that late progress callbacks and the conversion's
        // finish path leave the UI alone.
        _closing = true;
        try
        {
            _cts?.Cancel();
        }
        catch
        {
            // The application is closing.
        }

        try
        {
            // Waits at most 2.5 s. Task.Wait throws AggregateException if the task ends canceled
            // or faulted, and that is swallowed here because the window is closing anyway.
            _activeTask?.Wait(2500);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Gives the full path, or the raw path (an empty string for null) when it cannot be resolved,
    /// so building the duplicate set never throws.
    /// </summary>
    private static string SafeFullPath(string path)
    {
        try
        {
            return Path.GetFullPath(path);
        }
        catch
        {
            return path ?? string.Empty;
        }
    }

    /// <summary>
    /// Keyboard shortcuts. Ctrl+O is always consumed, even though BrowseFiles ignores it during a
    /// run. Ctrl+Enter starts a run only when idle with files queued, and is always consumed.
    /// Escape is handled only while converting; otherwise it passes on.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == (Keys.Control | Keys.O))
        {
            BrowseFiles();
            return true;
        }

        if (keyData == (Keys.Control | Keys.Enter))
        {
            if (!_isConverting && _items.Count > 0)
            {
                ConvertButton_Click(this, EventArgs.Empty);
            }

            return true;
        }

        if (keyData == Keys.Escape && _isConverting)
        {
            CancelConversion();
            return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Also disposes the tooltip and any leftover token source when the window is disposed.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _toolTip.Dispose();
            _cts?.Dispose();
        }

        base.Dispose(disposing);
    }
}
