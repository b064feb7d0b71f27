using System.Linq;

namespace ZenriVel.PixelEditor.Core

    {
        /// <summary>
        /// distinguishes if we should just start draw effect from visible range, or if we should call it X times, as many as it takes to go from start to end
        /// </summary>
        public enum PlaybackRange
        {
            /// <summary>
            /// The default member, value 0, is what a new PlaybackRange field holds until set.
            /// </summary>
            visible,                    // default, just playback once at current tick
            full,                       // playback at all ticks from start to stop
            /// <summary>
            /// Draws from tick 0 up to the current tick.
            /// </summary>
            beginning2visible,          // playback from tick 0 to Current Tick
            /// <summary>
            /// Draws from the current tick up to the last tick.
            /// </summary>
            visible2end                 // playback from Current Tick to Last Tick
        }
}
