/*
 * Reads or builds an XML light-sequence document and exposes its channels, tracks and timing grids
 * to the editor through the BelmeVan interfaces. Load and Create both fill xdoc and then run
 * Parse. Parse wraps each channel, track and timingGrid element in a Channel, Track or TimingGrid
 * object that keeps a reference to its XML node. It also splits channels into meta channels, which
 * have no device type, and physical channels keyed by their address. Timing grid edits stay in
 * memory until Save pushes them into the XML and writes the file, while ClearEffects changes the
 * XML at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Diagnostics;

namespace ZenriVel.PixelEditor.Core
{
    /// <summary>
    /// Owns the loaded XDocument and the wrapper lists built from it; Dispose empties all of them
    /// and drops the document.
    /// </summary>
    public class SESequenceClass : IDisposable
    {
        /// <summary>
        /// Display names of the LOR networks by network number.
        /// </summary>
        public static readonly string[] LorNetNames = { "Regular", "Aux A", "Aux B", "Aux C", "Aux D", "Aux E", "Aux F", "Aux G",
            "Aux H", "Aux I", "Aux J", "Aux K", "Aux L", "Aux M", "Aux N", "Aux O" };

        /// <summary>
        /// Set by Parse from the root's musicFilename attribute; it stays empty when the attribute
        /// is absent, which makes HasMusicFile false.
        /// </summary>
        string musicFilename = string.Empty;
        /// <summary>
        /// Channels whose device type is None, in document order.
        /// </summary>
        readonly List<Channel> m_MetaChannels = new List<Channel>();
        /// <summary>
        /// Channels with a device, keyed by the Channel2String address string; holds only the first
        /// channel found for each address.
        /// </summary>
        readonly Dictionary<string, Channel> m_PhysicalChannels = new Dictionary<string, Channel>();
        
        /// <summary>
        /// Document that Save writes back; the three nodes below are its root's channels, tracks
        /// and timingGrids children, each null when that element is missing.
        /// </summary>
        XDocument xdoc;
        XElement tracksNode;
        XElement timingGridsNode;
        XElement channelsNode;

        /// <summary>
        /// Every channel element wrapped in document order, meta and physical alike.
        /// </summary>
        List<Channel> channels;
        List<Track> tracks;
        List<TimingGrid> timingGrids;

        public int MetaChannelCount
        {
            get { return m_MetaChannels.Count; }
        }
        /// <summary>
        /// The index follows the order of channels with device type None; an index outside
        /// 0..MetaChannelCount-1 throws.
        /// </summary>
        public Channel GetMetaChannel(int idx)
        {
            return m_MetaChannels[idx];
        }
        /// <summary>
        /// Returns null when no physical channel has this address; the string must be in the format
        /// Parse built with SequenceClass.Channel2String.
        /// </summary>
        public Channel FindPhysicalChannel(string channelString)
        {
            Channel ch;
            if (m_PhysicalChannels.TryGetValue(channelString, out ch))
            {
                return ch;
            }
            return null;
        }
        /// <summary>
        /// Returns Parse's conflict report; an empty string means every physical address was
        /// unique.
        /// </summary>
        public string Load(string filename)
        {
            xdoc = XDocument.Load(filename);
            return Parse();
        }

        /// <summary>
        /// Starts a new sequence document: the media file and author, one channel for each
        /// distinct channel of the preview's props, a fixed grid of that spacing or a freeform
        /// grid with a mark every fixedTimingCSec, and one track of the given length.
        /// </summary>
        public string Create(PreviewClass preview, int lengthCSec, string author, int fixedTimingCSec, bool freeformTiming, string mediaFile)
        {
            // Each distinct physical address among the preview's prop nodes becomes one channel
            // element, with ChannelString as the key for spotting repeats.
            var channelList = new XElement("channels");
            var seen = new HashSet<string>();
            foreach (PropClass prop in preview.props.ObjecList())
                foreach (PropNodeClass node in prop.NodeList)
                    for (int i = 0; i < node.ChannelCount; i++)
                    {
                        ChannelStruct ch = node.Channels[i];
                        // Channels without a device are skipped, and HashSet.Add returns false for
                        // an address already written, so a channel shared by several nodes appears
                        // once, named after the first prop that uses it.
                        if (ch.devtype == LORDeviceType.None || !seen.Add(ch.ChannelString()))
                            continue;
                        // DMX is written as "DMX Universe", the text the Channel constructor maps
                        // back to LORDeviceType.DMX; other types are written with their enum name.
                        channelList.Add(new XElement("channel", new XAttribute("name", prop.Name + " " + ch),
                            new XAttribute("deviceType", ch.devtype == LORDeviceType.DMX ? "DMX Universe" : ch.devtype.ToString()),
                            new XAttribute("network", ch.netnum), new XAttribute("unit", ch.unitnum), new XAttribute("circuit", ch.circuit)));
                    }
            // The type attribute decides how TimingGrid reads the grid back: fixed uses the
            // spacing attribute, freeform uses the timing children.
            var grid = new XElement("timingGrid", new XAttribute("name", freeformTiming ? "Freeform" : "Fixed"),
                new XAttribute("type", freeformTiming ? "freeform" : "fixed"));
            // Freeform marks start at 0 and step by fixedTimingCSec, held at least 1 so a zero or
            // negative value cannot stall the loop; length 250 and step 100 give marks at 0, 100
            // and 200.
            if (freeformTiming)
                for (int csec = 0; csec < lengthCSec; csec += Math.Max(1, fixedTimingCSec))
                    grid.Add(new XElement("timing", new XAttribute("centisecond", csec)));
            else
                grid.Add(new XAttribute("spacing", fixedTimingCSec));
            // Builds a sequence root with one track of lengthCSec and an empty channels list under
            // it; a null media file or author becomes an empty attribute.
            xdoc = new XDocument(new XElement("sequence",
                new XAttribute("musicFilename", mediaFile ?? string.Empty), new XAttribute("author", author ?? string.Empty),
                channelList, new XElement("timingGrids", grid),
                new XElement("tracks", new XElement("track", new XAttribute("totalCentiseconds", lengthCSec), new XElement("channels")))));
            return Parse();
        }

        /// <summary>
        /// Removes every effect of the channel, from the document too.
        /// </summary>
        public void ClearMigratedChannel(BelmeVan.IChannel channel)
        {
            ((Channel)channel).ClearEffects();
        }

        /// <summary>
        /// Reads the root once: first the music file name, then the three collections, then sorts
        /// channels into meta and physical. Conflicts do not stop parsing; each one adds a line to
        /// the returned text.
        /// </summary>
        private string Parse()
        {
            XAttribute attrSeqLen = xdoc.Root.Attribute("musicFilename");
            if (attrSeqLen != null)      
            {
                musicFilename = attrSeqLen.Value;
            }

            channelsNode = xdoc.Root.Element("channels");
            tracksNode = xdoc.Root.Element("tracks");
            timingGridsNode = xdoc.Root.Element("timingGrids");

            if (channelsNode != null)
            {
                // Each channel element becomes a Channel that keeps its node and reads its effects
                // right away.
                channels = (from XElement node in channelsNode.Elements("channel")
                            select new Channel(node)).ToList();
            }
            else
            {
                channels = new List<Channel>();
            }

            if (tracksNode != null)
            {
                // A track element's own channels child supplies the Track's child elements.
                tracks = (from XElement node in tracksNode.Elements("track")
                          select new Track(node.Attributes(), node.Element("channels").Elements("channel"))).ToList();
            }
            else
            {
                tracks = new List<Track>();
            }

            if (timingGridsNode != null)
            {
                // Each timingGrid element keeps its XML node so UpdateXML can rewrite it on Save.
                timingGrids = (from XElement node in timingGridsNode.Elements("timingGrid")
                               select new TimingGrid(node)).ToList();
            }
            else
            {
                timingGrids = new List<TimingGrid>();
            }
            StringBuilder errMsg = new StringBuilder();
            foreach (Channel ch in channels)
            {
                // A channel with device type None has no hardware address and goes to the meta
                // list.
                if (ch.devtype == LORDeviceType.None)
                {
                    m_MetaChannels.Add(ch);
                }
                else
                {
                    // The address key is built from device type, network, unit and circuit; two
                    // channels with all four equal collide.
                    string idx = SequenceClass.Channel2String((int)ch.devtype, ch.netnum, ch.unitnum, ch.circuit);
                    Channel conflictingChannel;
                    // The first channel keeps the address; later ones are left out of the map and
                    // only named in the message.
                    if (m_PhysicalChannels.TryGetValue(idx, out conflictingChannel))
                    {
                        errMsg.AppendLine("Channel conflict between " + conflictingChannel.Name + " and " + ch.Name);
                    }
                    else
                    {
                        m_PhysicalChannels.Add(idx, ch);
                    }
                }
            }
            return errMsg.ToString();
        }

        /// <summary>
        /// Grids first rewrite their timing children from the in-memory marks; channels need no
        /// such step because ClearEffects changes their XML directly.
        /// </summary>
        public void Save(string filename)
        {
            foreach(TimingGrid tg in timingGrids)
            {
                tg.UpdateXML();
            }
            xdoc.Save(filename);
        }

        public bool HasMusicFile
        {
            get
            {
                return !string.IsNullOrEmpty(musicFilename);
            }
        }
        public string MusicFilename
        {
            get
            {
                return musicFilename;
            }
        }
        public int TrackCount
        {
            get
            {
                return tracks.Count();
            }
        }
        public int TimingGridCount
        {
            get
            {
                return timingGrids.Count();
            }
        }
        /// <summary>
        /// Returns the grid as the interface type the BelmeVan side works with.
        /// </summary>
        public BelmeVan.ITimingGrid GetTimingGrid(int idx)
        {
            return timingGrids[idx];
        }
        public Track GetTrack(int idx)
        {
            return tracks[idx];
        }

        /// <summary>
        /// Empties the collections and drops the document; a later Load or Create rebuilds
        /// everything.
        /// </summary>
        public void Dispose()
        {
            if (channels != null)
            {
                channels.Clear();
            }
            if (tracks != null)
            {
                tracks.Clear();
            }
            if (timingGrids != null)
            {
                timingGrids.Clear();
            }
            m_MetaChannels.Clear();
            m_PhysicalChannels.Clear();
            if (xdoc != null)
            {
                xdoc.RemoveNodes();
                xdoc = null;
            }
        }

        #region class TimingGrid

        /// <summary>
        /// Keeps a grid's marks in a sorted list keyed by start centisecond, with the values
        /// unused, and answers mark queries for both fixed and freeform grids. Each query takes
        /// centisecondLimit, the sequence length, and no reported mark start exceeds it.
        /// </summary>
        public class TimingGrid : BelmeVan.TimingGrid
        {
            /// <summary>
            /// The interface indexer returns the number of marks before the limit, not a mark's
            /// time.
            /// </summary>
            int BelmeVan.ITimingGrid.this[int centisecondLimit] => TimingCount(centisecondLimit);
            int BelmeVan.ITimingGrid.startCentisecond(int index, int centisecondLimit) => StartCentisecond(index, centisecondLimit);
            int BelmeVan.ITimingGrid.endCentisecond(int index, int centisecondLimit) => EndCentisecond(index, centisecondLimit);
            void BelmeVan.ITimingGrid.DragTiming(int index, int centisecond, int centisecondLimit) => DragTiming(index, centisecond, centisecondLimit);
            void BelmeVan.ITimingGrid.AddTiming(int centisecond, int snapCentiseconds, int centisecondLimit) => AddTiming(centisecond, snapCentiseconds, centisecondLimit);
            void BelmeVan.ITimingGrid.DeleteTimingAtIndex(int index, int centisecondLimit) => DeleteTimingAtIndex(index, centisecondLimit);

            /// <summary>
            /// Keys are mark starts in ascending order, so a mark's index is its key's position;
            /// fixed grids ignore this list.
            /// </summary>
            private SortedList<int, int> startTimes;
            private XElement xmlNode = null;

            public TimingGrid(XElement node)
            {
                xmlNode = node;

                Dictionary<string, string> attributes = node.Attributes()
                    .ToDictionary(key => key.Name.LocalName, val => val.Value);
                // Duplicate centisecond values make ToDictionary throw, so each mark must appear
                // once in the XML; marks end up sorted whatever their document order.
                startTimes = new SortedList<int, int>(
                    node.Elements("timing")
                        .Select(tnode => tnode.Attribute("centisecond"))
                        .ToDictionary(v => Convert.ToInt32(v.Value), v => 0));

                string name;
                attributes.TryGetValue("name", out name);

                string gridType;
                // A missing type attribute means freeform; only the exact text "fixed" makes the
                // grid fixed.
                if (attributes.TryGetValue("type", out gridType))
                {
                    this.GridType = gridType;
                }
                else
                {
                    this.GridType = "freeform";
                }
                this.IsFixed = (this.GridType == "fixed");

                string fixedSpacing;
                // Spacing is held at least 1 because FindTimingIndex divides by it; without the
                // attribute it is 10.
                if (attributes.TryGetValue("spacing", out fixedSpacing))
                {
                    this.FixedSpacing = Math.Max(1, Convert.ToInt32(fixedSpacing));
                }
                else
                {
                    this.FixedSpacing = 10;
                }
                // The name falls back to the type, so a nameless fixed grid shows as <unnamed
                // fixed>.
                if (!string.IsNullOrEmpty(name))
                {
                    this.Name = name;
                }
                else if (!String.IsNullOrEmpty(gridType))
                {
                    this.Name = "<unnamed " + gridType + ">";
                }
                else
                {
                    this.Name = "<unnamed grid>";
                }

                // Only freeform grids allow marks to be dragged, deleted or inserted.
                this.CanDragTiming = this.CanDeleteTiming = this.CanInsertTiming = !this.IsFixed;
            }
            public string Name
            {
                get; private set;
            }
            public string GridType
            {
                get; private set;
            }
            public bool IsFixed
            {
                get; private set;
            }
            public int FixedSpacing
            {
                get; private set;
            }
            public bool CanDragTiming
            {
                get; private set;
            }
            public bool CanDeleteTiming
            {
                get; private set;
            }
            public bool CanInsertTiming
            {
                get; private set;
            }
            /// <summary>
            /// Returns a mark's start in centiseconds, capped at the limit. Fixed grids use index
            /// times spacing: spacing 10, index 3 and limit 25 give min(30, 25) = 25. Freeform
            /// grids use the key at that index, or the limit when the index is past the last mark.
            /// A negative index or a limit below 1 logs a trace line and gives 0.
            /// </summary>
            public int StartCentisecond(int markIdx, int centisecondLimit)
            {
                if ((markIdx < 0) || (centisecondLimit < 1))
                {
                    Trace.WriteLine("Invalid call to StartCentisecond on " + this.Name + ": idx=" + markIdx);
                    return 0;
                }
                if (this.IsFixed)
                {
                    return Math.Min(markIdx * this.FixedSpacing, centisecondLimit);
                }
                else if (markIdx < startTimes.Count)
                {
                    return Math.Min(startTimes.Keys[markIdx], centisecondLimit);
                }
                else
                {
                    return centisecondLimit;
                }
            }
            /// <summary>
            /// A mark ends where the next one starts, so the last mark ends at the limit.
            /// </summary>
            public int EndCentisecond(int markIdx, int centisecondLimit)
            {
                return this.StartCentisecond(markIdx + 1, centisecondLimit);
            }
            /// <summary>
            /// Returns the index of the mark that contains the time, treating times at or past the
            /// limit as limit - 1. Fixed grids divide by spacing, so 25 with spacing 10 gives 2;
            /// freeform grids search the keys.
            /// </summary>
            public int FindTimingIndex(int centisecond, int centisecondLimit)
            {
                if ((centisecond < 0) || (centisecondLimit < 1))
                {
                    Trace.WriteLine("Invalid call to FindTimingIndex on " + this.Name + ": csec=" + centisecond);
                    return 0;
                }
                if (centisecond >= centisecondLimit)
                {
                    centisecond = centisecondLimit - 1;
                }
                if (this.IsFixed)
                {
                    return centisecond / this.FixedSpacing;
                }
                else
                {
                    // Gives -1 when the time comes before the first mark or there are no marks.
                    return BinSearchTimingIndex(centisecond);
                }
            }
            /// <summary>
            /// Rounds to the nearer of the containing mark and the next one, with ties going to the
            /// earlier. With marks 0, 50, 120 and limit 200, time 40 is 40 after mark 0 and 10
            /// before mark 1, so it returns 1; time 20 returns 0.
            /// </summary>
            public int FindClosestTimingIndex(int centisecond, int centisecondLimit)
            {
                int startMarkIdx = FindTimingIndex(centisecond, centisecondLimit);
                int thisMarkStart = this.StartCentisecond(startMarkIdx, centisecondLimit);
                int thisMarkEnd = this.EndCentisecond(startMarkIdx, centisecondLimit);

                // The last mark before the limit has no next mark to round to.
                if (thisMarkEnd >= centisecondLimit)
                    return startMarkIdx;

                int centisecondsAfter = centisecond - thisMarkStart;
                int centisecondsBefore = thisMarkEnd - centisecond;

                if (centisecondsBefore < centisecondsAfter)
                    return (startMarkIdx + 1);
                    
                return startMarkIdx;
            }
            /// <summary>
            /// Counts marks by finding the one that contains limit - 1. Fixed spacing 10 with limit
            /// 95 gives 94 / 10 + 1 = 10. Freeform marks 0, 50, 120 with limit 100 give index 1 and
            /// a count of 2, since 120 lies past the limit.
            /// </summary>
            public int TimingCount(int centisecondLimit)
            {
                return this.FindTimingIndex(centisecondLimit, centisecondLimit) + 1;
            }

            /// <summary>
            /// A helper method to do a binary search through an ordered list.
            /// </summary>
            /// <param name="startCSec">The Centisecond number to look for</param>
            /// <returns>The index of the timing that starts at the given centisecond</returns>
            private int BinSearchTimingIndex(int startCSec)
            {
                // Finds the last key at or below startCSec, not only an exact match. With keys 0,
                // 50, 120 and target 99, split 1 (50) moves left to 2; split 2 (120) is above the
                // target and left == 2, so it returns 1.
                int left = 0;
                int right = startTimes.Count - 1;
                while (right >= left)
                {
                    int splitIdx = (right + left) / 2;
                    int splitCSec = startTimes.Keys[splitIdx];
                    if (splitCSec == startCSec)
                    {
                        return splitIdx;
                    }
                    // The target is above the split; if nothing lies to the right, the split is
                    // the last key below it.
                    if (startCSec > splitCSec)
                    {
                        if (right == splitIdx)
                        {
                            return splitIdx;
                        }
                        left = splitIdx + 1;
                    }
                    else
                    {
                        // The target is below the split with nothing to its left, so the answer is
                        // the key before it, or -1 when the split is index 0.
                        if (left == splitIdx)
                        {
                            return left - 1;
                        }
                        right = splitIdx - 1;
                    }
                }
                // Reached only when there are no keys.
                return -1;
            }

            /// <summary>
            /// Moves a freeform mark to a new start strictly between its neighbours' starts, so
            /// mark order and indices stay the same. Mark 0, times at or below 0, and times at or
            /// past the limit are refused with a trace line. With marks 0, 50, 120 and limit 200,
            /// dragging mark 1 to 80 passes the check 0 &lt; 80 &lt; 120.
            /// </summary>
            public bool DragTiming(int markIdx, int centisecond, int centisecondLimit)
            {
                if ((markIdx <= 0) || (centisecond <= 0) || (centisecond >= centisecondLimit) || IsFixed || !CanDragTiming)
                {
                    Trace.WriteLine("Invalid call to DragTiming on " + this.Name + ": idx=" + markIdx + ", csec=" + centisecond + ", limit=" + centisecondLimit);
                    return false;
                }
                // For the last mark, the next start is the limit.
                int nextCSec = EndCentisecond(markIdx, centisecondLimit);
                int prevCSec;
                if (markIdx > 0)
                    prevCSec = StartCentisecond(markIdx - 1, centisecondLimit);
                else
                    prevCSec = 1;
                if ((prevCSec < centisecond) && (centisecond < nextCSec))
                {
                    // SortedList keys cannot be changed in place, so the mark is removed and added
                    // again; the neighbour check makes it land at the same index.
                    startTimes.RemoveAt(markIdx);
                    startTimes.Add(centisecond, 0);
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Inserts a freeform mark anywhere from 0 to limit - 1 unless one already starts
            /// there; the new mark's index follows from its key's sort position.
            /// </summary>
            public bool AddTiming(int centisecond, int snapCentiseconds, int centisecondLimit)
            {
                if (IsFixed || !this.CanInsertTiming)
                    return false;
                if ((centisecond < 0) || (centisecond >= centisecondLimit) || startTimes.ContainsKey(centisecond))
                    return false;

                startTimes.Add(centisecond, 0);
                return true;
            }
            /// <summary>
            /// Mark 0 is never deleted, and neither is any index at or past TimingCount, so marks
            /// beyond the limit stay.
            /// </summary>
            public bool DeleteTimingAtIndex(int markIdx, int centisecondLimit)
            {
                if (IsFixed || !CanDeleteTiming)
                    return false;
                if ((centisecondLimit < 1) || (markIdx < 1) || (markIdx >= this.TimingCount(centisecondLimit)))
                    return false;
                startTimes.RemoveAt(markIdx);
                return true;
            }
            /// <summary>
            /// Replaces every child node of the grid element with one timing element per mark, in
            /// ascending order; the grid's attributes stay as they are.
            /// </summary>
            public void UpdateXML()
            {
                xmlNode.ReplaceNodes(startTimes.Keys.Select(startCSec => new XElement("timing", 
                    new XAttribute("centisecond", startCSec.ToString()))));
            }

        }

        #endregion

        #region class Track

        /// <summary>
        /// Holds a track's attributes by local name and its channel elements; only the length is
        /// read from them.
        /// </summary>
        public class Track
        {
            private Dictionary<string, string> attributes;
            private IEnumerable<XElement> children;

            public Track(IEnumerable<XAttribute> attributes, IEnumerable<XElement> children)
            {
                this.attributes = attributes.ToDictionary(key => key.Name.LocalName, val => val.Value);
                this.children = children;
                string totalCentiseconds;
                // A missing totalCentiseconds leaves the length at 0; a non-numeric value makes
                // Convert throw.
                if (this.attributes.TryGetValue("totalCentiseconds", out totalCentiseconds))
                {
                    this.TotalCentiseconds = Convert.ToInt32(totalCentiseconds);
                }
                else
                {
                    this.TotalCentiseconds = 0;
                }
            }
            public int TotalCentiseconds
            {
                get; private set;
            }
        }

        #endregion

        #region class Channel

        /// <summary>
        /// Wraps one channel element and reads its name, color, device address and effects from it.
        /// Effects are kept sorted by start centisecond and exposed through the BelmeVan channel
        /// interface. Group operations and ApplyEffect throw NotSupportedException, so the object
        /// works only as a single channel.
        /// </summary>
        public class Channel : BelmeVan.Channel
        {
            /// <summary>
            /// One effect of the channel as the component hands it out; an effect type the
            /// component does not know reads as -1.
            /// </summary>
            private class ChannelEffectEvent : BelmeVan.EffectEvent
            {
                public int startCentisecond { get; set; }
                public int endCentisecond { get; set; }
                public int StartIntensityPercent { get; set; }
                public int EndIntensityPercent { get; set; }
                public BelmeVan.enumEffectType EffectType { get; set; }
            }

            /// <summary>
            /// Builds the effect type name from the stored text: spaces become underscores and
            /// letters become upper case after an EFFECT_TYPE_ prefix, so intensity becomes
            /// EFFECT_TYPE_INTENSITY. The start comes from the list key and the rest from the
            /// stored event.
            /// </summary>
            public BelmeVan.EffectEvent EffectEvent(int idx)
            {
                BelmeVan.enumEffectType type;
                var ev = eventList.Values[idx];
                if (!Enum.TryParse("EFFECT_TYPE_" + ev.Effect.Replace(' ', '_').ToUpper(), out type))
                    type = (BelmeVan.enumEffectType)(-1);
                return new ChannelEffectEvent { startCentisecond = eventList.Keys[idx], endCentisecond = ev.EndCSec,
                    StartIntensityPercent = ev.StartIntensity, EndIntensityPercent = ev.EndIntensity, EffectType = type };
            }

            /// <summary>
            /// Clears the in-memory events and removes every effect child from the channel element,
            /// so the next Save writes the channel without effects.
            /// </summary>
            public void ClearEffects()
            {
                eventList.Clear();
                xmlNode.Elements("effect").Remove();
            }

            void BelmeVan.IChannel.ApplyEffect(BelmeVan.enumEffectType EffectType, BelmeVan.ChannelGroupNodeSnapshot startSnapshot, BelmeVan.ChannelGroupNodeSnapshot endSnapshot, int startCentisecond, int endCentisecond, int StartIntensity, int EndIntensity, BelmeVan.bitEffectPlane plane) => throw new NotSupportedException();
            int BelmeVan.IChannel.Circuit { get => circuit; set => circuit = value; }
            /// <summary>
            /// Packs red into the low byte, green into the next and blue above it, the byte order
            /// the constructor unpacks; red 0x10, green 0x20 and blue 0x30 give 0x302010.
            /// </summary>
            int BelmeVan.IChannel.Color { get => ColorRed | ColorGreen << 8 | ColorBlue << 16; set => throw new NotSupportedException(); }
            /// <summary>
            /// Converts between the two device enums by numeric value, so their members must share
            /// values.
            /// </summary>
            BelmeVan.enumDeviceType BelmeVan.IChannel.DeviceType { get => (BelmeVan.enumDeviceType)(int)devtype; set => devtype = (LORDeviceType)(int)value; }
            /// <summary>
            /// The cast keeps only the low byte of the unit number.
            /// </summary>
            byte BelmeVan.IChannel.Unit { get => (byte)unitnum; set => unitnum = value; }
            int BelmeVan.IChannel.Network { get => netnum; set => netnum = value; }
            /// <summary>
            /// Only channels with a device type count as complete, so meta channels do not.
            /// </summary>
            bool BelmeVan.IChannel.PhysicalSettingsAreComplete => devtype != LORDeviceType.None;
            string BelmeVan.IChannel.DeviceTypeName => devtype.ToString();
            BelmeVan.Channel BelmeVan.IChannelGroup.AddNewChannel() => throw new NotSupportedException();
            BelmeVan.RGBChannel BelmeVan.IChannelGroup.AddNewRGBChannel() => throw new NotSupportedException();
            BelmeVan.IChannelGroup BelmeVan.IChannelGroup.channelGroup(int index) => throw new NotSupportedException();
            int BelmeVan.IChannelGroup.ChannelGroupCount => 0;
            BelmeVan.enumChannelGroupType BelmeVan.IChannelGroup.ChannelGroupType => BelmeVan.enumChannelGroupType.CHANNEL_GROUP_TYPE_CHANNEL;
            string BelmeVan.IChannelGroup.Name { get => Name; set => Name = value; }

            /// <summary>
            /// The element this channel was read from; ClearEffects edits it.
            /// </summary>
            private XElement xmlNode;
            /// <summary>
            /// Events keyed by start centisecond, one per key; the sorted order is what lets index
            /// lookups and the binary search work.
            /// </summary>
            private readonly SortedList<int, SequenceEvent> eventList = new SortedList<int, SequenceEvent>();

            /// <summary>
            /// Sets defaults before reading attributes: white, no device, network 0. Attributes not
            /// listed below are ignored. A deviceType text outside the listed ones leaves the
            /// device as None, so the channel becomes a meta channel.
            /// </summary>
            public Channel(XElement node)
            {
                xmlNode = node;
                Name = "<unnamed channel>";
                byte color = 0xff;
                ColorBlue = ColorRed = ColorGreen = color;
                devtype = LORDeviceType.None;
                netnum = 0;
                foreach (XAttribute attr in node.Attributes())
                switch (attr.Name.LocalName)
                {
                    case "name":
                        this.Name = attr.Value;
                        break;
                    // The integer's bytes come in BitConverter order, which on a little-endian
                    // machine puts the low byte in red.
                    case "color":
                        int colorInt = Convert.ToInt32(attr.Value);
                        byte[] colors = BitConverter.GetBytes(colorInt);
                        ColorRed = colors[0];
                        ColorGreen = colors[1];
                        ColorBlue = colors[2];
                        break;
                    case "deviceType":
                        switch (attr.Value)
                        {
                            case "LOR":
                                this.devtype = LORDeviceType.LOR;
                                break;
                            case "DMX Universe":
                                this.devtype = LORDeviceType.DMX;
                                break;
                            case "Digital IO":
                                this.devtype = LORDeviceType.DIGITAL_IO;
                                break;
                            case "X10":
                                this.devtype = LORDeviceType.X10;
                                break;
                            case "Dasher":
                                this.devtype = LORDeviceType.DASHER;
                                break;
                            case "BSoft Digital IO":
                                this.devtype = LORDeviceType.BSOFT_DIGITAL_IO;
                                break;
                            case "Sequence":
                                this.devtype = LORDeviceType.SEQUENCE;
                                break;
                        }
                        break;
                    case "network":
                        this.netnum = Convert.ToInt32(attr.Value);
                        break;
                    case "unit":
                        this.unitnum = Convert.ToInt32(attr.Value);
                        break;
                    case "savedIndex":
                        break;
                    case "circuit":
                        this.circuit = Convert.ToInt32(attr.Value);
                        break;
                }
                // Each effect defaults to an intensity effect from 0 to 0 at 100 on both ends. An
                // intensity attribute sets both ends; when it appears with startIntensity or
                // endIntensity, whichever is read last wins.
                foreach (XElement effectNode in node.Elements("effect"))
                {
                    string eventType = "intensity";
                    int startCSec = 0;
                    int endCSec = 0;
                    int startIntensity = 100;
                    int endIntensity = 100;
                    foreach (XAttribute attr in effectNode.Attributes())
                    {
                        switch (attr.Name.LocalName)
                        {
                            case "type":
                                eventType = attr.Value;
                                break;
                            case "startCentisecond":
                                startCSec = Convert.ToInt32(attr.Value);
                                break;
                            case "endCentisecond":
                                endCSec = Convert.ToInt32(attr.Value);
                                break;
                            case "startIntensity":
                                startIntensity = Convert.ToInt32(attr.Value);
                                break;
                            case "endIntensity":
                                endIntensity = Convert.ToInt32(attr.Value);
                                break;
                            case "intensity":
                                startIntensity = endIntensity = Convert.ToInt32(attr.Value);
                                break;
                        }
                    }
                    // Two effects with the same start centisecond make SortedList.Add throw
                    // ArgumentException.
                    eventList.Add(startCSec, new SequenceEvent(endCSec, startIntensity, endIntensity, eventType));
                }

            }
            public string Name { get; set; }
            public byte ColorRed { get; private set; }
            public byte ColorGreen { get; private set; }
            public byte ColorBlue { get; private set; }
            public LORDeviceType devtype { get; private set; }
            public int netnum { get; private set; }
            public int unitnum { get; private set; }
            public int circuit { get; private set; }

            public int EffectEventCount
            {
                get
                {
                    return eventList.Count;
                }
            }
            public SequenceEvent GetEffectEvent(int idx)
            {
                return eventList.Values[idx];
            }
            /// <summary>
            /// Copies one effect's fields out; idx must be in 0..EffectEventCount-1, or a plain
            /// Exception is thrown.
            /// </summary>
            public void GetEvent(int idx, out int startCSec, out int endCSec, out int startIntensity, out int endIntensity, out string effect)
            {
                if ((idx < 0) || (idx >= eventList.Count))
                    throw new Exception("Error in GetEvent() - idx out of range");
                startCSec = eventList.Keys[idx];
                endCSec = eventList.Values[idx].EndCSec;
                startIntensity = eventList.Values[idx].StartIntensity;
                endIntensity = eventList.Values[idx].EndIntensity;
                effect = eventList.Values[idx].Effect;
            }
            /// <summary>
            /// Runs the same search as BinSearchTimingIndex, returning the index of the last effect
            /// that starts at or before startCSec, or -1 when none does. Starts 100 and 300 with
            /// target 250 return 0.
            /// </summary>
            public int FindEffectEventIndex(int startCSec)
            {
                int left = 0;
                int right = eventList.Count - 1;
                while (right >= left)
                {
                    int splitIdx = (right + left) / 2;
                    int splitCSec = eventList.Keys[splitIdx];
                    if (splitCSec == startCSec)
                    {
                        return splitIdx;
                    }
                    if (startCSec > splitCSec)
                    {
                        if (right == splitIdx)
                        {
                            return splitIdx;
                        }
                        left = splitIdx + 1;
                    }
                    else
                    {
                        if (left == splitIdx)
                        {
                            return left - 1;
                        }
                        right = splitIdx - 1;
                    }
                }
                return -1;
            }
        }

        #endregion
    }
}
