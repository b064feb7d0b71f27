namespace ZenriVel.PixelEditor.Core
{
    /// <summary>
    /// The first member, value 0, is the default for a new field.
    /// </summary>
    public enum IntensityDataStateEnum
    {
        unknown,
        calculating,
        ready,
        error
    }
}
