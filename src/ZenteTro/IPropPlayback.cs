/*
 * Playback contract: advances a tick and reads the mixed color at an x,y cell.
 */
using System.Drawing;
namespace ZenteTro
{
    public interface IPropPlayback
    {
        IPropOrGroup PropOrGroup { get; }
        Color GetMixedColor(MixChannel mixIdx, int x, int y);       
        void DoTick(int actualtick=-1);
    }
}
