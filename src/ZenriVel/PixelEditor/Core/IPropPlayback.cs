namespace ZenriVel.PixelEditor.Core
{
    /// <summary>
    /// most basic playback interface;
    /// - can return color for any pixel in playback tick
    /// </summary>
    public interface IPropPlayback
    {
        IPropOrGroup PropOrGroup { get; }

        /// <summary>
        /// The color is picked per mix channel, so left and right can differ at the same pixel.
        /// </summary>
        System.Drawing.Color GetMixedColor(MixChannel mixIdx, int x, int y);

        /// <summary>
        /// The default of -1 on actualtick lets callers omit the tick; how -1 is read depends on
        /// the implementation.
        /// </summary>
        void DoTick(int actualtick = -1);
    }
}
