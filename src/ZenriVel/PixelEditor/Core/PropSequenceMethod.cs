namespace ZenriVel.PixelEditor.Core
{
    public enum PropSequenceMethod
    {
        PixelEditor,
        Traditional
    }
}
