/*
 * The built-in effects: none draws nothing, colour wash fills the buffer with the palette's active
 * colours blended over the run, and movie plays the frames of an uncompressed AVI file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using ZenriVel.DotNetShared;

namespace ZenriVel.PixelEditor.Effects
{
    /// <summary>
    /// Draws nothing: each render clears the buffer. It has no parameters, so its parameter string
    /// is empty and reading or resetting parameters changes nothing.
    /// </summary>
    public class NoneEffect : EffectBaseClass
    {
        public override void Render()
        {
            buffer.Clear();
        }

        public override string Parms2String() => string.Empty;

        public override void String2Parms(string parms)
        {
        }

        public override void ResetParms()
        {
        }
    }

    /// <summary>
    /// Each render paints every pixel in one colour, taken from the palette's active colours at the
    /// buffer's time ratio. It is black when no colour is active, the single colour when one is,
    /// and otherwise a blend of two neighbouring colours.
    /// </summary>
    public class ColorWashEffect : EffectBaseClass
    {
        /// <summary>
        /// How many times the wash runs through the active colours during the effect.
        /// </summary>
        public int Cycles { get; set; } = 1;

        public override void Render()
        {
            double ratio = buffer.TimeRatio;
            var colors = buffer.ActiveColors(ratio);
            Color c = Color.Black;
            if (colors.Count == 1)
                c = colors[0];
            else if (colors.Count > 1)
            {
                // Cycles repeats the sweep, and % 1.0 restarts it on each cycle. For example,
                // ratio 0.375, Cycles 2 and three colours give 0.75 × 2 = pos 1.5, so idx is 1 and
                // the weight between colours 1 and 2 is 50.
                double pos = (ratio * Cycles % 1.0) * (colors.Count - 1);
                // The clamp keeps idx + 1 inside the list if pos ever reaches Count − 1.
                int idx = Math.Min((int)pos, colors.Count - 2);
                c = ColorUtils.MixColors(colors[idx], colors[idx + 1], MixType.blend, (int)((pos - idx) * 100));
            }
            for (int x = 0; x < buffer.width; x++)
                for (int y = 0; y < buffer.height; y++)
                    buffer.SetColor(x, y, c);
        }

        public override string Parms2String() => Cycles.ToString();

        /// <summary>
        /// Unlike ImportParms, this sets no lower bound of 1. Text that is not an integer makes
        /// Convert.ToInt32 throw.
        /// </summary>
        public override void String2Parms(string parms)
        {
            Cycles = Convert.ToInt32(parms);
        }

        public override void ResetParms()
        {
            Cycles = 1;
        }

        /// <summary>
        /// Only the colour-wash count is read. A missing key leaves Cycles as it was, and a value
        /// of 0 or less becomes 1.
        /// </summary>
        public override void ImportParms(string format, Dictionary<string, string> parms)
        {
            string count;
            if (parms.TryGetValue("SLIDER_ColorWash_Count", out count))
                Cycles = Math.Max(1, Convert.ToInt32(count));
        }
    }

    /// <summary>
    /// Each render loads the file's frames when Filename differs from the last load. It then copies
    /// one frame, chosen by the effect tick, into the buffer.
    /// </summary>
    public class MovieEffect : EffectBaseClass
    {
        public bool Loop { get; set; }
        public bool Stretch { get; set; }

        /// <summary>
        /// Holds the name that m_frames was loaded from. It is set before the file is read, so the
        /// same name is not read again until Filename changes or Dispose clears it.
        /// </summary>
        private string m_loadedFile;
        private int m_frameWidth, m_frameHeight;
        private readonly List<byte[]> m_frames = new List<byte[]>();

        /// <summary>
        /// Written "loop,stretch,filename" with the flags as 0 or 1.
        /// </summary>
        public override string Parms2String() => (Loop ? "1" : "0") + "," + (Stretch ? "1" : "0") + "," + Filename;

        public override void String2Parms(string parms)
        {
            // Splitting into at most three parts keeps any commas in the file name: "1,0,a,b.avi"
            // gives Loop true, Stretch false and Filename "a,b.avi". Fewer than three parts makes
            // the indexing throw.
            var parts = parms.Split(new[] { ',' }, 3);
            Loop = parts[0] == "1";
            Stretch = parts[1] == "1";
            Filename = parts[2];
        }

        public override void ResetParms()
        {
            Filename = string.Empty;
            Loop = false;
            Stretch = false;
        }

        /// <summary>
        /// Frame n of the file is shown on the effect's tick n; past the last frame the movie
        /// starts again when looping, or holds its last frame.
        /// </summary>
        public override void Render()
        {
            buffer.Clear();
            LoadFrames();
            if (m_frames.Count == 0)
                return;
            // A negative tick counts as 0. With 10 frames, tick 23 shows frame 3 when looping and
            // the last frame, 9, otherwise.
            long tick = Math.Max(0, buffer.EffectTick);
            byte[] frame = m_frames[(int)(Loop ? tick % m_frames.Count : Math.Min(tick, m_frames.Count - 1))];
            for (int x = 0; x < buffer.width; x++)
                for (int y = 0; y < buffer.height; y++)
                {
                    // Stretch scales by integer division: on a 10-wide buffer, a 40-pixel-wide
                    // frame maps x 3 to fx 12. Without Stretch, pixels past the frame's edge stay
                    // cleared.
                    int fx = Stretch ? x * m_frameWidth / buffer.width : x;
                    int fy = Stretch ? y * m_frameHeight / buffer.height : y;
                    if (fx >= m_frameWidth || fy >= m_frameHeight)
                        continue;
                    // Rows are stored bottom-up with 4 bytes per pixel in blue, green, red order.
                    // In a 2×2 frame, fy 0 and fx 1 read offset ((2 − 1 − 0) × 2 + 1) × 4 = 12.
                    int i = ((m_frameHeight - 1 - fy) * m_frameWidth + fx) * 4;
                    buffer.SetRGB(x, y, frame[i + 2], frame[i + 1], frame[i]);
                }
        }

        /// <summary>
        /// Reads the frame size from the stream format and every "00db" chunk as a 32-bit
        /// bottom-up frame.
        /// </summary>
        private void LoadFrames()
        {
            if (m_loadedFile == Filename)
                return;
            m_loadedFile = Filename;
            m_frames.Clear();
            if (!File.Exists(Filename))
                return;
            using (var reader = new BinaryReader(File.OpenRead(Filename)))
            {
                reader.ReadBytes(12);
                while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
                {
                    string id = Encoding.ASCII.GetString(reader.ReadBytes(4));
                    int size = reader.ReadInt32();
                    // Only the list's 4-byte type is read, so its child chunks are walked next as
                    // if they were top level. This is how the strf and 00db chunks nested in hdrl,
                    // strl and movi are reached.
                    if (id == "LIST")
                    {
                        reader.ReadBytes(4);
                        continue;
                    }
                    // RIFF pads chunk data to an even length, so a 5-byte chunk consumes 6 bytes.
                    byte[] data = reader.ReadBytes(size + (size & 1));
                    // Frames are 00db chunks whose size equals width × height × 4 from the strf
                    // chunk read earlier. For a 10 × 2 frame that is 80 bytes; chunks of other
                    // sizes are skipped.
                    if (id == "strf")
                    {
                        // The strf data here is a bitmap info header, with the width at byte 4 and
                        // the height at byte 8.
                        m_frameWidth = BitConverter.ToInt32(data, 4);
                        m_frameHeight = Math.Abs(BitConverter.ToInt32(data, 8));
                    }
                    else if (id == "00db" && size == m_frameWidth * m_frameHeight * 4)
                        m_frames.Add(data);
                }
            }
        }

        /// <summary>
        /// Drops the frames and the loaded name, so a later Render reads the file again.
        /// </summary>
        public override void Dispose()
        {
            m_frames.Clear();
            m_loadedFile = null;
        }
    }
}
