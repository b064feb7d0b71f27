/*
 * Sequencing method of a prop; imports choose PixelEditor for pixel fixtures, otherwise
 * Traditional.
 */
namespace ZenteTro
{
    public enum PropSequenceMethod {PixelEditor = 0, Traditional = 1}
}
