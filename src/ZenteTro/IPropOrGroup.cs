using System;
using System.Collections.Generic;

namespace ZenteTro
{
    /// <summary>
    /// Common view of a single prop or a group of props for sequencing and drawing.
    /// </summary>
    public interface IPropOrGroup
    {
        // unique ID. Guid is good, but not for editor metadata (xml) which we want to be
        // as human readable as possible. It must be unique per-session.
        string id { get; }

        // custom user-set name of the Prop or group
        string Name { get; }
        PropSequenceMethod SequenceMethod { get; }
        PropGroupArrangement Arrangement { get; }
        int BufferHt { get; }
        int BufferWi { get; }
        string ChannelString(int index);
        int TotalChannels();
        List<PropClass> GetPropList();
        int PropCount { get; }
        float propBoundaryLeft { get; }
        float propBoundaryRight { get; }
        float propBoundaryBottom { get; }
        float propBoundaryTop { get; }
        int EffectBulbSize { get; set;}
        DateTime LastInitTime { get; }
        /// <summary>
        /// Raised when the prop or group changes.
        /// </summary>
        event EventHandler OnUpdate;
    }
}
