/*
 * States of intensity data: unknown, calculating, ready, or stopped with an error.
 */
namespace ZenteTro
{
    public enum IntensityDataStateEnum
    {
        unknown,
        calculating,
        ready,
        error
    }
}
