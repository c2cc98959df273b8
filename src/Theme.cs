using System.Drawing;

namespace VfcNxt;

/// <summary>
/// Colours and fonts shared by every window. UiScale is the DPI factor that MainForm measures and
/// the drawn controls use for their own pixel sizes.
/// </summary>
internal static class Theme
{
    public static float UiScale { get; set; } = 1f;

    public static readonly Color Background = Color.FromArgb(243, 245, 249);
    public static readonly Color HeaderBackground = Color.White;
    public static readonly Color Surface = Color.White;
    public static readonly Color FieldFill = Color.FromArgb(248, 250, 253);
    public static readonly Color Border = Color.FromArgb(222, 228, 237);
    public static readonly Color TextPrimary = Color.FromArgb(23, 31, 46);
    public static readonly Color TextSecondary = Color.FromArgb(84, 96, 116);
    public static readonly Color TextMuted = Color.FromArgb(136, 147, 164);
    public static readonly Color Accent = Color.FromArgb(37, 99, 235);
    public static readonly Color AccentSoft = Color.FromArgb(232, 240, 254);
    public static readonly Color AccentDark = Color.FromArgb(29, 78, 216);
    public static readonly Color Success = Color.FromArgb(22, 163, 74);
    public static readonly Color Warning = Color.FromArgb(217, 119, 6);
    public static readonly Color Danger = Color.FromArgb(220, 38, 38);

    public static Font Font(float size)
    {
        return new Font("Segoe UI", size, FontStyle.Regular);
    }

    /// <summary>
    /// Where Segoe UI Semibold is not installed the bold style of the fallback face is used.
    /// </summary>
    public static Font Semibold(float size)
    {
        var font = new Font("Segoe UI Semibold", size, FontStyle.Regular);
        if (font.Name == "Segoe UI Semibold")
        {
            return font;
        }

        font.Dispose();
        return new Font("Segoe UI", size, FontStyle.Bold);
    }
}
