namespace ZenriVel.PixelEditor.Core
{
    public enum PropTraditionalType
    {
        Channel_per_color,
        Multicolor_string_1_ch,
        Strobe_string_1_ch
    }
}
