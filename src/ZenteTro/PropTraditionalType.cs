/*
 * Kinds of traditional string, with fixed numeric values from zero to two.
 */
namespace ZenteTro
{
    public enum PropTraditionalType {Channel_per_color = 0, Multicolor_string_1_ch = 1, Strobe_string_1_ch = 2}
}
