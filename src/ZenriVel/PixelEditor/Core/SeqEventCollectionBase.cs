/*
 * Base of one event track of a sequence row: the events it holds and the intensities calculated
 * from them.
 */
using System;

namespace ZenriVel.PixelEditor.Core
{
    public abstract class SeqEventCollectionBase : IDisposable
    {
        /// <summary>
        /// These start as though the track has never been calculated: the flag is set and the time
        /// is the earliest possible.
        /// </summary>
        protected bool m_RecalcIntensity = true;
        protected DateTime m_LastCalcTime = DateTime.MinValue;

        public string GridDisplayName { get; set; }

        public abstract IPropOrGroup PropOrGroup { get; }
        public abstract bool SequencedByPixelEditor { get; }
        public abstract string RowType { get; }
        public abstract int EventCount { get; }
        public abstract int FindEffectEventIndex(int startCSec);
        /// <summary>
        /// Times are in centiseconds, and the effect string is returned alongside the two
        /// intensities.
        /// </summary>
        public abstract void GetEvent(int eventIndex, out int startCSec, out int endCSec, out int startIntensity, out int endIntensity, out string effect);
        public abstract string EventDescription(string eventString);
        public abstract bool NeedsRecalc();
        public abstract void CalculateIntensityValues();
        public abstract void Dispose();
    }
}
