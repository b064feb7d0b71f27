using System;
using System.Collections.Generic;

namespace ZenriVel.PixelEditor.Core
{
    public interface IPropOrGroup
    {
        string id { get; }
        string Name { get; }

        PropSequenceMethod SequenceMethod { get; }
        PropGroupArrangement Arrangement { get; }
        int BufferHt { get; }
        int BufferWi { get; }
        /// <summary>
        /// Returns one channel's text by index; pair it with TotalChannels to stay in range.
        /// </summary>
        string ChannelString(int index);
        int TotalChannels();

        List<PropClass> GetPropList();
        int PropCount { get; }

        /// <summary>
        /// The four boundaries are floats, so bounds can fall between whole buffer cells.
        /// </summary>
        float propBoundaryLeft { get; }
        float propBoundaryRight { get; }
        float propBoundaryBottom { get; }
        float propBoundaryTop { get; }
        /// <summary>
        /// Settable, unlike the other members, so effects may change the bulb size.
        /// </summary>
        int EffectBulbSize { get; set; }

        /// <summary>
        /// Compare with a stored time to see whether the prop was set up again.
        /// </summary>
        DateTime LastInitTime { get; }
        event EventHandler OnUpdate;
    }
}
