/*
 * Ways of drawing a prop's points, with fixed numeric values from zero to three.
 */
namespace ZenteTro
{
    public enum PropLineType { Closed = 0, Connected = 1, Unconnected = 2, Points = 3 };
}
