/*
 * The component's class types that the interfaces above name in their signatures. Each is the
 * plainest form that lets a managed class stand behind the interface it exposes.
 */
namespace BelmeVan
{
    public interface Channel : IChannel { }

    public interface TimingGrid : ITimingGrid { }

    public interface RGBChannel : IChannelGroup { }

    public interface ChannelGroupList : IChannelGroup { }

    public interface ChannelGroupNodeSnapshot { }

    public interface EffectEvent
    {
        int startCentisecond { get; }
        int endCentisecond { get; }
        int StartIntensityPercent { get; }
        int EndIntensityPercent { get; }
        enumEffectType EffectType { get; }
    }
}
