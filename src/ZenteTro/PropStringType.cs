/*
 * String kinds; imports pick RGB for pixel fixtures, otherwise Traditional or DumbRGB by channel
 * type.
 */
namespace ZenteTro
{
    public enum PropStringType { Traditional, RGB, DumbRGB }
}
