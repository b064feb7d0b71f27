/*
 * Holds a per-tick grid of byte intensities, one array of channel values per tick, plus a per-tick
 * effect flag. Clear sizes or zeroes the grid from a tick count and the prop's channel total, and
 * should run first because it creates the flag array. Ticks at or beyond TotalTicks read as 0,
 * false or null instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenriVel.PixelEditor.Core
{
    public class IntensityDataClass: IDisposable
    {
        private List<byte[]> m_IntensityData = new List<byte[]>();
        private bool[] m_HasEffect = null;
        private DateTime m_LastClearTime = DateTime.MinValue;

        public void Clear(int totalTicks, IPropOrGroup PropOrGroup)
        {
            Int32 channels = PropOrGroup.TotalChannels();
            // Matching tick and channel counts, with the prop initialised no later than
            // m_LastClearTime, zero the existing arrays in place; otherwise all are reallocated,
            // e.g. 100 ticks by 12 channels gives 100 new 12-byte arrays.
            if ((totalTicks == TotalTicks) && (channels == ChannelCount)
                && (PropOrGroup.LastInitTime <= m_LastClearTime))
            {
                foreach (byte[] ints in m_IntensityData)
                {
                    Array.Clear(ints, 0, ints.Length);
                }
            }
            else
            {
                m_IntensityData.Clear();
                for (int i = 0; i < totalTicks; i++)
                {
                    m_IntensityData.Add(new byte[channels]);
                }
            }
            // Effect flags reset to false on both paths.
            m_HasEffect = new bool[totalTicks];
            // Assigned after the reuse check, so that check compares against the previous channel
            // count.
            ChannelCount = channels;
        }

        public Int32 ChannelCount
        {
            get; 
            private set;
        }
        public Int32 TotalTicks
        {
            get { return m_IntensityData.Count; }
        }

        public byte GetIntensity(int tick, int channel)
        {
            // Only the upper bound is checked; a negative tick or out-of-range channel throws.
            if (tick >= TotalTicks)
                return 0;
            else
                return m_IntensityData[tick][channel];
        }

        public void SetEffectFlag(int tick, bool hasEffect)
        {
            if (tick < TotalTicks)
                m_HasEffect[tick] = hasEffect;
        }

        public bool HasEffect(int tick)
        {
            if (tick >= TotalTicks)
                return false;
            else
                return m_HasEffect[tick];
        }

        /// <summary>
        /// Returns the stored array itself, so writes through it change the held intensities.
        /// </summary>
        public byte[] GetTick(int tick)
        {
            if (tick >= m_IntensityData.Count)
                return null;
            else
                return m_IntensityData[tick];
        }

        public void Dispose()
        {
            m_IntensityData.Clear();
            m_HasEffect = null;
        }

    }
}
