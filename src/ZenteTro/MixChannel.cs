/*
 * Selects the left, right or combined mix; GetMixedColor takes it as its index.
 */
namespace ZenteTro
{
    public enum MixChannel { left = 0, right = 1, combined = 2 }
}
