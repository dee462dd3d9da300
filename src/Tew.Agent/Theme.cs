using System.Drawing;

namespace Tew.Agent;

/// <summary>
/// The ecosystem's palette, shared with the Mac app and pwa.css so all three read as one product.
/// </summary>
public static class Theme
{
    /// <summary>
    /// Kept in step with the Mac app and pwa.css, so a change to any colour here belongs in all
    /// three.
    /// </summary>
    public static readonly Color Paper = Color.FromArgb(251, 252, 253);
    public static readonly Color Surface = Color.FromArgb(255, 255, 255);
    public static readonly Color Ink = Color.FromArgb(20, 24, 29);
    public static readonly Color Muted = Color.FromArgb(85, 96, 109);
    public static readonly Color Rule = Color.FromArgb(201, 209, 218);
    public static readonly Color Accent = Color.FromArgb(31, 78, 140);
    public static readonly Color AccentInk = Color.FromArgb(255, 255, 255);
    public static readonly Color Good = Color.FromArgb(27, 122, 62);
    public static readonly Color Warn = Color.FromArgb(168, 35, 27);

    /// <summary>
    /// A font that ships with Windows, so the form looks the same on any machine.
    /// </summary>
    public static readonly string FontFamily = "Segoe UI";
}
