using System;
using System.Collections.Generic;

namespace ZenteTro
{
    /// <summary>
    /// This class organizes the per channel intensity data by storing the data the way it will be read instead of
    /// storing the data the way it would be intuitive in a matrix.
    /// </summary>
    public class IntensityDataClass_Attempt2
    {
        List<ChannelIntensity> IntensityData;

        DateTime m_LastClearTime = DateTime.MinValue;

        public void Clear(int totalTicks, IPropOrGroup PropOrGroup)
        {
            // The cached buffers are reused only when the tick count, channel count and prop/group
            // layout are unchanged since the last clear; any difference rebuilds the whole list.
            int totalChannels = PropOrGroup.TotalChannels();
            // Basically, don't reinit everything unless the arrays (or the reaultMatrix) need to be created or added to
            // and do not clear the result if it's not needed.
            if ((IntensityData != null) &&
                (totalTicks == TotalTicks) &&
                (totalChannels == IntensityData.Count) &&
                (PropOrGroup.LastInitTime <= m_LastClearTime))
            {
                // Reuse path: each channel's array is zeroed in place, so no new memory is
                // allocated per clear.
                foreach (ChannelIntensity ci in IntensityData)
                {
                    ci.Clear(totalTicks);
                }
            }
            else
            {
                // Rebuild path: one ChannelIntensity per channel of every node, in prop then node
                // order, so the list index is the channel number used by Get/SetIntensity.
                IntensityData = new List<ChannelIntensity>();
                // loop through all the channel nodes in the prop/group
                foreach (var prop in PropOrGroup.GetPropList())
                {
                    foreach (PropNodeClass propNode in prop.NodeList)
                    {
                        // Loop through all the channels mapped to this channel node
                        for (int chIdx = 0; chIdx < propNode.ChannelCount; chIdx++)
                        {
                            IntensityData.Add(new ChannelIntensity(prop, propNode, chIdx, totalTicks));
                        }
                    }
                }
            }
            // Set on both paths so the reuse check on the next call compares against this call's
            // tick count.
            TotalTicks = totalTicks;
        }

        public int TotalTicks
        {
            get;
            private set;
        }

        /// <summary>
        /// Returns 0 before the first Clear; a tick or channel out of range throws instead.
        /// </summary>
        public byte GetIntensity(int tick, int channel)
        {
            // This only works if the channels are numbered from zero to less-than the total number of channels in the prop/group
            if (IntensityData != null)
                return IntensityData[channel].GetIntensity(tick);
            else
                return 0;
        }

        /// <summary>
        /// Does nothing before the first Clear; a tick or channel out of range throws.
        /// </summary>
        public void SetIntensity(int tick, int channel, byte value)
        {
            // This only works if the channels are numbered from zero to less-than the total number of channels in the prop/group
            if (IntensityData != null)
            {
                IntensityData[channel].SetIntensity(tick, value);
                return;
            }
        }

        /// <summary>
        /// One channel's row of intensities: a byte per tick, 0 off to 255 full.
        /// </summary>
        private class ChannelIntensity
        {
            // We just save references to the prop and propNode, although they're really not used because the channel index is all we need.
            private PropClass prop;
            private PropNodeClass propNode;
            private int channelIdx;
            // An array indexed by the tick with the intensity value for each tick
            private byte[] channelIntensity;

            public ChannelIntensity(PropClass prop, PropNodeClass propNode, int chIdx, int totalTicks)
            {
                this.prop = prop;
                this.propNode = propNode;
                this.channelIdx = chIdx;
                // Create a byte array with each byte representing intensity of one tick
                this.channelIntensity = new byte[totalTicks];
            }

            /// <summary>
            /// Zeroes the existing array; the argument is not used, so the length stays as built.
            /// </summary>
            public void Clear(int totalTicks)
            {
                Array.Clear(channelIntensity, 0, channelIntensity.Length);
            }

            public byte GetIntensity(int tick)
            {
                if (channelIntensity != null)
                    return channelIntensity[tick];
                else
                    return 0;
            }

            public void SetIntensity(int tick, byte value)
            {
                if (channelIntensity != null)
                    channelIntensity[tick] = value;
            }
        }
    }
}
