/*
 * Holds the shared colors and font factories for the WinForms UI, so every control draws from one
 * palette and one font family.
 */
using System.Drawing;

namespace CookieCleaner;

/// <summary>
/// Warm cream surfaces, brass accent, Segoe UI fonts.
/// </summary>
static class Theme
{
    /// <summary>
    /// Each call returns a new Font object. The caller owns it and is responsible for disposing it.
    /// </summary>
    public static Font Ui(float size = 10f, FontStyle style = FontStyle.Regular) =>
        new("Segoe UI", size, style);

    /// <summary>
    /// The weight comes from the separate Semibold face rather than FontStyle.Bold. If that face is
    /// not installed, the Font constructor falls back to a default font.
    /// </summary>
    public static Font UiSemibold(float size = 10f) =>
        new("Segoe UI Semibold", size, FontStyle.Regular);

    public static readonly Color WindowBg = Color.FromArgb(0xFB, 0xF7, 0xF2);
    public static readonly Color Surface = Color.White;
    public static readonly Color Header = Color.FromArgb(0xFF, 0xFC, 0xF8);
    public static readonly Color Text = Color.FromArgb(0x3D, 0x23, 0x14);
    public static readonly Color Muted = Color.FromArgb(0x7A, 0x5A, 0x3A);
    public static readonly Color Accent = Color.FromArgb(0x8B, 0x5A, 0x2B);
    public static readonly Color AccentDark = Color.FromArgb(0x5C, 0x33, 0x17);
    /// <summary>
    /// ChipOn and GridHeader use the same color value.
    /// </summary>
    public static readonly Color ChipOn = Color.FromArgb(0xF3, 0xE6, 0xD6);
    public static readonly Color Border = Color.FromArgb(0xE8, 0xD9, 0xC8);

    public static readonly Color Danger = Color.FromArgb(0xC4, 0x5C, 0x26);
    public static readonly Color Ok = Color.FromArgb(0x2F, 0x9E, 0x6B);

    public static readonly Color WarnBg = Color.FromArgb(0xFF, 0xF4, 0xD6);
    public static readonly Color WarnText = Color.FromArgb(0x8A, 0x5A, 0x00);

    public static readonly Color GridAlt = Color.FromArgb(0xFD, 0xF8, 0xF2);
    public static readonly Color GridHeader = Color.FromArgb(0xF3, 0xE6, 0xD6);
}
