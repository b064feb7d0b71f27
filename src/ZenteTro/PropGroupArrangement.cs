/*
 * How a group lays out its props; groups from the visualizer import use Preview.
 */
namespace ZenteTro
{
    public enum PropGroupArrangement { Horizontal, Vertical, Preview, none }
}
