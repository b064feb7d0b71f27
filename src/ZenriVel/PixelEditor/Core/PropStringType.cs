namespace ZenriVel.PixelEditor.Core
{
    public enum PropStringType
    {
        Traditional,
        RGB,
        DumbRGB
    }
}
