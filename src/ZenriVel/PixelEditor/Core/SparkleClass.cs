/*
 * Keeps a counter for each buffer cell, seeded with a random start from 0 to 9999, so each cell
 * can be read and advanced on its own.
 */
using ZenriVel.DotNetShared;

namespace ZenriVel.PixelEditor.Core {
    internal class SparkleClass {
        private int[,] arSparkle = new int[0, 0];

        public void InitBuffer(int newWidth, int newHeight) {
            arSparkle = new int[newWidth, newHeight];
            for (var x = 0; x < newWidth; x++) {
                for (var y = 0; y < newHeight; y++) {
                    arSparkle[x, y] = RandomProvider.GetThreadRandom().Next(10000);
                }
            }
        }

        /// <summary>
        /// Returns the value from before the increment.
        /// </summary>
        public int FetchAndIncr(int x, int y) {
            var retVal = arSparkle[x, y];
            arSparkle[x, y]++;
            return retVal;
        }

        /// <summary>
        /// Both are 0 until InitBuffer runs.
        /// </summary>
        public int width => arSparkle.GetLength(0);
        public int height => arSparkle.GetLength(1);
    }
}
