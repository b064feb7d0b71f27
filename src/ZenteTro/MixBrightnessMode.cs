/*
 * Brightness modes for a mix, with fixed numeric values from zero to three.
 */
namespace ZenteTro
{
    public enum MixBrightnessMode {full =0, manual = 1, strobe = 2, fade_in_and_out = 3}
}
