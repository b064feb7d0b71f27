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
   public class SequencePropSE : SequencePropBase
   {
      private readonly SeqEventCollectionSE[] EventTracks;

      public SequencePropSE(IPropOrGroup prop, SequenceClass seq)
         : base(prop, seq)
      {
         // The track index equals the prop's channel index, which GetEventTrack and
         // GetIntensityValue rely on.
         EventTracks = new SeqEventCollectionSE[prop.TotalChannels()];
         for (Int32 i = 0; i < EventTracks.Length; i++)
         {
            String csname = prop.ChannelString(i);
            IChannel seChannel = seq.FindSEChannel(csname);
            EventTracks[i] = new SeqEventCollectionSE(this, seChannel);
         }

         Rank = 0;    // for ordering in the sequence editor grid
      }
      public SequencePropSE(SequenceClass seq, IChannel channel)
         : base(null, seq)
      {
         EventTracks = new SeqEventCollectionSE[1];
         EventTracks[0] = new SeqEventCollectionSE(this, channel);
         Rank = 0;
      }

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

      public override void ReadXml(XmlReader reader)
      {
         // Rank is read when present. Otherwise it becomes 4 only when ShowInGrid is "True", and
         // it keeps the constructor's 0 in every other case.
         reader.MoveToContent();
         String sRank = reader.GetAttribute("Rank");
         String sShowInGrid = reader.GetAttribute("ShowInGrid");    // for Pre-split version 3 format
         if (!String.IsNullOrEmpty(sRank))
            Rank = Convert.ToInt32(sRank);
         else if (sShowInGrid == "True")
            Rank = 4;  // for Pre-split version 3 format
      }

   }
}
