namespace ZenriVel.PixelEditor.Core
{
    public enum PropShapeType
    {
        Predefined,
        Custom
    }
}
