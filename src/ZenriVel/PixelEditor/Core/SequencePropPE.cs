/*
 * Keeps two effect tracks for one fixture or group and drives them as a unit: ticks are sent to
 * both tracks, and intensity and colour queries merge both tracks' answers. It also turns a
 * fixture's older three-channel-per-node sequence into an AVI clip with one frame per tick, then
 * places that clip on track 0 as a movie effect spanning the whole sequence. A separate call
 * clears the old channels that were moved over. Both tracks are written to and read from XML
 * inside one element, each wrapped in a "track" element carrying its index.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Xml;
using ZenriVel.DotNetShared;
using ZenriVel.PixelEditor.Effects;

namespace ZenriVel.PixelEditor.Core
{
    public class SequencePropPE : SequencePropBase, IPropPlayback
    {
        private readonly SeqEventCollectionPE[] EventTracks = new SeqEventCollectionPE[2];
        private int m_CurrentTick;

        public SequencePropPE(IPropOrGroup prop, SequenceClass seq) : base(prop, seq)
        {
            // Track 0 shows the fixture or group name in the grid and track 1 shows an empty name,
            // so the pair reads as one row label.
            EventTracks = new SeqEventCollectionPE[2];
            for (int idx = 0; idx < EventTracks.Length; idx++)
            {
                EventTracks[idx] = new SeqEventCollectionPE(this, prop);
                EventTracks[idx].GridDisplayName = idx == 0 ? PropOrGroup.Name : string.Empty;
            }
            // A single fixture gets rank 1 and a group gets rank 2; ReadXml can later replace this
            // value.
            Rank = prop is PropClass ? 1 : 2;
        }

        public override SeqEventCollectionBase GetEventTrack(int trackIdx)
        {
            return EventTracks[trackIdx];
        }

        public SeqEventCollectionPE GetEventTrackPE(int trackIdx)
        {
            return EventTracks[trackIdx];
        }

        public override int EventTrackCount => EventTracks.Count();

        public override PropSequenceMethod SequenceMethod => PropSequenceMethod.PixelEditor;

        /// <summary>
        /// Sets the stored tick and rewinds both tracks to the same starting tick, so the next
        /// DoTick() with no argument moves on from there.
        /// </summary>
        public void ResetTicks(int firstTick)
        {
            m_CurrentTick = firstTick;
            for (int trackIdx = 0; trackIdx < EventTracks.Length; trackIdx++)
                EventTracks[trackIdx].Reset(firstTick);
        }

        public int EventCount()
        {
            int count = 0;
            for (int trackIdx = 0; trackIdx < EventTracks.Length; trackIdx++)
                count += EventTracks[trackIdx].EventCount;
            return count;
        }

        /// <summary>
        /// With the default -1 the stored tick goes up by one (5 becomes 6); any value of zero or
        /// more jumps straight to that tick. Both tracks always receive the same tick.
        /// </summary>
        public void DoTick(int actualtick = -1)
        {
            m_CurrentTick = actualtick < 0 ? (m_CurrentTick + 1) : actualtick;
            for (int trackIdx = 0; trackIdx < EventTracks.Length; trackIdx++)
                EventTracks[trackIdx].DoTick(m_CurrentTick);
        }

        /// <summary>
        /// Merges the two tracks per channel: the brighter value wins and an effect on either track
        /// counts. For example, 120 on track 0 and 200 on track 1 gives 200. With no effect on
        /// either track the result is 0 and false.
        /// </summary>
        public override void GetIntensityValue(int channelIdx, int tick, out byte intensity, out bool hasEffect)
        {
            intensity = 0;
            hasEffect = false;
            for (int trackIdx = 0; trackIdx < EventTracks.Length; trackIdx++)
            {
                bool effect;
                byte i;
                EventTracks[trackIdx].GetIntensityValue(channelIdx, tick, out i, out effect);
                intensity = Math.Max(intensity, i);
                hasEffect |= effect;
            }
        }

        /// <summary>
        /// Applies only to a single fixture, so a group returns 0. It adds up ClearMigratedChannel
        /// over every channel of every node, and flags unsaved changes in the old sequence only
        /// when something was actually cleared.
        /// </summary>
        public int RemoveChannelsFromSESequence()
        {
            PropClass prop = PropOrGroup as PropClass;
            int clearedChCount = 0;
            if (prop != null)
                foreach (PropNodeClass node in prop.NodeList)
                {
                    for (int channelIdx = 0; channelIdx < node.ChannelCount; channelIdx++)
                        clearedChCount += Sequence.ClearMigratedChannel(node.Channels[channelIdx]);
                }
            if (clearedChCount > 0)
                Sequence.UnsavedSEChanges = true;
            return clearedChCount;
        }

        /// <summary>
        /// Only fixtures are imported, since the pixel buffer size and the node positions come from
        /// PropClass.
        /// </summary>
        public void ImportSESequence()
        {
            PropClass prop = PropOrGroup as PropClass;
            if (prop == null) return;
            int wi = prop.BufferWi;
            int ht = prop.BufferHt;
            SequencePropSE propSe = new SequencePropSE(prop, Sequence);
            // Holds three slots per buffer pixel in row-major order: red, green, then blue.
            SeqEventCollectionSE[] seCollection = new SeqEventCollectionSE[prop.BufferHt * prop.BufferWi * 3];
            foreach (PropNodeClass node in prop.NodeList)
            {
                // Finds the node's red slot. For example, with a buffer 10 wide and a node at x=3,
                // y=2, the slot is (2*10+3)*3 = 69, so green is 70 and blue is 71.
                int nodeIdx = (node.BufferY * wi + node.BufferX) * 3;
                // Nodes that do not have exactly three channels leave their slots null, and those
                // pixels are written as black.
                if (node.ChannelCount != 3)
                    continue;
                BelmeVan.IChannel rch = Sequence.FindSEChannel(node.Channels[prop.offsetR]);
                BelmeVan.IChannel gch = Sequence.FindSEChannel(node.Channels[prop.offsetG]);
                BelmeVan.IChannel bch = Sequence.FindSEChannel(node.Channels[prop.offsetB]);
                seCollection[nodeIdx] = new SeqEventCollectionSE(propSe, rch);
                seCollection[nodeIdx + 1] = new SeqEventCollectionSE(propSe, gch);
                seCollection[nodeIdx + 2] = new SeqEventCollectionSE(propSe, bch);
            }
            // Intensities are calculated once for every filled slot before writing any frame, so
            // the frame loop only reads IntensityData.
            for (int r = 0; r < seCollection.Length; r++)
                if (seCollection[r] != null)
                    seCollection[r].CalculateIntensityValues();
            // The clip is named after the sequence's XML file plus the fixture name with unsafe
            // characters replaced by '_', so each fixture gets its own file.
            string aviFilename = Sequence.PEXmlFilename + "." + FileUtils.MakeSafeFilename(prop.Name, '_') + ".avi";
            using (rgbArrayClass rgb = new rgbArrayClass())
                using (RiffLib.AviWriter writer = new RiffLib.AviWriter(aviFilename))
                {
                    rgb.InitBuffer(wi, ht);
                    writer.FramesPerSecond = 20;
                    writer.EmitIndex1 = true;
                    var videoStream = writer.AddVideoStream(wi, ht, RiffLib.BitsPerPixel.Bpp32);
                    // Writes one video frame per sequence tick, so the clip has TotalTicks frames
                    // at 20 frames per second. Each frame is rebuilt from a cleared buffer.
                    for (int x = 0; x < Sequence.TotalTicks; x++)
                    {
                        rgb.Clear();
                        for (int y = 0; y < ht; y++)
                            for (int z = 0; z < wi; z++)
                            {
                                int idx = (y * wi + z)*3;
                                byte r = seCollection[idx] == null ? (byte) 0 : seCollection[idx].IntensityData[x];
                                byte g = seCollection[idx + 1] == null ? (byte)0 : seCollection[idx + 1].IntensityData[x];
                                byte b = seCollection[idx + 2] == null ? (byte)0 : seCollection[idx + 2].IntensityData[x];
                                rgb.SetRGB(z, y, r, g, b);
                            }
                        byte[] data = rgb.GetBytes(true);
                        videoStream.WriteFrame(true, data, 0, data.Length);
                    }
                    writer.Close();
                }
            using (rgbEffectsMixClass rgbEffect = new rgbEffectsMixClass(prop))
            {
                string xmlParms = rgbEffect.Parms2String("movie", EffectFactory.MovieParms(aviFilename, false, true), "none", EffectFactory.NoneParms());
                // The movie effect runs from 0 to the sequence's full length in centiseconds on
                // track 0, alongside whatever that track already holds.
                EventTracks[0].Add(0, Sequence.TotalCentiseconds, 100, 100, xmlParms);
            }
        }

        /// <summary>
        /// A view with no fixture or group writes nothing at all. The "track" elements are written
        /// in index order, which ReadXml uses to match them by id.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            if (PropOrGroup == null)
                return;
            writer.WriteStartElement(XmlTag);
            writer.WriteAttributeString("id", PropOrGroup.id);
            writer.WriteAttributeString("name", PropOrGroup.Name);
            writer.WriteAttributeString("Rank", Rank.ToString());
            for (int i = 0; i < EventTracks.Length; i++)
            {
                writer.WriteStartElement("track");
                writer.WriteAttributeString("id", i.ToString());
                EventTracks[i].WriteXml(writer);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            reader.MoveToContent();
            // for backwards compatibility, look for ShowInGrid="False", so it will be displayed in the Group Sequence as nothing.
            string rank = reader.GetAttribute("Rank");
            string isResult = reader.GetAttribute("ShowInGrid");
            if (!string.IsNullOrEmpty(rank))
                Rank = Convert.ToInt32(rank);
            else if (isResult == "False")
                Rank = 0;
            while (reader.ReadToFollowing("track"))
            {
                // A missing id converts to 0, and a non-numeric id throws. An id outside 0 to 1 is
                // skipped without reading its contents.
                int trackIdx = Convert.ToInt32(reader.GetAttribute("id"));
                if (0 <= trackIdx & trackIdx < EventTracks.Length)
                {
                    // Gives each track only its own subtree, so a track's reader cannot move past
                    // its own "track" element.
                    using (XmlReader subTree = reader.ReadSubtree())
                        EventTracks[trackIdx].ReadXml(subTree);
                }
            }
        }

        /// <summary>
        /// Left returns track 0's combined colour, right returns track 1's, and any other value
        /// merges the two with ColorUtils.MixMax.
        /// </summary>
        public Color GetMixedColor(MixChannel mixIdx, int x, int y)
        {
            switch (mixIdx)
            {
                case MixChannel.left:
                    return EventTracks[0].rgbMix.GetMixedColor(MixChannel.combined, x, y);
                case MixChannel.right:
                    return EventTracks[1].rgbMix.GetMixedColor(MixChannel.combined, x, y);
                default:
                    Color pix1 = EventTracks[0].rgbMix.GetMixedColor(MixChannel.combined, x, y);
                    Color pix2 = EventTracks[1].rgbMix.GetMixedColor(MixChannel.combined, x, y);
                    return ColorUtils.MixMax(pix1, pix2);
            }
        }
    }
}
