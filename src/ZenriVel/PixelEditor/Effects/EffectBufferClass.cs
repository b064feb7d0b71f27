/*
 * The pixel array effects draw into, the effect buffer that adds the running tick and the palette,
 * a saved palette, and a value range that can change over an effect's run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using ZenriVel.DotNetShared;

namespace ZenriVel.PixelEditor.Effects
{
    public class rgbArrayClass : IDisposable
    {
        private Color[,] m_pixels = new Color[0, 0];

        public int width => m_pixels.GetLength(0);
        public int height => m_pixels.GetLength(1);

        public void InitBuffer(int newWidth, int newHeight)
        {
            m_pixels = new Color[newWidth, newHeight];
            Clear();
        }

        public void Clear()
        {
            for (int x = 0; x < width; x++)
                for (int y = 0; y < height; y++)
                    m_pixels[x, y] = Color.Black;
        }

        public void SetRGB(int x, int y, byte r, byte g, byte b)
        {
            SetColor(x, y, Color.FromArgb(r, g, b));
        }

        public void SetColor(int x, int y, Color c)
        {
            if (x >= 0 && y >= 0 && x < width && y < height)
                m_pixels[x, y] = c;
        }

        /// <summary>
        /// A point outside the array is black.
        /// </summary>
        public Color GetColor(int x, int y)
        {
            return x >= 0 && y >= 0 && x < width && y < height ? m_pixels[x, y] : Color.Black;
        }

        /// <summary>
        /// Four bytes a pixel, blue, green, red, 255; with bottomUp the last row comes first, as
        /// an uncompressed video frame stores it.
        /// </summary>
        public byte[] GetBytes(bool bottomUp)
        {
            var data = new byte[width * height * 4];
            int i = 0;
            for (int row = 0; row < height; row++)
            {
                int y = bottomUp ? height - 1 - row : row;
                for (int x = 0; x < width; x++)
                {
                    Color c = m_pixels[x, y];
                    data[i++] = c.B;
                    data[i++] = c.G;
                    data[i++] = c.R;
                    data[i++] = 255;
                }
            }
            return data;
        }

        public void Dispose()
        {
            m_pixels = new Color[0, 0];
        }
    }

    public class EffectBufferClass : rgbArrayClass
    {
        private readonly PaletteClass m_palette = new PaletteClass();

        public EffectBufferClass(int width, int height)
        {
            InitBuffer(width, height);
        }

        public long StartTick { get; private set; }
        public long ExpectedTicks { get; set; }
        public long AbsoluteTick { get; set; }

        /// <summary>
        /// Ticks since the effect started.
        /// </summary>
        public long EffectTick => AbsoluteTick - StartTick;

        /// <summary>
        /// How far the effect has run, from 0 at its start to 1 at its end.
        /// </summary>
        public double TimeRatio => ExpectedTicks <= 0 ? 0 : Math.Max(0, Math.Min(1, EffectTick / (double)ExpectedTicks));

        public void StartEffect(long startTick, long endTick)
        {
            StartTick = startTick;
            ExpectedTicks = endTick - startTick;
            AbsoluteTick = startTick;
        }

        public int ColorCount => m_palette.ColorCount;

        public void AddPaletteEntry(Color startColor, Color endColor, bool active)
        {
            m_palette.AddPaletteEntry(startColor, endColor, active);
        }

        public List<Color> ActiveColors(double ratio)
        {
            return m_palette.ActiveColors(ratio);
        }

        public string Palette2String()
        {
            return m_palette.Palette;
        }

        public void String2Palette(string palette)
        {
            m_palette.Palette = palette;
        }
    }

    /// <summary>
    /// Palette entries, each a start and an end colour and whether it is in use, kept as
    /// "RRGGBB,RRGGBB,1" entries joined by ';'.
    /// </summary>
    public class PaletteClass : SharedObjectBase
    {
        private readonly List<Tuple<Color, Color, bool>> m_entries = new List<Tuple<Color, Color, bool>>();

        public PaletteClass() : base(null)
        {
        }

        public PaletteClass(string newid) : base(newid)
        {
        }

        public int ColorCount => m_entries.Count;

        public void AddPaletteEntry(Color startColor, Color endColor, bool active)
        {
            m_entries.Add(Tuple.Create(startColor, endColor, active));
        }

        /// <summary>
        /// Each active entry's colour at that point of the effect's run.
        /// </summary>
        public List<Color> ActiveColors(double ratio)
        {
            return m_entries.Where(e => e.Item3)
                .Select(e => ColorUtils.MixColors(e.Item1, e.Item2, MixType.blend, (int)(ratio * 100))).ToList();
        }

        private static string Hex(Color c) => c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");

        private static Color FromHex(string s) => Color.FromArgb(int.Parse(s, NumberStyles.HexNumber) | unchecked((int)0xFF000000));

        public string Palette
        {
            get { return string.Join(";", m_entries.Select(e => Hex(e.Item1) + "," + Hex(e.Item2) + "," + (e.Item3 ? "1" : "0"))); }
            set
            {
                m_entries.Clear();
                foreach (var entry in (value ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var parts = entry.Split(',');
                    AddPaletteEntry(FromHex(parts[0]), FromHex(parts[1]), parts[2] == "1");
                }
            }
        }
    }

    /// <summary>
    /// A value between Min and Max that runs from StartValue to EndValue over an effect; written
    /// "start,end".
    /// </summary>
    public class IntRange
    {
        public IntRange(int min, int max)
        {
            Min = min;
            Max = max;
            StartValue = EndValue = min;
        }

        public int Min { get; }
        public int Max { get; }
        public int StartValue { get; private set; }
        public int EndValue { get; private set; }

        private int Clamp(int value) => Math.Max(Min, Math.Min(Max, value));

        public void SetLockedValue(int value)
        {
            StartValue = EndValue = Clamp(value);
        }

        public int GetValue(double ratio)
        {
            return (int)Math.Round(StartValue + (EndValue - StartValue) * ratio);
        }

        public void FromString(string s)
        {
            var parts = s.Split(',');
            StartValue = Clamp(Convert.ToInt32(parts[0]));
            EndValue = Clamp(Convert.ToInt32(parts[parts.Length - 1]));
        }

        public override string ToString()
        {
            return StartValue + "," + EndValue;
        }
    }
}
