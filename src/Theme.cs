/*
 * Holds the shared colour palette and the DPI factor, and converts design lengths given for 96 DPI
 * into pixels.
 */
using System;
using System.Drawing;

namespace EldeFen
{
    /// <summary>Farben und DPI-Skalierung des dunklen Designs.</summary>
    static class Theme
    {
        public static float Scale = 1f;   // DpiX / 96, von den Fenstern gesetzt

        public static readonly Color Bg = Color.FromArgb(18, 20, 26);
        public static readonly Color Side = Color.FromArgb(13, 15, 20);
        public static readonly Color Card = Color.FromArgb(28, 31, 40);
        public static readonly Color Border = Color.FromArgb(46, 50, 62);
        public static readonly Color Text = Color.FromArgb(236, 238, 243);
        public static readonly Color Muted = Color.FromArgb(168, 174, 188);
        public static readonly Color Dim = Color.FromArgb(112, 118, 134);
        public static readonly Color AccentH = Color.FromArgb(92, 148, 255);
        public static readonly Color Green = Color.FromArgb(72, 207, 128);
        public static readonly Color Red = Color.FromArgb(255, 99, 99);

        // Länge in Pixeln bei der aktuellen DPI.
        public static int S(float v)
        {
            // Math.Round's default rounds halves to even: at Scale 1.25, S(130) is 162.5 and
            // becomes 162, while S(20) at Scale 1.5 gives 30.
            return (int)Math.Round(v * Scale);
        }
    }
}
