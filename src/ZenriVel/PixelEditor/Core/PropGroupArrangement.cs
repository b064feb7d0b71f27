namespace ZenriVel.PixelEditor.Core
{
    public enum PropGroupArrangement
    {
        Horizontal,
        Vertical,
        Preview,
        Nested,
        none
    }
}
