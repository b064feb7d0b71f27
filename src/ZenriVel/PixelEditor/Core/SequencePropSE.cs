/*
 * Represents a prop, or a single channel, whose events are kept per channel rather than as pixel
 * effects. The prop constructor builds one event track per prop channel, matching each one to a
 * channel of the loaded sequence by its channel string; the channel constructor wraps one given
 * channel. Intensity lookups read the matching track's stored data directly. Only the id, name and
 * rank are written as XML, and ReadXml restores just the rank.
 */
using System;
using System.Linq;
using System.Xml;

using BelmeVan;

namespace ZenriVel.PixelEditor.Core
{
   public partial class SequencePropSE : SequencePropBase
   {
      private readonly SeqEventCollectionSE[] EventTracks;

      public override String PropName
      {
         // Without a prop, the name comes from the single track.
         get { return (PropOrGroup == null) ? EventTracks[0].GridDisplayName : PropOrGroup.Name; }
      }

      public override String PropId
      {
         get { return (PropOrGroup == null) ? String.Empty : PropOrGroup.id; }
      }

      public override SeqEventCollectionBase GetEventTrack(Int32 trackIdx)
      {
         return EventTracks[trackIdx];
      }

      /// <summary>
      /// A track with no intensity data reports 0 and no effect. Otherwise every tick counts as
      /// having an effect, even at intensity 0.
      /// </summary>
      public override void GetIntensityValue(Int32 channelIdx, Int32 tick, out Byte intensity, out Boolean hasEffect)
      {
         Byte[] iData = EventTracks[channelIdx].IntensityData;
         if (iData == null)
         {
            intensity = 0;
            hasEffect = false;
         }
         else
         {
            intensity = iData[tick];
            hasEffect = true;
         }
      }

      public override Int32 EventTrackCount { get { return EventTracks.Count(); } }

      public override PropSequenceMethod SequenceMethod { get { return PropSequenceMethod.Traditional; } }

      public override void WriteXml(XmlWriter writer)
      {
         writer.WriteStartElement(XmlTag);
         writer.WriteAttributeString("id", PropId);
         writer.WriteAttributeString("name", PropName);
         writer.WriteAttributeString("Rank", Rank.ToString());
         writer.WriteEndElement();
      }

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
