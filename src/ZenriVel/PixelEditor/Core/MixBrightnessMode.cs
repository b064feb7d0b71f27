namespace ZenriVel.PixelEditor.Core
{
    public enum MixBrightnessMode
    {
        full,
        manual,
        strobe,
        fade_in_and_out
    }

}
