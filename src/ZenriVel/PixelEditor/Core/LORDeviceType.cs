namespace ZenriVel.PixelEditor.Core
{
    /// <summary>
    /// Numbered explicitly, so values must stay fixed; reordering or renumbering would change
    /// stored meanings.
    /// </summary>
    public enum LORDeviceType
    {
        None = 0,
        LOR = 1,
        DIGITAL_IO = 2,
        X10 = 3,
        DASHER = 4,
        BSOFT_DIGITAL_IO = 5,
        SEQUENCE = 6,
        DMX = 7
    }
}
