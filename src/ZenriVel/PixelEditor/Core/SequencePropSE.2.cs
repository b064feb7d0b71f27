using System;
using System.Linq;
using BelmeVan;

namespace ZenriVel.PixelEditor.Core
{
    public partial class SequencePropSE : SequencePropBase
    {
        public SequencePropSE(IPropOrGroup prop, SequenceClass seq) : base(prop, seq)
        {
            // One single-channel track per prop channel, each tied to the sequence channel found
            // by that channel's name.
            EventTracks = new SeqEventCollectionSE[prop.TotalChannels()];
            for (int i = 0; i < EventTracks.Length; ++i)
            {
                string channelName = prop.ChannelString(i);
                IChannel channel = seq.FindSEChannel(channelName);
                EventTracks[i] = new SeqEventCollectionSE(this, channel);
            }
            Rank = (int)PropDisplayRetrievalType.None;
        }

        /// <summary>
        /// Wraps a lone channel that has no prop, so there is no prop to take the name from.
        /// </summary>
        public SequencePropSE(SequenceClass seq, IChannel channel) : base(null, seq)
        {
            EventTracks = new SeqEventCollectionSE[1] {
                new SeqEventCollectionSE(this, channel)
            };
            Rank = (int)PropDisplayRetrievalType.None;
        }

        public override void ReadXml(System.Xml.XmlReader reader)
        {
            reader.MoveToContent();
            string rank = reader.GetAttribute("Rank");
            string showInGrid = reader.GetAttribute("ShowInGrid");
            // Files with no Rank fall back to the ShowInGrid flag. When both are missing, the rank
            // set in the constructor stays.
            if (!string.IsNullOrEmpty(rank))
                Rank = Convert.ToInt32(rank);
            else if (showInGrid == "True") //Case When upgrading
                Rank = (int)PropDisplayRetrievalType.EffectGrid;
        }
    }
}
