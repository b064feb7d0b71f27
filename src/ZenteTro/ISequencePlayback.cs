/*
 * DoTick advances playback of a prop or group; GetMixedColor reads one pixel's mixed color.
 */
using System.Drawing;
using System.Security.Cryptography;

namespace ZenteTro
{
    public interface ISequencePlayback
    {
        IPropOrGroup PropOrGroup { get; }
        int TimingMarkCSec { get; }
        Color GetMixedColor(MixChannel mixIdx, int x, int y);
        void DoTick(int actualtick = -1);
    }
}
