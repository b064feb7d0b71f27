/*
 * Small replacement for the outside AVI library, which is not served here: it writes an
 * uncompressed AVI file with one video stream of 32-bit frames, and an idx1 index when asked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace RiffLib
{
    public enum BitsPerPixel
    {
        Bpp32 = 32
    }

    public class AviWriter : IDisposable
    {
        private readonly string m_path;
        private VideoStream m_stream;
        private bool m_closed;

        public AviWriter(string path)
        {
            m_path = path;
        }

        public decimal FramesPerSecond { get; set; } = 25;
        public bool EmitIndex1 { get; set; }

        public VideoStream AddVideoStream(int width, int height, BitsPerPixel bitsPerPixel)
        {
            m_stream = new VideoStream(width, height, (int)bitsPerPixel);
            return m_stream;
        }

        public void Close()
        {
            if (m_closed || m_stream == null)
                return;
            m_closed = true;
            var s = m_stream;
            int frameSize = s.Width * s.Height * s.Bits / 8;
            var avih = new MemoryStream();
            var w = new BinaryWriter(avih);
            w.Write((int)(1000000 / FramesPerSecond)); w.Write(0); w.Write(0); w.Write(EmitIndex1 ? 0x10 : 0);
            w.Write(s.Frames.Count); w.Write(0); w.Write(1); w.Write(frameSize); w.Write(s.Width); w.Write(s.Height);
            w.Write(new byte[16]);
            var strh = new MemoryStream();
            w = new BinaryWriter(strh);
            w.Write(Encoding.ASCII.GetBytes("vids")); w.Write(0); w.Write(0); w.Write(0); w.Write(0);
            w.Write(1000); w.Write((int)(FramesPerSecond * 1000)); w.Write(0); w.Write(s.Frames.Count); w.Write(frameSize);
            w.Write(-1); w.Write(0); w.Write((short)0); w.Write((short)0); w.Write((short)s.Width); w.Write((short)s.Height);
            var strf = new MemoryStream();
            w = new BinaryWriter(strf);
            w.Write(40); w.Write(s.Width); w.Write(s.Height); w.Write((short)1); w.Write((short)s.Bits); w.Write(0);
            w.Write(frameSize); w.Write(0); w.Write(0); w.Write(0); w.Write(0);

            byte[] strl = List("strl", Chunk("strh", strh.ToArray()), Chunk("strf", strf.ToArray()));
            byte[] hdrl = List("hdrl", Chunk("avih", avih.ToArray()), strl);
            var frames = new List<byte[]>();
            var idx = new MemoryStream();
            var iw = new BinaryWriter(idx);
            int offset = 4;
            foreach (var f in s.Frames)
            {
                byte[] chunk = Chunk("00db", f.Item2);
                frames.Add(chunk);
                iw.Write(Encoding.ASCII.GetBytes("00db")); iw.Write(f.Item1 ? 0x10 : 0); iw.Write(offset); iw.Write(f.Item2.Length);
                offset += chunk.Length;
            }
            byte[] movi = List("movi", frames.ToArray());
            var parts = new List<byte[]> { hdrl, movi };
            if (EmitIndex1)
                parts.Add(Chunk("idx1", idx.ToArray()));
            File.WriteAllBytes(m_path, Riff("AVI ", parts.ToArray()));
        }

        private static byte[] Chunk(string id, byte[] data)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes(id)); w.Write(data.Length); w.Write(data);
            if ((data.Length & 1) == 1) w.Write((byte)0);
            return ms.ToArray();
        }

        private static byte[] Riff(string type, byte[][] parts, string head = "RIFF")
        {
            var ms = new MemoryStream();
            ms.Write(Encoding.ASCII.GetBytes(type));
            foreach (var p in parts) ms.Write(p);
            byte[] body = ms.ToArray();
            var outer = new MemoryStream();
            var w = new BinaryWriter(outer);
            w.Write(Encoding.ASCII.GetBytes(head)); w.Write(body.Length); w.Write(body);
            return outer.ToArray();
        }

        private static byte[] List(string type, params byte[][] parts) => Riff(type, parts, "LIST");

        public void Dispose()
        {
            Close();
        }
    }

    public class VideoStream
    {
        internal readonly List<Tuple<bool, byte[]>> Frames = new List<Tuple<bool, byte[]>>();

        internal VideoStream(int width, int height, int bits)
        {
            Width = width;
            Height = height;
            Bits = bits;
        }

        public int Width { get; }
        public int Height { get; }
        public int Bits { get; }

        public void WriteFrame(bool isKeyFrame, byte[] data, int startIndex, int count)
        {
            var frame = new byte[count];
            Array.Copy(data, startIndex, frame, 0, count);
            Frames.Add(Tuple.Create(isKeyFrame, frame));
        }
    }
}
