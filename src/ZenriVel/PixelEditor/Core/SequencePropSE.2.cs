/*
 * Represents a prop, or one bare channel, sequenced with traditional per-channel event tracks. The
 * first constructor creates one SeqEventCollectionSE per prop channel, bound to the sequence
 * channel found by that channel's name. The second constructor wraps a single channel with no
 * prop. Intensity queries read the byte array of the track for the requested channel. XML holds
 * only id, name and Rank, and reading restores Rank.
 */
using System;
using System.Linq;
using BelmeVan;

namespace ZenriVel.PixelEditor.Core
{
    public class SequencePropSE : SequencePropBase
    {
        /// <summary>
        /// Indexed by channel number, so channelIdx in GetIntensityValue selects a track directly.
        /// </summary>
        private readonly SeqEventCollectionSE[] EventTracks;

        public SequencePropSE(IPropOrGroup prop, SequenceClass seq) : base(prop, seq)
        {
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
        /// With no prop, the name comes from the track's grid display name and the id is empty.
        /// </summary>
        public SequencePropSE(SequenceClass seq, IChannel channel) : base(null, seq)
        {
            EventTracks = new SeqEventCollectionSE[1] {
                new SeqEventCollectionSE(this, channel)
            };
            Rank = (int)PropDisplayRetrievalType.None;
        }

        public override string PropName { get { return PropOrGroup != null ? PropOrGroup.Name : EventTracks[0].GridDisplayName; }}
        public override string PropId { get { return(PropOrGroup != null ? PropOrGroup.id : string.Empty); }}
        public override SeqEventCollectionBase GetEventTrack(int trackIdx) { return EventTracks[trackIdx]; }
        public override void GetIntensityValue(int channelIdx, int tick, out byte intensity, out bool hasEffect)
        {
            // A track without data reports no effect, and any non-null array counts as having an
            // effect on every tick.
            byte[] intensityData = EventTracks[channelIdx].IntensityData;

            if (intensityData == null)
            {
                intensity = 0;
                hasEffect = false;
            }
            else
            {
                intensity = intensityData[tick];
                hasEffect = true;
            }    
        }
        public override int EventTrackCount { get { return EventTracks.Count(); } }
        public override PropSequenceMethod SequenceMethod { get { return PropSequenceMethod.Traditional; } }
        public override void WriteXml(System.Xml.XmlWriter writer)
        {
            writer.WriteStartElement(XmlTag);
            writer.WriteAttributeString("id", PropId);
            writer.WriteAttributeString("name", PropName);
            writer.WriteAttributeString("Rank", Rank.ToString());
            writer.WriteEndElement();
        }

        /// <summary>
        /// Rank wins when present; otherwise a legacy ShowInGrid value of "True" maps to the effect
        /// grid, and any other input keeps the None rank set by the constructor.
        /// </summary>
        public override void ReadXml(System.Xml.XmlReader reader)
        {
            reader.MoveToContent();
            string rank = reader.GetAttribute("Rank");
            string showInGrid = reader.GetAttribute("ShowInGrid");
            if (!string.IsNullOrEmpty(rank))
                Rank = Convert.ToInt32(rank);
            else if (showInGrid == "True") //Case When upgrading
                Rank = (int)PropDisplayRetrievalType.EffectGrid;
        }
    }
}
