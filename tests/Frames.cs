using System;
using System.IO;

namespace Tests
{
    /// <summary>
    /// Frames for the scanner stand-in: 8-bit grayscale 640x480 BMPs with a dark disc (the pupil)
    /// on a lighter ground, pointed at through MISCAN_FRAME.
    /// </summary>
    static class Frames
    {
        public static byte[] Make(int cx, int cy, int r)
        {
            const int w = 640, h = 480, offset = 14 + 40 + 1024;
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);
            bw.Write((byte)'B'); bw.Write((byte)'M'); bw.Write(offset + w * h); bw.Write(0); bw.Write(offset);
            bw.Write(40); bw.Write(w); bw.Write(h); bw.Write((short)1); bw.Write((short)8);
            bw.Write(0); bw.Write(w * h); bw.Write(2835); bw.Write(2835); bw.Write(256); bw.Write(0);
            for (int i = 0; i < 256; i++)
            {
                bw.Write(new byte[] { (byte)i, (byte)i, (byte)i, 0 });
            }
            for (int y = h - 1; y >= 0; y--)
            {
                for (int x = 0; x < w; x++)
                {
                    bw.Write((byte)((x - cx) * (x - cx) + (y - cy) * (y - cy) < r * r ? 10 : 170));
                }
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Writes the frame and points the stand-in's camera at it; returns its bytes.
        /// </summary>
        public static byte[] Show(int cx, int cy, int r)
        {
            byte[] frame = Make(cx, cy, r);
            string path = Path.Combine(Path.GetTempPath(), "miscan-test-frame.bmp");
            File.WriteAllBytes(path, frame);
            Environment.SetEnvironmentVariable("MISCAN_FRAME", path);
            return frame;
        }

        public static void Hide()
        {
            Environment.SetEnvironmentVariable("MISCAN_FRAME", Path.Combine(Path.GetTempPath(), "miscan-no-frame.bmp"));
        }
    }
}
