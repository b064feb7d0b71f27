namespace ZenriVel.PixelEditor.Core
{
    public enum PropLineType
    {
        Closed,
        Connected,
        Unconnected,
        Points
    }
}
