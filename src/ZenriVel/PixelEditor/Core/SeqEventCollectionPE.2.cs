/*
 * Keeps the pixel-effect events of one prop or prop group in a list sorted by start centisecond,
 * where each event holds its end time, its start and end intensity (0–100) and an effect string.
 * Editing calls (Add, Delete, PasteCell, PasteCellRepeat, Modify, MoveEventsWithTimingMark,
 * UpdateFileReference) change that list only through AddWithUndo and RemoveWithUndo, which push
 * inverse actions onto the sequence and set m_RecalcIntensity. Playback first calls Reset and then
 * DoTick once per tick. DoTick loads the event's effect string into the shared rgbMix and sets or
 * interpolates its brightness. CalculateIntensityValues runs that loop from tick 0 over the whole
 * sequence and samples the mixed colour at every node into one byte array per tick, which
 * GetIntensityValue later reads back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Xml;
using ZenriVel.PixelEditor.Effects;
using ZenriVel.DotNetShared;

namespace ZenriVel.PixelEditor.Core
{
    /// <summary>
    /// One event without its start time, which is the key of the owning sorted list; setters are
    /// private, so edits replace the whole instance rather than mutating it.
    /// </summary>
    public class SequenceEvent : ICloneable
    {
        public SequenceEvent(int newEndCSec, int newStartIntensity, int newEndIntensity, string newEffect)
        {
            EndCSec = newEndCSec;
            StartIntensity = newStartIntensity;
            EndIntensity = newEndIntensity;
            Effect = newEffect;
        }

        /// <summary>
        /// A memberwise copy is independent here because every member is an int or an immutable
        /// string.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }

        public int EndCSec { get; private set; }
        public int StartIntensity { get; private set; }
        public int EndIntensity { get; private set; }
        public string Effect { get; private set; }

        /// <summary>
        /// Writes only attributes; the caller opens the element and writes the start time, which
        /// this object does not hold.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteAttributeString("endCentisecond", EndCSec.ToString());
            writer.WriteAttributeString("startIntensity", StartIntensity.ToString());
            writer.WriteAttributeString("endIntensity", EndIntensity.ToString());
            writer.WriteAttributeString("pixelEffect", Effect);
        }

        public void ReadXml(XmlReader reader)
        {
        }
    }
    public class SeqEventCollectionPE : SeqEventCollectionBase, IDisposable
    {
        /// <summary>
        /// Pairs a start key with its event so the undo action recorded by RemoveWithUndo can
        /// re-insert both.
        /// </summary>
        struct EventStruct
        {
            public EventStruct(int newStartCSec, SequenceEvent newEvent)
            {
                startCSec = newStartCSec;
                seqEvent = newEvent;
            }
            public readonly int startCSec;
            public readonly SequenceEvent seqEvent;            
        }
        /// <summary>
        /// Shared by playback and by GetFileReferences/UpdateFileReference; the latter two reload
        /// it with String2Parms, replacing whatever effect playback had loaded.
        /// </summary>
        public readonly rgbEffectsMixClass rgbMix = new rgbEffectsMixClass();
        /// <summary>
        /// Key is the start centisecond, so two events can never share a start; SortedList.Add
        /// throws on a duplicate key, which is why every insert path clears the range first.
        /// </summary>
        private readonly SortedList<int, SequenceEvent> eventList = new SortedList<int, SequenceEvent>();

        /// <summary>
        /// One entry per sequence tick: null when no event covers that tick, otherwise one byte per
        /// channel.
        /// </summary>
        private List<byte[]> m_IntensityData = new List<byte[]>();
        /// <summary>
        /// Channel count at the last clear, compared against the prop's current count in
        /// NeedsRecalc.
        /// </summary>
        int m_IntensityChannelCount;
        DateTime m_IntensityLastClearTime = DateTime.MinValue;

        /// <summary>
        /// Playback cursor: m_NextEventIdx is the next event that has not yet been started, and the
        /// fields below describe the event most recently loaded by GetEventParms, in ticks and
        /// percent.
        /// </summary>
        private int m_NextEventIdx;
        private int m_startTick;
        private int m_endTick;
        private int m_startIntensity;
        private int m_endIntensity;
        private int m_duration;
        /// <summary>
        /// Effect string currently loaded into rgbMix; an empty string means nothing is loaded,
        /// which forces the next event start to reload it.
        /// </summary>
        private string m_effect = "";
        public SeqEventCollectionPE(SequencePropPE seqProp, IPropOrGroup PropOrGroup)
        {
            SeqProp = seqProp;
            rgbMix.PropOrGroup = PropOrGroup;
        }
        public SequencePropPE SeqProp { get; private set; }
        protected SequenceClass Sequence { get { return SeqProp.Sequence; } }
        public override IPropOrGroup PropOrGroup { get { return rgbMix.PropOrGroup; } }
        public override string RowType { get { return rgbMix.PropOrGroup is PropGroup ? "Group" : "Prop"; } }

        /// <summary>
        /// Turns output off and forgets the loaded effect, so the next event DoTick reaches reloads
        /// its parameters even if it uses the same string.
        /// </summary>
        public void EffectNone()
        {
            rgbMix.EffectNone();
            rgbMix.Brightness = 0;
            m_effect = "";
        }
        /// <summary>
        /// Expects at least seven '|' fields and builds "lastButOne/last/first", taking only the
        /// text before ':' in the last two fields; for example "A|b|c|d|e|F1:x|F2:y" gives
        /// "F1/F2/A". Shorter strings are returned unchanged.
        /// </summary>
        public override string EventDescription(string eventString)
        {
            string[] parms = eventString.Split('|');
            if (parms.Length >= 7)
            {
                int effIdx = parms.Length - 2;
                int fadeIdx = parms.Length - 1;
                string sFadeIn = parms[effIdx].Substring(0, parms[effIdx].IndexOf(':'));
                string sFadeOut = parms[fadeIdx].Substring(0, parms[fadeIdx].IndexOf(':'));
                return sFadeIn + '/' + sFadeOut + '/' + parms[0];
            }
            return eventString;
        }
        /// <summary>
        /// Reset internal indices to state before playing starting at the specified time period
        /// </summary>
        /// <param name="firstTick">tick mark to serve as time of next call to DoTick()
        /// call to DoTick() would be identical to a call without calling Reset()</param>
        public void Reset (int firstTick)
        {
            // Skips every event that has ended at or before the start time, so the cursor lands on
            // the first event that is still running or still in the future.
            int firstCSec = firstTick * EffectBaseClass.TimerCSec;
            m_NextEventIdx = 0;
            while (m_NextEventIdx < eventList.Count && eventList.Values[m_NextEventIdx].EndCSec <= firstCSec)
                m_NextEventIdx++;
            // Loads that event's tick range and intensities so that the interpolation branch of
            // DoTick has valid values.
            if (m_NextEventIdx < eventList.Count)
                GetEventParms();
            rgbMix.tick = firstTick;
            // Clearing m_effect here makes the first DoTick reload the effect, including when
            // playback resumes in the middle of an event.
            EffectNone();
        }

        /// <summary>
        /// Rounds to the nearest tick instead of truncating; for example, if TimerCSec were 5, 7
        /// csec gives (7+2)/5 = 1 and 8 csec gives (8+2)/5 = 2.
        /// </summary>
        private int CSec2Tick(int csec)
        {
            int tickCSec = EffectBaseClass.TimerCSec;
            return (csec + tickCSec / 2) / tickCSec;
        }

        /// <summary>
        /// Reads the event at m_NextEventIdx, so callers must check that the index is in range.
        /// </summary>
        private void GetEventParms ()
        {
            m_startTick = CSec2Tick(eventList.Keys[m_NextEventIdx]);
            m_endTick = CSec2Tick(eventList.Values[m_NextEventIdx].EndCSec);
            m_startIntensity = eventList.Values[m_NextEventIdx].StartIntensity;
            m_endIntensity = eventList.Values[m_NextEventIdx].EndIntensity;
            // Clamped to at least one tick so an event that rounds to zero ticks does not divide
            // by zero during interpolation.
            m_duration = Math.Max(1, m_endTick - m_startTick);
        }
        /// <summary>
        /// Calculate new state based on new tick of EffectBaseClass.TimerCSec
        /// </summary>        
        public bool DoTick(int currentTick)
        {
            bool retval = false;
            // This branch also fires when the tick has jumped past an event start, so an event
            // that was skipped is still loaded late instead of being missed.
            if (m_NextEventIdx < eventList.Count && CSec2Tick(eventList.Keys[m_NextEventIdx]) <= currentTick)
            {
                // is at new effect event or a glitch where the effect aborted
                int oldEndIntensity = m_endIntensity;
                GetEventParms();
                string newEffect = eventList.Values[m_NextEventIdx].Effect;
                // Intensities are percentages, so 50 becomes a brightness of 0.5.
                rgbMix.Brightness = m_startIntensity / 100.0f;
                m_NextEventIdx++;
                // The generator is rebuilt when the effect string differs, or when intensity
                // touches zero at the join, because the effect is treated as having stopped;
                // otherwise it keeps running across the boundary.
                if (newEffect != m_effect || oldEndIntensity == 0 || m_startIntensity == 0) 
                { // effect changed, create the new mix 
                    // Extends the generator's range over following events that continue the same
                    // effect seamlessly: same string, exact end-to-start contact and non-zero
                    // intensity on both sides of the join. For example, "X" at 0–100 and "X" at
                    // 100–200 give one range from the first start tick to the second end tick, so
                    // the effect is not restarted at 100.
                    int combinedEndTick = m_endTick;
                    for (int i = m_NextEventIdx; i < eventList.Count; ++i)
                    {
                        if (newEffect != eventList.Values[i].Effect ||
                            eventList.Values[i - 1].EndIntensity <= 0 ||
                            eventList.Values[i].StartIntensity <= 0 ||
                            eventList.Values[i - 1].EndCSec != eventList.Keys[i])
                        {
                            break;
                        }
                        combinedEndTick = CSec2Tick(eventList.Values[i].EndCSec);
                    }
                    // The tick range lets the mix place this tick within the combined span.
                    rgbMix.String2Parms(newEffect, m_startTick, combinedEndTick);
                    m_effect = newEffect; 
                }
                retval = true; // effect changed and effect is running
            }
            else if (m_NextEventIdx > 0 && m_NextEventIdx <= eventList.Count)
            {// playing in the middle of an event, just update the tick to get correct brightness
                // Linear ramp over the event's ticks; for example, from 100 to 0 over 10 ticks, 4
                // ticks in gives p = 0.4 and brightness (100 − 40)/100 = 0.6. The end tick itself
                // falls outside and turns output off.
                if (m_startTick <= currentTick && currentTick < m_endTick)
                {
                    float p = (float)(currentTick - m_startTick) / m_duration;
                    rgbMix.Brightness = (m_startIntensity + p * (m_endIntensity - m_startIntensity)) / 100.0f;
                    retval = true; // not changed, but still running
                }
                else EffectNone();
            }
            else EffectNone();
            // Runs every tick, whether or not an event is active, so the mix advances with the
            // timeline.
            rgbMix.DoTick(currentTick);
            // True only while an event covers the tick; CalculateIntensityValues leaves the tick's
            // data null otherwise.
            return retval;
        }
        /// <summary>
        /// Removes everything directly, without undo entries and without setting m_RecalcIntensity.
        /// </summary>
        public void Clear()
        {
            eventList.Clear();
        }
        public override int EventCount
        {
            get { return eventList.Count; }
        }
        public override bool SequencedByPixelEditor { get { return true; } }

        /// <summary>
        /// Starts one event before the one found at OldCSec so that an event ending exactly at
        /// OldCSec is seen. Events starting at OldCSec are re-keyed to NewCSec and keep their end;
        /// events ending at OldCSec keep their start and get NewCSec as end.
        /// </summary>
        public void MoveEventsWithTimingMark (int OldCSec, int NewCSec)
        {
            for (int idx = Math.Max(0, FindEffectEventIndex(OldCSec) - 1); idx < eventList.Count && eventList.Keys [idx] <= OldCSec; idx++)
            {
                int i_sTime = eventList.Keys[idx];
                int i_eTime = eventList.Values[idx].EndCSec;
                if (i_sTime == OldCSec)
                {
                    SequenceEvent tmpevent = eventList.Values [idx];
                    RemoveWithUndo(idx);
                    AddWithUndo(NewCSec, tmpevent);
                } else if (i_eTime == OldCSec)
                {
                    SequenceEvent tmpevent = eventList.Values [idx];
                    SequenceEvent newEvent = new SequenceEvent(NewCSec, tmpevent.StartIntensity, tmpevent.EndIntensity, tmpevent.Effect);
                    RemoveWithUndo(idx);
                    AddWithUndo(i_sTime, newEvent);
                }
            }
        }
        /// <summary>
        /// Returns the end of the event with the latest start, or 0 when there are none.
        /// </summary>
        public int LastCSec()
        {
            return EventCount==0 ? 0 : eventList.Last().Value.EndCSec;
        }

        /// <summary>
        /// Binary search over the sorted keys. For example, with keys [0,100,200] and 150: the
        /// middle element 100 is below 150, so the search moves to 200, which is above, and returns
        /// index 1. Searching −5 returns −1, and an empty list returns −1 straight away.
        /// </summary>
        public override int FindEffectEventIndex(int startCSec)
        { // return the event starting at the time, or the last event starting before it. returns -1 if there is none
            int beginning = 0;
            int end = eventList.Count - 1;

            while (end >= beginning)
            {
                int index = (end + beginning) / 2;
                int i_startTime = eventList.Keys[index];
                if (i_startTime == startCSec)
                    return index;

                if (startCSec > i_startTime)
                {
                    if (end == index)
                        return index;
                    beginning = index + 1;
                }
                else
                {
                    if (beginning == index)
                        return beginning - 1;
                    end = index - 1;
                }
            }
            return -1;
        }
        /// <summary>
        /// Returns the event that overlaps the open range (startCSec, endCSec), testing only the
        /// last event that starts before endCSec; for example, an event at 100–200 matches the
        /// range 150–300 but not 200–300.
        /// </summary>
        public int FindEffectEventIndex(int startCSec, int endCSec)
        {
            int idx = FindEffectEventIndex(endCSec);
            if (idx < 0) return -1;
            int ctime = eventList.Keys[idx];
            // An event starting exactly at endCSec lies outside the range, so the previous one is
            // tested instead.
            if (ctime == endCSec) idx--;
            if (idx < 0) return -1;
            ctime = eventList.Keys[idx];
            int endTime = eventList.Values[idx].EndCSec;
            if (ctime < endCSec && endTime > startCSec) return idx;
            return -1;
        }

        /// <summary>
        /// Returns null when no event overlaps the range.
        /// </summary>
        public string GetEffect(int startCSec, int endCSec)
        {
            int idx = FindEffectEventIndex(startCSec, endCSec);
            return idx>=0 ? eventList.Values[idx].Effect : null;
        }

        ///<summary>
        /// Get the contiguous boundary of effects with the same name as the cursor
        /// Allow two separate events with the same name next to each other (weird case, but let's permit it)
        ///<param name="startCSec">start of time range</param>
        ///<param name="endCSec">end of time range</param>
        ///<param name="effectStart">detected effect boundary - may encompass events not entirely selected</param>
        ///<param name="effectEnd">detected effect boundary - may encompass events not entirely selected</param>
        ///<param name="effect">effect description string</param>
        public bool GetEffectBoundary(int startCSec, int endCSec, out string effect, out int effectStart, out int effectEnd)
        {
            // Walks outward from the overlapping event while neighbours carry the identical string
            // and touch exactly. For example, with A 0–100, A 100–200 and B 200–300 and a
            // selection of 120–130, the result is A, 0 and 200.
            int idx = FindEffectEventIndex(startCSec, endCSec);
            if (idx < 0) {
                effect = null; effectStart = -1; effectEnd = -1; return false; }
            effect = eventList.Values[idx].Effect;
            int start = idx - 1;
            for (; start>=0; --start)
            {
                if (effect != eventList.Values[start].Effect || eventList.Values[start].EndCSec != eventList.Keys[start+1]) break;
            }
            effectStart = eventList.Keys[start + 1];

            int end = idx + 1;
            for (; end<eventList.Count; ++end)
            {
                if (effect != eventList.Values[end].Effect || eventList.Values[end-1].EndCSec != eventList.Keys[end]) break;
            }
            effectEnd = eventList.Values[end - 1].EndCSec;

            return true;
        }

        private void AddWithUndo(int startCSec, SequenceEvent seqEvent)
        {
            // The undo action looks the key up when it runs, because indices shift as other events
            // are added or removed in between.
            UndoRedoOperation<int> undo = new UndoRedoOperation<int>((key) =>
            {
                int idxx = eventList.IndexOfKey(key);
                RemoveWithUndo(idxx);
            });
            Sequence.Push(undo, startCSec, "AddWithUndo");

            eventList.Add(startCSec, seqEvent);
            // Any change to the list makes the cached per-tick intensities stale.
            m_RecalcIntensity = true;
        }

        /// <summary>
        /// A negative index, such as a failed IndexOfKey, is ignored, so no undo entry is pushed.
        /// </summary>
        private void RemoveWithUndo(int idx)
        {
            if (idx < 0) return; //case if index wasn't found, don't remove.
            int key = eventList.Keys[idx];
            // Copies key and value before removal because the undo action has to re-insert them
            // after the slot is gone.
            SequenceEvent Value = eventList.Values[idx]; //saving actual values for possible undo purposes
            eventList.RemoveAt(idx);

            UndoRedoOperation<EventStruct> undo = new UndoRedoOperation<EventStruct>((evt) =>
            {
                AddWithUndo(evt.startCSec, evt.seqEvent);
            });
            Sequence.Push(undo, new EventStruct(key, Value), "RemoveWithUndo");
            m_RecalcIntensity = true;
        }

        /// <summary>
        /// Linear interpolation rounded by Convert.ToInt32; for example, over 0–100 csec from 20 to
        /// 80, the point at 25 gives 60/100 × 25 + 20 = 35.
        /// </summary>
        private int MidIntensity(int startCSec, int midCSec, int endCSec, int startInt, int endInt)
        {
            double intensityDelta = endInt - startInt;
            double durationCSec = endCSec - startCSec;
            return Convert.ToInt32(intensityDelta / durationCSec * (midCSec - startCSec) + startInt);
        }

        private int MidIntensity(int idx, int midCSec)
        {
            return MidIntensity(eventList.Keys[idx], midCSec, eventList.Values[idx].EndCSec, eventList.Values[idx].StartIntensity, eventList.Values[idx].EndIntensity);
        }

        /// <summary>
        /// Format is "period^start/end/startInt/endInt/effect^...", with times relative to the
        /// pattern start. The pattern repeats every period centiseconds from startCSec. Pieces
        /// starting at or after endCSec are dropped, and pieces crossing it are cut off with an
        /// interpolated end intensity. For example, period 50 over 0–120 with piece 0/40 adds 0–40,
        /// 50–90 and 100–120.
        /// </summary>
        public void PasteCellRepeat(int startCSec, int endCSec, string eventString)
        {
            // The range is cleared even if the string then turns out empty or malformed.
            Delete(startCSec, endCSec);
            if (string.IsNullOrEmpty(eventString))
                return; // nothing to paste

            // This local array shadows the event field; from here on, eventList means the split
            // clipboard text.
            string[] eventList = eventString.Split('^');
            if (eventList.Length < 2) return;

            int period;
            if (!int.TryParse(eventList[0], out period)) return;
            // A non-positive period would never advance the outer loop.
            if (period <= 0) return;
            int _startCSec, _endCSec, startIntensity, endIntensity;
            int totalDuration = endCSec - startCSec;
            for (int time = 0; time < totalDuration; time+=period)
            for (int idx = 1; idx < eventList.Length; ++idx)
            {
                if (string.IsNullOrEmpty(eventList[idx])) continue;
                string[] eventInfo = eventList[idx].Split('/');
                // A piece must have exactly five '/' fields, and the first four must parse as
                // integers, or it is skipped without any error.
                if (eventInfo.Length != 5) continue;
                if (int.TryParse(eventInfo[0], out _startCSec) && int.TryParse(eventInfo[1], out _endCSec) &&
                    int.TryParse(eventInfo[2], out startIntensity) && int.TryParse(eventInfo[3], out endIntensity))
                {
                    int newStartCSec = startCSec + time + _startCSec;
                    int newEndCSec = startCSec + time + _endCSec;
                    if (newStartCSec < endCSec)
                    {
                        if (newEndCSec > endCSec) {
                            int midIntensity = MidIntensity(newStartCSec, endCSec, newEndCSec, startIntensity, endIntensity);
                            AddWithUndo(newStartCSec, new SequenceEvent(endCSec, startIntensity, midIntensity, eventInfo[4]));
                        }
                        else AddWithUndo(newStartCSec, new SequenceEvent(newEndCSec, startIntensity, endIntensity, eventInfo[4]));
                    }
                }
            }
        }

        /// <summary>
        /// Format is "count^start/end/startInt/endInt/effect^...". Source times are scaled by
        /// size/count, so count units span the target range; with pasteByTime the centisecond
        /// values are used as they are. For example, count 4 pasted into 100–300 gives a ratio of
        /// 50, so piece 1/3 lands at 150–250.
        /// </summary>
        public void PasteCell(int startCSec, int endCSec, string eventString, bool pasteByTime = false)
        {
            Delete(startCSec, endCSec);
            if (string.IsNullOrEmpty(eventString))
                return; // nothing to paste

            string[] eventList = eventString.Split('^');
            if (eventList.Length < 2) return;

            // "00" means a single effect at full intensity over the whole range; it is tested
            // before parsing because it would otherwise parse as 0 and be rejected.
            if (eventList[0] == "00")
            {
                Add(startCSec, endCSec, 100, 100, eventList[1]);
                return;
            }
            int size = endCSec - startCSec;
            int sourceEventCount;
            if (!int.TryParse(eventList[0], out sourceEventCount)) return;
            if (sourceEventCount <= 0) return;
            int _startCSec, _endCSec, startIntensity, endIntensity;
            double ratio = pasteByTime ? 1 : (double) size / sourceEventCount;
            for (int idx = 1; idx < eventList.Length; ++idx)
            {
                if (string.IsNullOrEmpty(eventList[idx])) continue;
                string[] eventInfo = eventList[idx].Split('/');
                if (eventInfo.Length != 5) continue;
                if (int.TryParse(eventInfo[0], out _startCSec) && int.TryParse(eventInfo[1], out _endCSec) && 
                    int.TryParse(eventInfo[2], out startIntensity) && int.TryParse(eventInfo[3], out endIntensity))
                {
                    int newStartCSec = startCSec + Convert.ToInt32(ratio * _startCSec);
                    int newEndCSec = startCSec + Convert.ToInt32(ratio * _endCSec);

                    // Add skips pieces with zero intensity, clears overlaps and merges flat
                    // neighbours, unlike the direct inserts in PasteCellRepeat.
                    Add(newStartCSec, newEndCSec, startIntensity, endIntensity, eventInfo[4]);
                }
            }
        }

        /// <summary>
        /// Clears the half-open range [startCSec, endCSec), keeping partially overlapping events
        /// but cutting them at the range edges with interpolated intensities.
        /// </summary>
        private void Delete(int startCSec, int endCSec)
        {
            // Starts at the event that starts at or before startCSec, because it may reach into
            // the range.
            int idx = Math.Max(0, FindEffectEventIndex(startCSec));
            while (idx < EventCount && eventList.Keys[idx] < endCSec)
            {
                int i_startTime = eventList.Keys[idx];
                SequenceEvent seqEvent = eventList.Values[idx];
                int endTime = seqEvent.EndCSec;
                if (endTime <= startCSec)
                { // event doesn't overlap
                    ++idx;
                }
                else if (i_startTime < startCSec && endTime > endCSec)
                { // span - end has this split off into a separate event : should only occur once
                    SequenceEvent seqBegin = new SequenceEvent(startCSec, seqEvent.StartIntensity, MidIntensity(idx, startCSec), seqEvent.Effect);
                    SequenceEvent seqEnd = new SequenceEvent(seqEvent.EndCSec, MidIntensity(idx, endCSec), seqEvent.EndIntensity, seqEvent.Effect);
                    RemoveWithUndo(idx);
                    AddWithUndo(i_startTime, seqBegin);
                    AddWithUndo(endCSec, seqEnd);
                }
                else if (i_startTime >= startCSec && endTime <= endCSec)
                {
                    //fully subsumed - delete it
                    RemoveWithUndo(idx);
                }
                else if (i_startTime < startCSec)
                {
                    // Overlaps only the start of the range: it is cut to end at startCSec, for
                    // example 0–100 from 0 to 100 cleared from 50 becomes 0–50 from 0 to 50, and
                    // it is re-inserted under the same key and index.
                    SequenceEvent seqBegin = new SequenceEvent(startCSec, seqEvent.StartIntensity, MidIntensity(idx, startCSec), seqEvent.Effect);
                    RemoveWithUndo(idx);
                    AddWithUndo(i_startTime, seqBegin);
                    ++idx;// adds new event before or after current, move on
                }
                else
                { // endTime > endCSec
                    // Overlaps only the end of the range: it is re-keyed to endCSec, which stops
                    // the loop on the next check.
                    SequenceEvent seqEnd = new SequenceEvent(seqEvent.EndCSec, MidIntensity(idx, endCSec), seqEvent.EndIntensity, seqEvent.Effect);
                    RemoveWithUndo(idx);
                    AddWithUndo(endCSec, seqEnd);
                    ++idx;// adds new event or replaces current, move to next
                }
            }
        }
        /// <summary>
        /// Finds first effect which would be effect used/replicated if it were imported
        /// </summary>        
        public bool FindFirstEffect (int startCSec, int endCSec, ref string effect, ref int duration)
        {
            int idx = Math.Max(0, FindEffectEventIndex(startCSec));
            while (idx < EventCount && eventList.Keys[idx] < endCSec)
            {
                int i_startTime = eventList.Keys[idx];
                SequenceEvent seqEvent = eventList.Values[idx];
                int i_endTime = seqEvent.EndCSec;
                if (i_startTime >= startCSec && i_endTime <= endCSec)
                { // found one
                    effect = seqEvent.Effect;
                    duration = (i_endTime - i_startTime) / EffectBaseClass.TimerCSec;
                    return true;
                }
                ++idx;
            }
            return false;
        }


        ///<summary>
        /// Replaces the effect string of every event lying entirely within the time range
        ///</summary>             
        ///<returns>number of effects modified</returns>
        public int Modify(int startCSec, int endCSec, string newEffect)
        {
            int ret = 0;
            int idx = Math.Max(0, FindEffectEventIndex(startCSec));
            // An event that only partly overlaps the range is not changed.
            while (idx<EventCount && eventList.Keys[idx]<endCSec)
            {
                int i_startTime = eventList.Keys[idx];
                SequenceEvent seqEvent = eventList.Values[idx];
                int i_endTime = seqEvent.EndCSec;
                if (i_startTime >= startCSec && i_endTime <= endCSec)
                { // found one
                    // Re-inserted under the same key, so it stays at this index and the loop can
                    // simply advance.
                    var newSeqEvent = new SequenceEvent(seqEvent.EndCSec, seqEvent.StartIntensity, seqEvent.EndIntensity, newEffect);
                    RemoveWithUndo(idx);
                    AddWithUndo(i_startTime, newSeqEvent);
                    ++ret;
                }
                ++idx;
            }
            return ret;
        }

        /// <summary>
        /// Ignores empty or reversed ranges and always clears the range first. If both intensities
        /// are zero the range stays empty. Ramps are stored as given. Flat events merge with
        /// exactly adjacent flat neighbours that have the same intensity and effect; for example,
        /// an existing "X" at 0–100 with 50/50 plus Add(100, 200, 50, 50, "X") leaves a single
        /// event at 0–200.
        /// </summary>
        public void Add(int startCSec, int endCSec, int startIntensity, int endIntensity, string effect)
        {
            if (startCSec >= endCSec) return;
            Delete(startCSec, endCSec);
            if (startIntensity == 0 && endIntensity == 0)
                return;
            if (startIntensity != endIntensity)
            {
                AddWithUndo(startCSec, new SequenceEvent(endCSec, startIntensity, endIntensity, effect));
                return;
            }
            // After Delete, the event found at or before startCSec can only end at or before it,
            // so an equal end time means exact contact.
            int before = FindEffectEventIndex(startCSec);
            if (before >= 0 && eventList.Values[before].StartIntensity == startIntensity && eventList.Values[before].EndIntensity == endIntensity &&
                eventList.Values[before].EndCSec == startCSec && eventList.Values[before].Effect == effect)
            { // merge with previous event
                startCSec = eventList.Keys[before];
                RemoveWithUndo(before);
            }
            // Looked up by key after the earlier removal, so index shifts do not matter; only an
            // event starting exactly at endCSec can merge.
            int after = eventList.IndexOfKey(endCSec);
            if (after >= 0 && eventList.Values[after].StartIntensity == startIntensity && eventList.Values[after].EndIntensity == endIntensity &&
                eventList.Values[after].Effect == effect)
            { // merge with following event
                endCSec = eventList.Values[after].EndCSec;
                RemoveWithUndo(after);
            }
            AddWithUndo(startCSec, new SequenceEvent(endCSec, startIntensity, endIntensity, effect));
        }

        /// <summary>
        /// Throws for any index outside 0..EventCount−1 instead of returning defaults.
        /// </summary>
        public override void GetEvent(int idx, out int startCSec, out int endCSec, out int startIntensity, out int endIntensity, out string effect)
        {
            if (idx >= 0 && idx < EventCount)
            {
                startCSec = eventList.Keys[idx];
                endCSec = eventList.Values[idx].EndCSec;
                startIntensity = eventList.Values[idx].StartIntensity;
                endIntensity = eventList.Values[idx].EndIntensity;
                effect = eventList.Values[idx].Effect;
            }
            else throw new Exception("Error in GetEvent() - idx out of range");
        }

        /// <summary>
        /// Parses each effect into rgbMix with a placeholder range of 0–1 only to read its
        /// generators; duplicate filenames are kept, and rgbMix is left holding the last event's
        /// effect.
        /// </summary>
        internal List<string> GetFileReferences()
        {
            List<string> fileReferences = new List<String>();
            for (int idx = 0; idx < EventCount; idx++)
            {
                string effect = eventList.Values[idx].Effect;
                rgbMix.String2Parms(effect, 0, 1);
                foreach (rgbEffectsClass rgbEffects in rgbMix.EffectGenerators)
                { 
                    string filename = rgbEffects.CurrentEffectObj.Filename;
                    if (!String.IsNullOrEmpty(filename))
                        fileReferences.Add(filename);
                }
            }
            return fileReferences;
        }
        /// <summary>
        /// The count is of generators changed, not of events; each changed event gets its effect
        /// string rebuilt from the modified mix with Parms2String and replaced with undo.
        /// </summary>
        internal int UpdateFileReference(string oldFilename, string newFilename)
        {
            int changes = 0;
            for (int idx=0; idx<EventCount; idx++)
            {
                SequenceEvent seqEvent = eventList.Values[idx];
                rgbMix.String2Parms(seqEvent.Effect, 0, 1);
                bool anyChanges = false;
                foreach (rgbEffectsClass rgbEffect in rgbMix.EffectGenerators)
                {
                    if (rgbEffect.CurrentEffectObj.Filename == oldFilename)
                    {
                        anyChanges = true;
                        changes++;
                        rgbEffect.CurrentEffectObj.Filename = newFilename;
                    }
                }
                if (anyChanges)
                {
                    int startCSec = eventList.Keys[idx];
                    SequenceEvent newSeqEvent = new SequenceEvent(seqEvent.EndCSec, seqEvent.StartIntensity, seqEvent.EndIntensity, rgbMix.Parms2String());
                    RemoveWithUndo(idx);
                    AddWithUndo(startCSec, newSeqEvent);
                    m_RecalcIntensity = true;
                }
            }
            return changes;
        }

        public IEnumerable<string> GetAllEffects()
        {
            // LINQ Select is deferred, so enumerating the result later shows the list as it is at
            // that moment.
            return eventList.Values.Select(evt => evt.Effect);
        }

        /// <summary>
        /// Writes one "effect" element per event, in start order, tagged type "pixelEffect".
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            for (int i = 0; i < eventList.Count; ++i)
            {
                writer.WriteStartElement("effect");
                writer.WriteAttributeString("type", "pixelEffect");
                writer.WriteAttributeString("startCentisecond", eventList.Keys[i].ToString());
                eventList.Values[i].WriteXml(writer);
                writer.WriteEndElement();
            }
        }
        public void ReadXml(XmlReader reader)
        {
            // ReadToFollowing keeps going to the end of the input, so every later "effect" element
            // is read, not only the ones that are children of the current one.
            while (reader.ReadToFollowing("effect"))
            {
                string type = reader.GetAttribute("type");
                if (type == "pixelEffect")
                {
                    // Convert.ToInt32 returns 0 for a missing (null) attribute, so a missing start
                    // reads as 0 and a missing end fails the start < end test.
                    int startCSec = Convert.ToInt32(reader.GetAttribute("startCentisecond"));
                    int endCSec = Convert.ToInt32(reader.GetAttribute("endCentisecond"));
                    int startIntensity = Convert.ToInt32(reader.GetAttribute("startIntensity"));
                    int endIntensity = Convert.ToInt32(reader.GetAttribute("endIntensity"));
                    string effect = reader.GetAttribute("pixelEffect");
                    if (
                        startCSec < endCSec &&
                        startIntensity >= 0 &&
                        endIntensity >= 0 &&
                        !String.IsNullOrEmpty(effect))
                    {
                        // Inserts directly, without undo and without merging; a repeated start
                        // time makes SortedList.Add throw.
                        eventList.Add(startCSec, new SequenceEvent(endCSec, startIntensity, endIntensity, effect));
                    }
                }
            }
            m_RecalcIntensity = true;
        }

        /// <summary>
        /// Recalculation is needed when flagged, when the tick or channel count no longer matches
        /// the cached data, when a preview-arranged group's preview changed after the last
        /// calculation, or when any prop was initialised after it.
        /// </summary>
        public override bool NeedsRecalc()
        {
            if (m_RecalcIntensity ||
                m_IntensityData.Count != Sequence.TotalTicks ||
                m_IntensityChannelCount != PropOrGroup.TotalChannels())
                return true;

            if (rgbMix.PropOrGroup is PropGroup)
            {
                PropGroup group  = (rgbMix.PropOrGroup as PropGroup);
                if (group.Arrangement == PropGroupArrangement.Preview && Sequence.HasPreview && Sequence.Preview.LastChangeTime > m_LastCalcTime)
                    return true;
            }

            bool propInitialized = false;
            foreach (PropClass prop in rgbMix.PropOrGroup.GetPropList())
                propInitialized |= prop.LastInitTime > m_LastCalcTime;
            return propInitialized;
        }

        /// <summary>
        /// Writes one node's colour into the tick array at channelIdx and advances channelIdx by
        /// the number of channels the node uses: one per traditional colour, one for the
        /// single-channel types, or three for RGB.
        /// </summary>
        private void SavePropNodeMix (PropNodeClass node, PropClass prop, Color effectColor, byte[] intensitiesForTick, ref int channelIdx)
        {
            if (prop.StringType == StringTypeEnum.Traditional)
            {
                switch (prop.TraditionalType)
                {
                    case PropTraditionalType.Channel_per_color:
                        for (int i = 0; i < prop.TraditionalColorList.Count; i++)
                        {
                            float val = ColorUtils.ApplyEffectColorToTradLight(effectColor, prop.TraditionalColorList[i]);
                            intensitiesForTick[channelIdx] = Convert.ToByte(val * byte.MaxValue);
                            channelIdx++;
                        }
                        break;
                    case PropTraditionalType.Multicolor_string_1_ch:
                        // Color.GetBrightness returns HSL lightness from 0 to 1, scaled here to
                        // 0–255.
                        intensitiesForTick[channelIdx] = Convert.ToByte(effectColor.GetBrightness() * byte.MaxValue);
                        channelIdx++;
                        break;
                    case PropTraditionalType.Strobe_string_1_ch:
                        intensitiesForTick[channelIdx] = Convert.ToByte(effectColor.Equals(Color.White) ? byte.MaxValue : byte.MinValue);
                        channelIdx++;
                        break;
                    default://nothing to do, shouldn't ever get here
                        break;
                }
            }
            else
            {
                // Black is skipped because a new byte array already holds zeros; the index still
                // advances by three.
                if (effectColor.R > 0 || effectColor.G > 0 || effectColor.B > 0)
                {
                    intensitiesForTick[channelIdx + prop.offsetR] = effectColor.R;
                    intensitiesForTick[channelIdx + prop.offsetG] = effectColor.G;
                    intensitiesForTick[channelIdx + prop.offsetB] = effectColor.B;
                }
                channelIdx += 3;
            }
        }

        /// <summary>
        /// Samples the combined mix at each node's buffer position, prop by prop and node by node,
        /// so channel order follows the prop list and then each prop's node list. Group
        /// arrangements map node positions into the group's buffer.
        /// </summary>
        private void SaveTickToIntensityData (byte[] intensitiesForTick)
        {
            int channelIdx = 0;
            if (intensitiesForTick == null)
                return;
            if (rgbMix.PropOrGroup is PropClass)
            {
                PropClass prop = ((PropClass)rgbMix.PropOrGroup);
                foreach (PropNodeClass node in prop.NodeList)
                {
                    Color mixedColor = rgbMix.GetMixedColor(MixChannel.combined, node.BufferX, node.BufferY);
                    SavePropNodeMix(node, prop, mixedColor,  intensitiesForTick, ref channelIdx);
                }
            }
            else if (rgbMix.PropOrGroup is PropGroup)
            {
                PropGroup group = ((PropGroup)rgbMix.PropOrGroup);
                List<PropClass> propList = group.GetPropList();
                int yOffset = 0;
                switch (group.Arrangement)
                {
                    case PropGroupArrangement.Horizontal:
                        int xGroupOffset = 0;
                        for (int propIdx = 0; propIdx < propList.Count; ++propIdx)
                        {
                            foreach (PropNodeClass node in propList[propIdx].NodeList)
                            {
                                // Horizontal: x is shifted by the widths of the earlier props, so
                                // with widths 10 and 20, x 3 of the second prop samples column 13.
                                Color mixedColor = rgbMix.GetMixedColor(MixChannel.combined, node.BufferX+xGroupOffset, node.BufferY); //detailed OK
                                SavePropNodeMix(node, propList[propIdx], mixedColor,  intensitiesForTick, ref channelIdx);
                            }
                            xGroupOffset += propList[propIdx].BufferWi;
                        }
                        break;
                    case PropGroupArrangement.Nested:
                        int width = group.BufferWi;
                        for (int propIdx = 0; propIdx < propList.Count; ++propIdx)
                        {
                            foreach (PropNodeClass node in propList[propIdx].NodeList)
                            {
                                // Nested: x is scaled to the group width, so x 3 of a 10-wide prop
                                // in a 40-wide group becomes 12, and props are stacked by height.
                                int curX = node.BufferX * width / propList[propIdx].BufferWi;
                                Color mixedColor = rgbMix.GetMixedColor(MixChannel.combined, curX, node.BufferY+yOffset); //detailed OK
                                SavePropNodeMix(node, propList[propIdx], mixedColor,  intensitiesForTick, ref channelIdx);
                            }
                            yOffset += propList[propIdx].BufferHt;
                        }
                        break;
                    case PropGroupArrangement.Vertical:
                        for (int propIdx = 0; propIdx < propList.Count; ++propIdx)
                        {
                            foreach (PropNodeClass node in propList[propIdx].NodeList)
                            {
                                // Vertical: x is used as it is, and y is shifted by the heights of
                                // the earlier props.
                                Color mixedColor = rgbMix.GetMixedColor(MixChannel.combined, node.BufferX, node.BufferY+yOffset); //detailed OK
                                SavePropNodeMix(node, propList[propIdx], mixedColor,  intensitiesForTick, ref channelIdx);
                            }
                            yOffset += propList[propIdx].BufferHt;
                        }
                        break;
                    case PropGroupArrangement.Preview:
                        int previewResMultiplier = group.PreviewResMultiplier;
                        for (int propIdx = 0; propIdx < propList.Count; ++propIdx)
                        {
                            foreach (PropNodeClass node in propList[propIdx].NodeList)
                            {
                                // Preview: the buffer position comes from the node's first screen
                                // coordinate, relative to the group's left and bottom boundary and
                                // scaled by PreviewResMultiplier.
                                int bufferX = (int)((node.ScreenCoords[0].ScreenX - group.propBoundaryLeft) * previewResMultiplier);
                                int bufferY = (int)((node.ScreenCoords[0].ScreenY - group.propBoundaryBottom) * previewResMultiplier);
                                Color mixedColor = rgbMix.GetMixedColor(MixChannel.combined, bufferX, bufferY); //detailed OK 
                                SavePropNodeMix (node, propList[propIdx], mixedColor,  intensitiesForTick, ref channelIdx);
                            }
                        }
                        break;
                }
            }
        }
        public void GetIntensityValue(int channelIdx, int tick, out byte intensity, out bool hasEffect)
        {
            // Ticks beyond the cached list, and ticks that no event covers, report no effect and
            // zero intensity.
            hasEffect = tick < m_IntensityData.Count ? m_IntensityData[tick] != null : false;
            intensity = hasEffect ? m_IntensityData[tick][channelIdx] : (byte)0;
        }

        /// <summary>
        /// Leaves one null slot per tick, so every tick reads as having no effect until it is
        /// recalculated.
        /// </summary>
        public void ClearIntensityData()
        { //clears intensity data without eliminating data
            m_IntensityChannelCount = PropOrGroup.TotalChannels();
            m_IntensityData.Clear();
            for (int i = 0; i < Sequence.TotalTicks; ++i)
                m_IntensityData.Add(null);
        }
        
        public override void CalculateIntensityValues()
        {            
            // Locks on SeqProp, so this runs one at a time with other code that locks the same
            // object.
            lock (SeqProp)
            {
                ClearIntensityData(); //erases existing data & creates a new blank object.
                Reset(0);
                int ticks = Math.Min(Sequence.TotalTicks, m_IntensityData.Count);
                // Stops at once on cancellation. A partial run leaves the recalculation flag set.
                for (int tick = 0; !SeqProp.Sequence.CancellationToken.IsCancellationRequested &&tick < ticks; ++tick)
                {
                    if (DoTick(tick))
                    {
                        // A fresh array is allocated only for ticks covered by an event, and
                        // SaveTickToIntensityData fills it in place.
                        byte[] intensitiesForTick = new byte[m_IntensityChannelCount];
                        m_IntensityData[tick] = intensitiesForTick;
                        SaveTickToIntensityData(intensitiesForTick);
                    }
                }
                m_RecalcIntensity = SeqProp.Sequence.CancellationToken.IsCancellationRequested;
                // NeedsRecalc compares prop and preview change times against this timestamp.
                m_LastCalcTime = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Members that read SeqProp or m_IntensityData cannot be used after this, since both are
        /// set to null.
        /// </summary>
        public override void Dispose()
        {                        
            m_IntensityData.Clear();
            m_IntensityData = null;
            SeqProp = null; 
            eventList.Clear();
            if (null != rgbMix)
                rgbMix.Dispose();
        }
    }
}
