/*
 * Stand-in for the sequencing program's path library, which is not part of this library. A rooted
 * name is returned as it is; a relative one is placed in the folder for its kind under the data
 * folder named by the ZENRIVEL_DATA environment variable (the current folder when it is unset).
 */
using System;
using System.IO;

namespace ZenriVel.PixelEditor.Core
{
    public static class LORPath
    {
        public enum enumLORPathID
        {
            MusicPath,
            MyPicturesFolder,
            PreviewBackground
        }

        public static string ResolveFilePath(string filename, enumLORPathID pathId)
        {
            if (Path.IsPathRooted(filename))
                return filename;
            string dataFolder = Environment.GetEnvironmentVariable("ZENRIVEL_DATA") ?? Directory.GetCurrentDirectory();
            return Path.Combine(dataFolder, pathId.ToString(), filename);
        }
    }
}
