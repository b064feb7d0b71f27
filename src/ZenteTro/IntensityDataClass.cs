/*
 * Holds one byte array of channel intensities per tick, plus a per-tick effect flag. Clear sizes
 * the storage from a prop or group's channel count and zeroes the existing arrays when the shape
 * still fits, and the getters treat ticks at or past the end as empty.
 */
using System;
using System.Collections.Generic;

namespace ZenteTro
{
    public class IntensityDataClass : IDisposable
    {
        private List<byte[]> m_IntensityData = new List<byte[]>();
        private bool[] m_HasEffect;
        private DateTime m_LastClearTime = DateTime.MinValue;

        public void Clear(int totalTicks, IPropOrGroup PropOrGroup)
        {
            int intensityLen = PropOrGroup.TotalChannels();

            // Existing arrays are zeroed in place only if the tick and channel counts match and
            // LastInitTime is not later than m_LastClearTime; otherwise every array is rebuilt.
            if (totalTicks == TotalTicks &&
                intensityLen == ChannelCount &&
                PropOrGroup.LastInitTime <= m_LastClearTime)
            {
                foreach (var intensity in m_IntensityData)
                    Array.Clear(intensity, 0, intensity.Length);
            }
            else
            {
                m_IntensityData.Clear();
                for (int i = 0; i < totalTicks; ++i)
                    m_IntensityData.Add(new byte[intensityLen]);
            }

            // Flags are reallocated on every call, so all start false.
            m_HasEffect = new bool[totalTicks];
            ChannelCount = intensityLen;
        }

        public int ChannelCount
        {
            get;
            private set;
        }

        public int TotalTicks
        {
            get { return m_IntensityData.Count; }
        }

        public Byte GetIntensity(int tick, int channel)
        {
            // With 10 ticks, tick 10 returns 0 instead of throwing; channel is not range-checked.
            if (tick >= TotalTicks)
                return 0;

            return m_IntensityData[tick][channel];
        }

        public void SetEffectFlag(int tick, Boolean hasEffect)
        {
            if (tick < TotalTicks)
                m_HasEffect[tick] = hasEffect;
        }

        public Boolean HasEffect(int tick)
        {
            if (tick >= TotalTicks)
                return false;

            return m_HasEffect[tick];
        }

        public byte[] GetTick(int tick)
        {
            if (tick >= m_IntensityData.Count)
                return null;

            // The stored array itself is returned, so writes through it change the intensities.
            return m_IntensityData[tick];
        }

        #region IDisposable members
        public void Dispose()
        {
            // Afterwards TotalTicks is 0, so the getters return 0, false or null until Clear runs
            // again.
            m_IntensityData.Clear();
            m_HasEffect = null;
        }
        #endregion
    }
}
