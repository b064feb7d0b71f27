/*
 * Binds a prop or group to two parallel event tracks of pixel-editor effects, and drives, queries
 * and serializes both tracks together. Playback shares one current tick: ResetTicks sets it, and
 * DoTick advances it or jumps to a given tick before passing it to every track. Intensity and
 * colour queries combine the two tracks by taking the maximum, and GetMixedColor can also read
 * either track alone. ImportSESequence turns a prop's existing per-channel sequence data into an
 * AVI movie and places it as one effect on track 0. RemoveChannelsFromSESequence clears those
 * migrated channels from the sequence.
 */
using System;
using System.Linq;
using System.Xml;
using System.Drawing;
using ZenriVel.PixelEditor.Effects;
using ZenriVel.DotNetShared;

using RiffLib;

using BelmeVan;

namespace ZenriVel.PixelEditor.Core
{
    public class SequencePropPE : SequencePropBase, IPropPlayback
    {
        /// <summary>
        /// Indexes 0 and 1 are the two tracks, which GetMixedColor reads as left and right.
        /// </summary>
        private readonly SeqEventCollectionPE[] EventTracks = new SeqEventCollectionPE[2];
        private int m_CurrentTick;

        public SequencePropPE(IPropOrGroup prop, SequenceClass seq) : base(prop, seq)
        {
            EventTracks = new SeqEventCollectionPE[2];
            for (var i = 0; i < EventTracks.Length; i++)
            {
                EventTracks[i] = new SeqEventCollectionPE(this, prop);
                // Only the first track carries the prop's name for grid display; the second track
                // gets an empty name.
                EventTracks[i].GridDisplayName = i == 0 ? PropOrGroup.Name : string.Empty;
            }
            // Rank defaults to 1 for a single prop and 2 for anything else, and ReadXml may
            // overwrite it.
            Rank = (prop is PropClass) ? 1 : 2;
        }

        public override SeqEventCollectionBase GetEventTrack(int trackIdx)
        {
            return EventTracks[trackIdx];
        }

        public SeqEventCollectionPE GetEventTrackPE(int trackIdx)
        {
            return EventTracks[trackIdx];
        }

        public override int EventTrackCount { get { return EventTracks.Count(); } }

        public override PropSequenceMethod SequenceMethod { get { return PropSequenceMethod.PixelEditor; } }

        public void ResetTicks(int firstTick)
        {
            m_CurrentTick = firstTick;
            for (var i = 0; i < EventTracks.Length; i++) EventTracks[i].Reset(firstTick);
        }

        public int EventCount()
        {
            var num = 0;
            for (var i = 0; i < EventTracks.Length; i++) num += EventTracks[i].EventCount;
            return num;
        }

        public void DoTick(int actualtick = -1)
        {
            // A negative or omitted tick advances playback by one; any other value jumps to that
            // tick. For example, after ResetTicks(0), DoTick() processes tick 1.
            m_CurrentTick = (actualtick < 0) ? m_CurrentTick + 1 : actualtick;
            for (var i = 0; i < EventTracks.Length; i++) EventTracks[i].DoTick(m_CurrentTick);
        }

        public override void GetIntensityValue(int channelIdx, int tick, out byte intensity, out bool hasEffect)
        {
            intensity = 0;
            hasEffect = false;
            for (var i = 0; i < EventTracks.Length; i++)
            {
                bool eff;
                byte inten;
                EventTracks[i].GetIntensityValue(channelIdx, tick, out inten, out eff);
                // The tracks combine by maximum: intensities 40 and 200 give 200, and hasEffect is
                // true if either track has an effect.
                intensity = Math.Max(intensity, inten);
                hasEffect |= eff;
            }
            
        }

        //**** Support for converting SE sequences *****

        public int RemoveChannelsFromSESequence()
        {
            var prp = PropOrGroup as PropClass;
            var cnt = 0;
            if(prp != null)
            {
                foreach (var node in prp.NodeList)
                {
                    for (int i = 0; i < node.ChannelCount; i++)
                    {
                        // Adds up every channel of every node that the sequence reports as
                        // cleared; a group is not a PropClass and yields 0.
                        cnt += Sequence.ClearMigratedChannel(node.Channels[i]);
                    }
                }
            }
            if (cnt > 0) Sequence.UnsavedSEChanges = true;
            return cnt;
        }

        public void ImportSESequence()
        {
            var prp = PropOrGroup as PropClass;
            if (prp == null) return;
            int wi = prp.BufferWi;
            int ht = prp.BufferHt;
            var seqPeProp = new SequencePropSE(prp, Sequence);

            var channels = prp.BufferHt * prp.BufferWi * 3;
            var chList = new SeqEventCollectionSE[channels];
            foreach(var node in prp.NodeList)
            {
                // Each buffer pixel owns three consecutive slots in chList. With a width of 10,
                // the node at x=2, y=1 uses slots 36, 37 and 38 for red, green and blue.
                int ndx = (node.BufferY * wi + node.BufferX) * 3;
                // A node with any channel count other than three leaves its slots null, and the
                // frame loop renders null slots as black.
                if (node.ChannelCount == 3)
                {
                    // offsetR, offsetG and offsetB pick which of the node's channels feeds each
                    // colour.
                    var chr = Sequence.FindSEChannel(node.Channels[prp.offsetR]);
                    var chg = Sequence.FindSEChannel(node.Channels[prp.offsetG]);
                    var chb = Sequence.FindSEChannel(node.Channels[prp.offsetB]);
                    chList[ndx] = new SeqEventCollectionSE(seqPeProp, chr);
                    chList[ndx + 1] = new SeqEventCollectionSE(seqPeProp, chg);
                    chList[ndx + 2] = new SeqEventCollectionSE(seqPeProp, chb);
                }
            }
            for (var i=0; i < chList.Length; i++)
            {
                // Each collection computes its intensity data here, before the frame loop reads
                // IntensityData[tck].
                if (chList[i] != null) chList[i].CalculateIntensityValues();
            }
            //we've got interpolated intensities...
            var filename = Sequence.PEXmlFilename + "." + FileUtils.MakeSafeFilename(prp.Name, '_') + ".avi";
            using (var rgbArray = new rgbArrayClass())
            {
                using(var aviWriter = new AviWriter(filename))
                {
                    rgbArray.InitBuffer(wi,ht);
                    // One AVI frame is written for each sequence tick, at 20 frames per second and
                    // 32 bits per pixel.
                    aviWriter.FramesPerSecond = new decimal(20);
                    aviWriter.EmitIndex1 = true;
                    var aviWriteStream = aviWriter.AddVideoStream(wi, ht, BitsPerPixel.Bpp32);
                    for (var tck = 0; tck < Sequence.TotalTicks; tck++)
                    {
                        rgbArray.Clear();
                        for (var y = 0; y < ht; y++)
                        {
                            for (var x = 0; x < wi; x++)
                            {
                                var xy = (y * wi + x) * 3;
                                var r = chList[xy] == null ? (byte)0 : chList[xy].IntensityData[tck];
                                var g = chList[xy+1] == null ? (byte)0 : chList[xy+1].IntensityData[tck];
                                var b = chList[xy+2] == null ? (byte)0 : chList[xy+2].IntensityData[tck];
                                rgbArray.SetRGB(x,y,r,g,b);
                            }
                        }
                        var bmp = rgbArray.GetBytes(true);
                        aviWriteStream.WriteFrame(true, bmp, 0, bmp.Length);
                    }
                    aviWriter.Close();
                }
            }
            //and add the effect
            using (var mixfx = new rgbEffectsMixClass(prp))
            {
                var parms = mixfx.Parms2String("movie", EffectFactory.MovieParms(filename, false, true), "none", EffectFactory.NoneParms());
                // The movie plays as a single effect on track 0, running from 0 to the sequence's
                // total length in centiseconds.
                EventTracks[0].Add(0, Sequence.TotalCentiseconds, 100, 100, parms);
            }
        }

        //***** Serialization ********

        public override void WriteXml(XmlWriter writer)
        {
            // Nothing is written when no prop or group is bound.
            if (PropOrGroup == null) return;
            writer.WriteStartElement(XmlTag);
            writer.WriteAttributeString("id", PropOrGroup.id);
            writer.WriteAttributeString("name", PropOrGroup.Name);
            writer.WriteAttributeString("Rank", Rank.ToString());
            for (var i = 0; i < EventTracks.Length; i++)
            {
                writer.WriteStartElement("track");
                // The track id is the array index, which ReadXml uses to send each track element
                // back to its track.
                writer.WriteAttributeString("id", i.ToString());
                EventTracks[i].WriteXml(writer);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            reader.MoveToContent();
            var attr = reader.GetAttribute("Rank");
            var eshow = reader.GetAttribute("ShowInGrid");
            // An explicit Rank wins. Otherwise ShowInGrid="False" gives rank 0, and with neither
            // attribute the constructor's default stays.
            if (!string.IsNullOrEmpty(attr)) Rank = Convert.ToInt32(attr);
            else if (eshow == "False") Rank = 0;
            while (reader.ReadToFollowing("track"))
            {
                // A missing id converts to 0, and ids outside 0..1 are skipped. ReadSubtree keeps
                // each track's reader from running past its own element.
                var eidx = Convert.ToInt32(reader.GetAttribute("id"));
                if (0 <= eidx && eidx < EventTracks.Length)
                {
                    using (var sub = reader.ReadSubtree())
                    {
                        EventTracks[eidx].ReadXml(sub);
                    }
                }
            }
        }

        public Color GetMixedColor(MixChannel mixIdx, int x, int y)
        {
            switch (mixIdx)
            {
                case MixChannel.left:
                    return EventTracks[0].rgbMix.GetMixedColor(MixChannel.combined, x, y);
                case MixChannel.right:
                    return EventTracks[1].rgbMix.GetMixedColor(MixChannel.combined, x, y);
                default:
                    var c1 = EventTracks[0].rgbMix.GetMixedColor(MixChannel.combined, x, y);
                    var c2 = EventTracks[1].rgbMix.GetMixedColor(MixChannel.combined, x, y);
                    // The default case, which includes MixChannel.combined, merges both tracks
                    // with ColorUtils.MixMax.
                    return ColorUtils.MixMax(c1, c2);
            }

        }
    }
}
