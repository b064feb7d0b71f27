/*
 * Presents one channel of an external sequence as a grid row of a prop. It reads the channel's
 * effect events and precomputes one intensity byte per sequence tick. NeedsRecalc reports a stale
 * array: it was flagged, is missing, has the wrong length, or the prop was reinitialised after the
 * last calculation. CalculateIntensityValues then rebuilds the array under a lock on SeqProp.
 * Intensity, DMX intensity, twinkle and shimmer events become ramps from start to end percent.
 * Other types and events with both intensities at zero leave their ticks at 0, and a null channel
 * gives an all-zero array.
 */
using ZenriVel.PixelEditor.Effects;
using System;
using System.Linq;

namespace ZenriVel.PixelEditor.Core
{
    public class SeqEventCollectionSE : SeqEventCollectionBase
    {
        BelmeVan.IChannel m_LORchannel;
        internal byte[] IntensityData;
        /// <summary>
        /// In milliseconds: each twinkle on or off phase lasts 100..499 ms, converted to ticks.
        /// </summary>
        const int twinkleperiod = 400;

        public SeqEventCollectionSE(SequencePropSE seqProp, BelmeVan.IChannel channel)
        {
            SeqProp = seqProp;
            m_LORchannel = channel;
            var cname = channel == null ? "no matching channel" : channel.Name;
            // PropOrGroup reads through SeqProp, so seqProp must be non-null here.
            GridDisplayName =   PropOrGroup == null? cname :   PropOrGroup.Name + ": " + cname;
        }

        public BelmeVan.IChannel LORchannel
        {
            get
            {
                return m_LORchannel;
            }
        }

        public SequencePropSE SeqProp { get; private set; }

        protected SequenceClass Sequence
        {
            get
            {
                return SeqProp.Sequence;
            }
        }
        public override IPropOrGroup PropOrGroup
        {
            get
            {
                return SeqProp.PropOrGroup;
            }
        }

        public override bool SequencedByPixelEditor
        {
            get
            {
                return false;
            }
        }
        
        public override string RowType
        {
            get
            {
                return "Channel";
            }
        }

        public override int FindEffectEventIndex(int startCSec)
        {
            if (m_LORchannel != null)
            {
                return m_LORchannel.FindEffectEventIndex(startCSec);
            }
            return -1;
        }

        /// <summary>
        /// Dereferences the channel without a check, so it may only be called when EventCount is
        /// above 0.
        /// </summary>
        public override void GetEvent(int eventIndex,
            out int startCSec,
            out int endCSec,
            out int startIntensity, out int endIntensity,
            out string effect)
        {
            var ee = m_LORchannel.EffectEvent(eventIndex);
            startCSec = ee.startCentisecond;
            endCSec = ee.endCentisecond;
            startIntensity = ee.StartIntensityPercent;
            endIntensity = ee.EndIntensityPercent;
            effect = ee.EffectType.ToString();
        }

        public override int EventCount
        {
            get 
            {
                if (m_LORchannel != null)
                {
                    return m_LORchannel.EffectEventCount;
                }
                return 0;
            }
        }


        public override string EventDescription(string eventString)
        {
            // "EFFECT_TYPE_TWINKLE" becomes "twinkle".
            return eventString.Replace("EFFECT_TYPE_", "").ToLower();
        }

        public override bool NeedsRecalc()
        {
            return m_RecalcIntensity || IntensityData == null || IntensityData.Length != Sequence.TotalTicks 
                || (PropOrGroup != null && PropOrGroup.LastInitTime > m_LastCalcTime);
        }

        /// <summary>
        /// calculates the intensity values for each tick - uses locks - should be called on the main thread
        /// </summary>
        public override void CalculateIntensityValues()
        {
            lock (SeqProp)
            {
                // A fresh zeroed array each time, so ticks no event covers stay 0 and earlier
                // results are dropped.
                IntensityData = new byte[Sequence.TotalTicks];
                if (PropOrGroup != null && LORchannel != null)
                {
                    var random = ZenriVel.DotNetShared.RandomProvider.GetThreadRandom();

                    for (int eventIndex = 0; eventIndex < LORchannel.EffectEventCount; eventIndex++)
                    {
                        var ee = m_LORchannel.EffectEvent(eventIndex);

                        int startCSec = ee.startCentisecond;
                        // Only the end is clamped to the sequence length.
                        int endCSec = Math.Min(Sequence.TotalCentiseconds, ee.endCentisecond);
                        int startIntensity = ee.StartIntensityPercent;
                        int endIntensity = ee.EndIntensityPercent;

                        if (startIntensity != 0  || endIntensity != 0)
                        {
                            // Centiseconds times 10 give milliseconds, divided into ticks. With a
                            // 50 ms timer, 150..250 cs gives startTick 30 and NumTicks 20.
                            int startTick = (startCSec * 10) / (int)EffectBaseClass.TimerMilliseconds;
                            int NumTicks = (endCSec * 10) / (int)EffectBaseClass.TimerMilliseconds - startTick;
                            double DiffInts = endIntensity - startIntensity;

                            switch (ee.EffectType)
                            {
                                case BelmeVan.enumEffectType.EFFECT_TYPE_DMX_INTENSITY:
                                case BelmeVan.enumEffectType.EFFECT_TYPE_INTENSITY:
                                    for (int i = 0; i < NumTicks; i++)
                                    {
                                        // IntensityData is 0 though 255
                                        int currIntensity =
                                            (int)(((double)(i / (double)NumTicks) * DiffInts + startIntensity) * 2.55 + 0.01);
                                        // Percent times 2.55 plus 0.01: 100 percent gives 255, 50
                                        // gives 127. The ramp starts at startIntensity and stops
                                        // one step short of the end value, and anything above 255
                                        // is capped.
                                        if (currIntensity > 255)
                                            currIntensity = 255;
                                        IntensityData[startTick + i] = (byte)currIntensity;
                                    }
                                    break;

                                case BelmeVan.enumEffectType.EFFECT_TYPE_TWINKLE:
                                    // Starts randomly on or off; multiplying by twinkleOn zeroes
                                    // the off ticks.
                                    int twinkleOn = random.Next(2);
                                    // 100..499 ms in ticks, e.g. 2..9 ticks at 50 ms; a count of 0
                                    // still toggles after one tick because of the <= test.
                                    int twinkleCount = (random.Next(twinkleperiod) + 100) / (int)EffectBaseClass.TimerMilliseconds;
                                    for (int i = 0; i < NumTicks; i++)
                                    {
                                        int currIntensity = (int)(((double)(i / (double)NumTicks) * DiffInts + startIntensity) * 2.55 + 0.01) * twinkleOn;
                                        if (currIntensity > 255)
                                        {
                                            currIntensity = 255;
                                        }
                                        IntensityData[startTick + i] = (byte)currIntensity;
                                        twinkleCount--;
                                        if (twinkleCount <= 0)
                                        {
                                            twinkleOn = 1 - twinkleOn;
                                            twinkleCount = (random.Next(twinkleperiod) + 100) / (int)EffectBaseClass.TimerMilliseconds;
                                        }

                                    }
                                    break;
                                case BelmeVan.enumEffectType.EFFECT_TYPE_SHIMMER:
                                    for (int i = 0; i < NumTicks; i++)
                                    {
                                        // Parity of the absolute tick, so odd sequence ticks are
                                        // lit and even ones are 0, whatever the event's start.
                                        int shimmerInt = (i + startTick) & 1;
                                        int currIntensity = (int)(((double)(i / (double)NumTicks) * DiffInts + startIntensity) * 2.55 * shimmerInt + 0.01);
                                        if (currIntensity > 255)
                                            currIntensity = 255;
                                        IntensityData[startTick + i] = (byte)currIntensity;
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                }
                // NeedsRecalc stays false until the flag is set again, the tick count changes or
                // the prop is reinitialised later.
                m_RecalcIntensity = false;
                m_LastCalcTime = DateTime.UtcNow;
            }
        }

        public override void Dispose()
        {
            // Drops the references to the prop and the channel.
            SeqProp = null;
            m_LORchannel = null;
        }
    }
}
