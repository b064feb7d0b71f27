namespace ZenriVel.PixelEditor.Core
{
    public enum MixChannel
    {
        /// <summary>
        /// Mixing works per channel, left and right, with combined joining both.
        /// </summary>
        left,
        right,
        combined
    }
}
