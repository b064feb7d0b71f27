/*
 * Values run 0 to 2, so an unset field defaults to Closed.
 */
using SelroVoEffects;

namespace ZenteTro
{
    public enum PropFreeformType
    {
        Closed,
        Connected,
        Unconnected,
    }
}
