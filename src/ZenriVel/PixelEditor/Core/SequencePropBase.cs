/*
 * Base of a sequence's row for one prop, group or channel: its event tracks, its rank in the grid
 * and the parent groups whose effects also light its channels. Saved as a "SeqProp" element.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace ZenriVel.PixelEditor.Core
{
    /// <summary>
    /// A parent group's row and where the child's channels start inside it.
    /// </summary>
    public class SequencePropOffset
    {
        public SequencePropOffset(SequencePropBase seqProp, int offset)
        {
            SeqProp = seqProp;
            Offset = offset;
        }

        public SequencePropBase SeqProp { get; }
        public int Offset { get; }
    }

    public abstract class SequencePropBase : IDisposable
    {
        public const string XmlTag = "SeqProp";
        public readonly List<SequencePropOffset> ParentGroups = new List<SequencePropOffset>();

        protected SequencePropBase(IPropOrGroup prop, SequenceClass seq)
        {
            PropOrGroup = prop;
            Sequence = seq;
        }

        public IPropOrGroup PropOrGroup { get; private set; }
        public SequenceClass Sequence { get; private set; }
        public int Rank { get; set; }

        public virtual string PropName => PropOrGroup?.Name;
        public virtual string PropId => PropOrGroup?.id;

        public abstract SeqEventCollectionBase GetEventTrack(int trackIdx);
        public abstract int EventTrackCount { get; }
        public abstract PropSequenceMethod SequenceMethod { get; }
        public abstract void GetIntensityValue(int channelIdx, int tick, out byte intensity, out bool hasEffect);
        public abstract void WriteXml(XmlWriter writer);
        public abstract void ReadXml(XmlReader reader);

        /// <summary>
        /// Binds the row, and each pixel track's mixer, to another prop or group.
        /// </summary>
        public void UpdatePropOrGroup(IPropOrGroup prop)
        {
            PropOrGroup = prop;
            for (int i = 0; i < EventTrackCount; i++)
            {
                var track = GetEventTrack(i) as SeqEventCollectionPE;
                if (track != null)
                    track.rgbMix.PropOrGroup = prop;
            }
        }

        /// <summary>
        /// The brightest of this row's own value and each parent group's value for the channel.
        /// </summary>
        public byte GetCompositeIntensity(int channelIdx, int tick)
        {
            byte intensity;
            bool hasEffect;
            GetIntensityValue(channelIdx, tick, out intensity, out hasEffect);
            foreach (var parent in ParentGroups)
            {
                byte parentIntensity;
                parent.SeqProp.GetIntensityValue(channelIdx + parent.Offset, tick, out parentIntensity, out hasEffect);
                intensity = Math.Max(intensity, parentIntensity);
            }
            return intensity;
        }

        public int BufferSize()
        {
            return PropOrGroup == null ? 0 : PropOrGroup.BufferWi * PropOrGroup.BufferHt;
        }

        public virtual void Dispose()
        {
            for (int i = 0; i < EventTrackCount; i++)
                GetEventTrack(i).Dispose();
            ParentGroups.Clear();
        }
    }
}
