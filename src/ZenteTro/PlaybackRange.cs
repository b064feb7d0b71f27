/*
 * Spans of a sequence to play: visible, full, or from or to the visible part.
 */
namespace ZenteTro
{
    public enum PlaybackRange { visible, full, beginning2visible, visible2end}
}
