/*
 * Holds the app's fixed WPF colors, built from opaque RGB bytes, and two font families, and turns
 * a color into a brush on request. Each call to B makes a new frozen SolidColorBrush, so callers
 * share colors but not brush instances.
 */
using System.Windows.Media;

namespace TalveVia
{
    /// <summary>Brand palette: obsidian and forest, a moss and copper accent.</summary>
    internal static class Brand
    {
        static Color Rgb(byte r, byte g, byte b) { return Color.FromRgb(r, g, b); }

        public static readonly Color Obsidian = Rgb(16, 19, 16);
        public static readonly Color Surface = Rgb(23, 29, 24);
        public static readonly Color Forest = Rgb(32, 43, 35);
        public static readonly Color Active = Rgb(42, 57, 45);
        public static readonly Color Moss = Rgb(83, 107, 82);
        public static readonly Color MossLight = Rgb(108, 129, 104);
        public static readonly Color Sage = Rgb(168, 180, 157);
        public static readonly Color Copper = Rgb(183, 125, 85);
        public static readonly Color Bone = Rgb(229, 230, 221);
        public static readonly Color Muted = Rgb(149, 156, 145);
        public static readonly Color Border = Rgb(41, 51, 43);
        public static readonly Color Danger = Rgb(217, 138, 122);
        public static readonly Color Warn = Rgb(224, 160, 80);

        /// <summary>
        /// A comma-separated family list makes WPF use the first listed face that is installed and
        /// fall back to the next one.
        /// </summary>
        public static readonly FontFamily Display = new FontFamily("Segoe UI Variable Display, Segoe UI");
        public static readonly FontFamily Text = new FontFamily("Segoe UI Variable Text, Segoe UI");

        /// <summary>
        /// Freezing makes the brush immutable, so it can be shared across elements and used from
        /// threads other than the one that created it.
        /// </summary>
        public static SolidColorBrush B(Color c)
        {
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        /// <summary>
        /// The opacity is set on the brush, from 0 (transparent) to 1 (opaque), and the color's own
        /// alpha stays as it is.
        /// </summary>
        public static SolidColorBrush B(Color c, double opacity)
        {
            var b = new SolidColorBrush(c) { Opacity = opacity };
            b.Freeze();
            return b;
        }
    }
}
