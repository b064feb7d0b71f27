/*
 * Small helpers shared by the editor: safe file names, a random generator per thread, the mix
 * modes and colour arithmetic, and the bulb shapes a prop is drawn with.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;

namespace ZenriVel.DotNetShared
{
    public enum MixType
    {
        blend, mask, unmask, layered, vertical_wipe, horizontal_wipe
    }

    public enum PropBulbShapes
    {
        Round, Square, Triangle, Star, Opacity
    }

    public static class FileUtils
    {
        public static string MakeSafeFilename(string filename, char replacementChar)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
                filename = filename.Replace(c, replacementChar);
            return filename;
        }
    }

    public static class RandomProvider
    {
        private static readonly ThreadLocal<Random> random = new ThreadLocal<Random>(() => new Random());

        public static Random GetThreadRandom()
        {
            return random.Value;
        }
    }

    public static class ColorUtils
    {
        private static bool IsBlack(Color c) => c.R == 0 && c.G == 0 && c.B == 0;

        /// <summary>
        /// blend moves from c1 to c2 by percent; mask shows c1 only where c2 is dark, unmask only
        /// where c2 is lit, and layered puts c2 over c1 wherever c2 is lit.
        /// </summary>
        public static Color MixColors(Color c1, Color c2, MixType mixType, int percent)
        {
            switch (mixType)
            {
                case MixType.mask:
                    return IsBlack(c2) ? c1 : Color.Black;
                case MixType.unmask:
                    return IsBlack(c2) ? Color.Black : c1;
                case MixType.layered:
                    return IsBlack(c2) ? c1 : c2;
                default:
                    return Color.FromArgb((c1.R * (100 - percent) + c2.R * percent) / 100,
                        (c1.G * (100 - percent) + c2.G * percent) / 100,
                        (c1.B * (100 - percent) + c2.B * percent) / 100);
            }
        }

        public static Color MixMax(Color c1, Color c2)
        {
            return Color.FromArgb(Math.Max(c1.R, c2.R), Math.Max(c1.G, c2.G), Math.Max(c1.B, c2.B));
        }

        /// <summary>
        /// Moves each component percent of the way to full.
        /// </summary>
        public static Color Brighten(Color c, int percent)
        {
            return Color.FromArgb(c.R + (255 - c.R) * percent / 100, c.G + (255 - c.G) * percent / 100, c.B + (255 - c.B) * percent / 100);
        }

        public static Color Darken(Color c, float factor)
        {
            factor = Math.Max(0f, Math.Min(1f, factor));
            return Color.FromArgb((int)(c.R * factor), (int)(c.G * factor), (int)(c.B * factor));
        }

        /// <summary>
        /// The sequencing program stores colours as 0xBBGGRR.
        /// </summary>
        public static Color FromLorColor(int lorColor)
        {
            return Color.FromArgb(lorColor & 0xFF, (lorColor >> 8) & 0xFF, (lorColor >> 16) & 0xFF);
        }

        /// <summary>
        /// How far, from 0 to 1, the effect colour lights a bulb of the given colour: the smallest
        /// ratio over the components the bulb has.
        /// </summary>
        public static float ApplyEffectColorToTradLight(Color effectColor, Color lightColor)
        {
            float pct = 1f;
            if (lightColor.R > 0) pct = Math.Min(pct, effectColor.R / (float)lightColor.R);
            if (lightColor.G > 0) pct = Math.Min(pct, effectColor.G / (float)lightColor.G);
            if (lightColor.B > 0) pct = Math.Min(pct, effectColor.B / (float)lightColor.B);
            return IsBlack(lightColor) ? 0f : pct;
        }
    }
}
