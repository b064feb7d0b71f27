/*
 * Keeps a prop's or group's pixel-effect events in a list sorted and keyed by start centisecond,
 * each with its end time, intensities and effect string. Edits such as Add, Delete, PasteCell,
 * Modify and timing-mark moves replace events by removing and re-adding them through
 * RemoveWithUndo and AddWithUndo. Those two push inverse operations onto the sequence's undo stack
 * and mark the cached intensity data stale. For playback, Reset places a cursor at the first event
 * not yet ended, then DoTick is called once per tick in rising order; it loads each event's effect
 * into the shared rgbMix and ramps the brightness. CalculateIntensityValues runs that loop over
 * the whole sequence and turns each tick's mixed colours into per-channel bytes, which
 * GetIntensityValue then reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Drawing;
using ZenriVel.PixelEditor.Effects;
using ZenriVel.DotNetShared;
using ZenriVel.PixelEditor.Core;

namespace ZenriVel.PixelEditor.Core
{
   public class SeqEventCollectionPE : SeqEventCollectionBase, IDisposable
   {
      /// <summary>
      /// Shared mixer that both renders ticks and parses effect strings. GetFileReferences and
      /// UpdateFileReference reload it with String2Parms, which replaces whatever effect playback
      /// had set.
      /// </summary>
      public readonly rgbEffectsMixClass rgbMix = new rgbEffectsMixClass();
      /// <summary>
      /// Keyed by start centisecond, so start times are unique and index order is time order.
      /// SortedList.Add throws on a duplicate key. The binary search and the tick cursor both rely
      /// on this order.
      /// </summary>
      private readonly SortedList<Int32, SequenceEvent> eventList = new SortedList<Int32, SequenceEvent>();

      // persistent, but populated only by CalculateIntensityValues()
      private Int32 m_IntensityChannelCount;
      /// <summary>
      /// One slot per tick: null where no event was active, otherwise an array with one byte per
      /// channel. ClearIntensityData sizes it.
      /// </summary>
      private List<Byte[]> m_IntensityData = new List<Byte[]>();
      private DateTime m_IntensityLastClearTime = DateTime.MinValue;
      /// <summary>
      /// Effect string last passed to rgbMix.String2Parms. DoTick compares the next event's effect
      /// with it so that it does not re-parse an effect that is already running.
      /// </summary>
      private String m_effect = "";

      public SeqEventCollectionPE(SequencePropPE seqProp, IPropOrGroup PropOrGroup)
      {
         SeqProp = seqProp;
         rgbMix.PropOrGroup = PropOrGroup;
      }

      public SequencePropPE SeqProp { get; private set; }
      protected SequenceClass Sequence { get { return SeqProp.Sequence; } }
      public override IPropOrGroup PropOrGroup { get { return rgbMix.PropOrGroup; } }
      public override String RowType { get { return (PropOrGroup is PropGroup) ? "Group" : "Prop"; } }

      /// <summary>
      /// Puts the mixer into its no-effect state at zero brightness and forgets the running effect,
      /// so the next event DoTick starts always re-parses its effect.
      /// </summary>
      public void EffectNone()
      {
         rgbMix.EffectNone();
         rgbMix.Brightness = 0;
         m_effect = "";
      }

      /// <summary>
      /// Builds a short label from a '|'-delimited string of seven or more tokens: the text before
      /// ':' in the second-to-last token, then the same for the last token, then the first token,
      /// joined by '/'. For example, seven tokens beginning with 'Bars' and ending in 'Red:1' and
      /// 'Lin:2' give 'Red/Lin/Bars'. Strings with fewer tokens are returned unchanged.
      /// </summary>
      public override String EventDescription(String eventString)
      {
         // this is a "reverse mapping" - use the same index locations and delimiters as in EffectEditForm
         String[] tokens = eventString.Split(new Char[] { '|' });
         if (tokens.Length >= 7)
         {
            Int32 LastColorIdx = tokens.Length - 2;
            Int32 GradientIdx = tokens.Length - 1;
            String colorString = tokens[LastColorIdx].Substring(0, tokens[LastColorIdx].IndexOf(':'));
            String gradString = tokens[GradientIdx].Substring(0, tokens[GradientIdx].IndexOf(':'));
            return colorString + "/" + gradString + "/" + tokens[0];
         }
         return eventString;
      }

      /// <summary>
      /// Moves the cursor past every event that ends at or before the first tick's time, so
      /// playback can start mid-sequence. For example, with TimerCSec 5 and firstTick 10, StartCSec
      /// is 50: an event ending at 50 is skipped and one ending at 51 becomes next. If an event
      /// remains, its parameters are loaded before the first DoTick.
      /// </summary>
      public void Reset(Int32 firstTick)
      {
         // this must be called before the first pass of DoTick()
         Int32 StartCSec = firstTick * EffectBaseClass.TimerCSec;
         m_NextEventIdx = 0;
         while (m_NextEventIdx < eventList.Count && eventList.Values[m_NextEventIdx].EndCSec <= StartCSec)
         {
            m_NextEventIdx++;
         }
         if (m_NextEventIdx < eventList.Count)
         {
            GetEventParms();
         }
         rgbMix.tick = firstTick;

         // just in case seqTickTimer is not reset before DoTick() gets called, which could lead to a crash
         EffectNone();
      }

      /// <summary>
      /// Index of the next event DoTick will start. Once an event has started, the cursor points
      /// one past it, so the event being ramped is the one just before it.
      /// </summary>
      private Int32 m_NextEventIdx;
      /// <summary>
      /// Rounds to the nearest tick. For example, with TimerCSec 5, 12 csec gives (12+2)/5 = 2 and
      /// 13 csec gives (13+2)/5 = 3.
      /// </summary>
      private Int32 CSec2Tick(Int32 csec)   // convert from csec to timer tick
      {
         Int32 ss = EffectBaseClass.TimerCSec;
         return (csec + ss / 2) / ss;
      }

      /// <summary>
      /// These fields hold the tick range, intensities and tick length of the event last loaded by
      /// GetEventParms. DoTick interpolates brightness from them on the ticks between event starts.
      /// </summary>
      private Int32 m_startTick = 0, m_endTick = 0;
      private Int32 m_startIntensity = 0, m_endIntensity = 0;
      private Int32 m_duration = 0;
      /// <summary>
      /// Loads the event at the cursor into the fields above, converting its times to ticks. The
      /// duration is kept at 1 or more, so the brightness ramp never divides by zero when an event
      /// rounds to one tick or none.
      /// </summary>
      private void GetEventParms()
      {
         m_startTick = CSec2Tick(eventList.Keys[m_NextEventIdx]);
         m_endTick = CSec2Tick(eventList.Values[m_NextEventIdx].EndCSec);
         m_startIntensity = eventList.Values[m_NextEventIdx].StartIntensity;
         m_endIntensity = eventList.Values[m_NextEventIdx].EndIntensity;
         m_duration = Math.Max(1, m_endTick - m_startTick);
      }

      /// <summary>
      /// Expects rising ticks after Reset. When the next event's start tick is reached, that event
      /// is loaded, the cursor advances and brightness begins at the event's start intensity. On
      /// other ticks the current event's brightness is interpolated, or the mixer is cleared once
      /// its end tick has passed. The return value says whether an event was active;
      /// CalculateIntensityValues uses it to decide whether to store the tick.
      /// </summary>
      public Boolean DoTick(Int32 currentTick)
      {
         Boolean hadEffect = false;

         if ((m_NextEventIdx < eventList.Count) && (CSec2Tick(eventList.Keys[m_NextEventIdx]) <= currentTick))
         {
            // Saved before GetEventParms overwrites it, so the code can tell whether the previous
            // event faded out to zero.
            Int32 prevEndIntensity = m_endIntensity;
            GetEventParms();
            String effect = eventList.Values[m_NextEventIdx].Effect;
            rgbMix.Brightness = (float)m_startIntensity / 100F;
            ++m_NextEventIdx;

            // The effect is re-parsed only when it differs from the running one or when brightness
            // touches zero at the join. Otherwise the running effect carries on across events and
            // its animation does not restart.
            if (effect != m_effect || prevEndIntensity == 0 || m_startIntensity == 0)
            {
               // usually we won't reach this concatenation loop
               Int32 effectSpanEndTick = m_endTick;
               // Looks ahead over the following events that have the same effect, no time gap and
               // nonzero intensity on both sides of each join, so the effect is set up for the
               // whole span. For example, same-effect events at 100-200 and 200-300 that stay
               // above zero at 200 give a span ending at CSec2Tick(300).
               for (Int32 i = m_NextEventIdx; 
                     i < eventList.Count && 
                        (effect == eventList.Values[i].Effect) && 
                        (eventList.Values[i-1].EndIntensity > 0) && 
                        (eventList.Values[i].StartIntensity > 0) && 
                        eventList.Values[i - 1].EndCSec == eventList.Keys[i]; 
                     ++i)
               {
                  effectSpanEndTick = CSec2Tick(eventList.Values[i].EndCSec);
               }

               rgbMix.String2Parms(effect, m_startTick, effectSpanEndTick);
               m_effect = effect;
            }
            
            hadEffect = true;
         }
         else
         {
            // A cursor above 0 means some event has started. After the last event starts, the
            // cursor equals Count, so the last event still ramps until its end tick.
            if ((m_NextEventIdx > 0) && (m_NextEventIdx <= eventList.Count))   // if there should be an effect
            {
               if ((m_startTick <= currentTick) && currentTick < m_endTick)
               {
                  // Fraction of the event that has passed. For example, start tick 10, duration 20
                  // and current tick 15 give 0.25; with intensities 100 to 20, brightness is (100
                  // + 0.25 × -80) / 100 = 0.8.
                  Single pctcomplete = (Single)((currentTick - m_startTick)) / (Single)m_duration;
                  rgbMix.Brightness = (m_startIntensity + (pctcomplete * (m_endIntensity - m_startIntensity))) / 100F;
                  hadEffect = true;
               }
               else
                  EffectNone();
            }
            else
               EffectNone();
         }

         // The mixer advances on every call, whether an event is running or the mixer has just
         // been cleared.
         rgbMix.DoTick(currentTick);

         return hadEffect;
      }

      /// <summary>
      /// Empties the list directly, with no undo entries and without marking the intensity cache
      /// stale.
      /// </summary>
      public void Clear()
      {
         eventList.Clear();
      }

      public override Int32 EventCount { get { return eventList.Count; } }

      public override Boolean SequencedByPixelEditor { get { return true; } }

      /// <summary>
      /// Moves every event edge that sits at OldCSec to NewCSec. An event that starts there gets
      /// the new start key; an event that ends there gets the new end. Each change is a remove and
      /// re-add, so it can be undone. The scan begins one event before the search result and stops
      /// once keys pass OldCSec, because only events that start at or before OldCSec can touch it.
      /// </summary>
      public void MoveEventsWithTimingMark(Int32 OldCSec, Int32 NewCSec)
      {
         Int32 startIdx = Math.Max(0, FindEffectEventIndex(OldCSec) - 1);

         for (Int32 idx = startIdx; idx < eventList.Count && eventList.Keys[idx] <= OldCSec; ++idx)
         {
            Int32 startTime = eventList.Keys[idx];
            if (startTime == OldCSec)
            {
               SequenceEvent prevEvent = eventList.Values[idx];
               RemoveWithUndo(idx);
               AddWithUndo(NewCSec, prevEvent);
            }
            else if(eventList.Values[idx].EndCSec == OldCSec)
            {
               SequenceEvent prevEvent = eventList.Values[idx];
               SequenceEvent newEvent = new SequenceEvent(NewCSec, prevEvent.StartIntensity, prevEvent.EndIntensity, prevEvent.Effect);
               RemoveWithUndo(idx);
               AddWithUndo(startTime, newEvent);
            }
         }
      }

      /// <summary>
      /// Returns the end time of the event that starts last, or 0 when the list is empty.
      /// </summary>
      public Int32 LastCSec()
      {
         return (EventCount == 0) ? 0 : eventList.Last().Value.EndCSec;
      }

      // binary/bracket search of eventList
      // return value is index of the event to the left of startCSec; could be -1 if none
      public override Int32 FindEffectEventIndex(Int32 startCSec)
      {
         // For example, with keys 0, 100 and 200 and startCSec 150, mid 1 (key 100) is lower, so
         // left becomes 2. Then mid 2 (key 200) is higher and left equals mid, so 1 is returned.
         // With keys 100, 200 and 300 and startCSec 50, the search ends with -1, which an empty
         // list also returns.
         Int32 left = 0;   // allow this to include -1
         Int32 right = eventList.Count - 1;
         while (right >= left)
         {
            Int32 mid = (right + left) / 2;
            Int32 midStartCSec = eventList.Keys[mid];
            if (midStartCSec == startCSec)
               return mid;
            if (startCSec > midStartCSec)
            {
               if (right == mid)
                  return mid;
               left = mid + 1;
            }
            else
            {
               if (left == mid)  // can be neighbors
                  return left - 1;  // always at least -1
               right = mid - 1;
            }
         }
         return -1;
      }

      // return value is index of an existing event, or else -1
      public Int32 FindEffectEventIndex(Int32 startCSec, Int32 endCSec)
      {
         // Takes the last event that starts strictly before endCSec and returns it only if it
         // overlaps the half-open range [startCSec, endCSec). An exact key match on endCSec steps
         // back one, because that event begins where the range ends.
         Int32 leftEventIdx = FindEffectEventIndex(endCSec);
         if (leftEventIdx < 0)
            return -1;

         if (eventList.Keys[leftEventIdx] == endCSec)
         {
            --leftEventIdx;
         }

         if (leftEventIdx < 0)
            return -1;

         Int32 sCSec = eventList.Keys[leftEventIdx];
         Int32 eCSec = eventList.Values[leftEventIdx].EndCSec;
         if (sCSec < endCSec && eCSec > startCSec)
         {
            return leftEventIdx;
         }
         else
            return -1;
      }

      /// <summary>
      /// Returns the effect of the event that overlaps the range, or null when there is none.
      /// </summary>
      public String GetEffect(Int32 startCSec, Int32 endCSec)
      {
         Int32 leftEventIdx = FindEffectEventIndex(startCSec, endCSec);

         if (leftEventIdx >= 0)
         {
            return eventList.Values[leftEventIdx].Effect;
         }

         return null;
      }

      /// <summary>
      /// Starting from the event found for the range, walks left and right while neighbours have
      /// the same effect and each one ends exactly where the next starts. For example, A 0-100, A
      /// 100-250 and B 250-300 queried at 120-130 give effect A, start 0 and end 250.
      /// </summary>
      public Boolean GetEffectBoundary(Int32 startCSec, Int32 endCSec, out String effect, out Int32 effectStart, out Int32 effectEnd)
      {
         Int32 leftEventIdx = FindEffectEventIndex(startCSec, endCSec);
         if(leftEventIdx < 0)
         {
            effect = null; effectStart = -1; effectEnd = -1;
            return false;
         }

         effect = eventList.Values[leftEventIdx].Effect;
         Int32 i = leftEventIdx - 1;
         for (; i >= 0; i--)
         {
            if ((effect != eventList.Values[i].Effect) || (eventList.Values[i].EndCSec != eventList.Keys[i + 1]))
               break;
         }
         // The left walk stops one below the first matching event, or at -1.
         effectStart = eventList.Keys[i+1];

         i = leftEventIdx + 1;
         for(; i<eventList.Count; ++i)
         {
            if ((effect != eventList.Values[i].Effect) || (eventList.Values[i - 1].EndCSec != eventList.Keys[i]))
               break;
         }
         effectEnd = eventList.Values[i - 1].EndCSec;

         return true;
      }

      /// <summary>
      /// Pushes the inverse first. Undoing looks up the key again and removes that event through
      /// RemoveWithUndo, which pushes a re-add, so undo and redo keep alternating. The start key
      /// must not already be in the list.
      /// </summary>
      private void AddWithUndo(Int32 startCSec, SequenceEvent seqEvent)
      {
         Sequence.Push(new UndoRedoOperation<Int32>(key => RemoveWithUndo(eventList.IndexOfKey(key))), startCSec, "AddWithUndo");
         
         eventList.Add(startCSec, seqEvent);
         m_RecalcIntensity = true;
      }

      /// <summary>
      /// Ignores a negative index, which is what IndexOfKey returns for a missing key. The removed
      /// key and event go into an EventStruct so that undo can add them back.
      /// </summary>
      private void RemoveWithUndo(Int32 idx)
      {
         if (idx < 0)
            return;

         Int32 startCSec = eventList.Keys[idx];
         SequenceEvent thisEvent = eventList.Values[idx];
         eventList.RemoveAt(idx);
         Sequence.Push(new UndoRedoOperation<EventStruct>(evt => AddWithUndo(evt.startCSec, evt.seqEvent)), 
                                       new EventStruct(startCSec, thisEvent), "RemoveWithUndo");
         m_RecalcIntensity = true;
      }

      /// <summary>
      /// Pairs a start key with its event so that both travel as one value through the generic undo
      /// operation.
      /// </summary>
      private struct EventStruct
      {
         public readonly Int32 startCSec;
         public readonly SequenceEvent seqEvent;

         public EventStruct(Int32 newStartCSec, SequenceEvent newEvent)
         {
            startCSec = newStartCSec;
            seqEvent = newEvent;
         }
      }

      /// <summary>
      /// Linear interpolation of intensity at midCSec, rounded by Convert.ToInt32. For example, an
      /// event over 0-200 csec going from 100 to 0 gives -100/200 × 50 + 100 = 75 at mid 50.
      /// </summary>
      private Int32 MidIntensity(Int32 startCSec, Int32 midCSec, Int32 endCSec, Int32 startInt, Int32 endInt)
      {
         Double intensityDiff = endInt - startInt;
         Double CSecDiff = endCSec - startCSec;
         return Convert.ToInt32(intensityDiff / CSecDiff * (midCSec - startCSec) + startInt);
      }

      /// <summary>
      /// Same interpolation, using the times and intensities of the event at idx.
      /// </summary>
      private Int32 MidIntensity(Int32 idx, Int32 midCSec)
      {
         return MidIntensity(eventList.Keys[idx], midCSec, eventList.Values[idx].EndCSec, eventList.Values[idx].StartIntensity, eventList.Values[idx].EndIntensity);
      }

      /// <summary>
      /// Clears the range, then tiles a pattern across it. The string holds a repeat length in
      /// csec, then '^'-separated tokens 'start/end/startIntensity/endIntensity/effect' with times
      /// relative to the pattern start. The pattern is laid down every repeat csec until the range
      /// is covered. Tokens that start at or after endCSec are dropped, and one that runs past it
      /// is cut at endCSec with an interpolated end intensity. For example, repeat 50 over 0-120
      /// with token 0/30 gives 0-30, 50-80 and 100-120.
      /// </summary>
      public void PasteCellRepeat(Int32 startCSec, Int32 endCSec, String eventString)
      {
         // remove the old
         Delete(startCSec, endCSec);
         if (String.IsNullOrEmpty(eventString))
            return;

         // parse and add the new
         String[] tokens = eventString.Split(new Char[] { '^' });
         if (tokens.Length < 2)
            return;

         Int32 repeat;
         if (!Int32.TryParse(tokens[0], out repeat)) return;
         // A repeat of zero or less would never advance the outer loop.
         if (repeat <= 0) return;

         Int32 tokenStart, tokenEnd, tokenStartIntensity, tokenEndIntensity;
         Int32 duration = endCSec - startCSec;
         Int32 repeatStart = 0;
         while (repeatStart < duration)
         {
            for (Int32 i = 1; i < tokens.Length; ++i)
            {
               if (!String.IsNullOrEmpty(tokens[i]))
               {
                  String[] items = tokens[i].Split(new Char[] { '/' });
                  if (items.Length == 5 && Int32.TryParse(items[0], out tokenStart) && Int32.TryParse(items[1], out tokenEnd) &&
                        Int32.TryParse(items[2], out tokenStartIntensity) && Int32.TryParse(items[3], out tokenEndIntensity))
                  {
                     Int32 newCSecStart = startCSec + repeatStart + tokenStart;
                     Int32 newCSecEnd = startCSec + repeatStart + tokenEnd;
                     if (newCSecStart < endCSec)
                     {
                        if (newCSecEnd > endCSec)
                        {
                           Int32 newEndIntensity = MidIntensity(newCSecStart, endCSec, newCSecEnd, tokenStartIntensity, tokenEndIntensity);
                           AddWithUndo(newCSecStart, new SequenceEvent(endCSec, tokenStartIntensity, newEndIntensity, items[4]));
                        }
                        else
                        {
                           AddWithUndo(newCSecStart, new SequenceEvent(newCSecEnd, tokenStartIntensity, tokenEndIntensity, items[4]));
                        }
                     }
                  }
               }
            }

            repeatStart += repeat;
         }
      }

      /// <summary>
      /// Clears the range, then adds the pasted events. A first token of "00" places the second
      /// token as one effect at full intensity over the whole range. Otherwise the first token is
      /// the span that the token times are measured against, and each
      /// 'start/end/startIntensity/endIntensity/effect' token is scaled to fit the target range, or
      /// kept at its own length when pasteByTime is set. For example, span 200 pasted into
      /// 1000-1100 gives ratio 0.5, so token 40/120 lands at 1020-1060.
      /// </summary>
      public void PasteCell(Int32 startCSec, Int32 endCSec, String eventString, Boolean pasteByTime = false)
      {
         // remove the old
         Delete(startCSec, endCSec);
         if (String.IsNullOrEmpty(eventString))
            return;

         // parse and add the new
         String[] tokens = eventString.Split(new Char[] { '^' }); 
         if(tokens.Length < 2)
            return;


         if (tokens[0] == "00")  // no stage number means that there is no repeat
         {
            Add(startCSec, endCSec, 100, 100, tokens[1]);
            return;
         }
         Int32 rangeCSec = endCSec - startCSec;
         Int32 repeat;
         if (!Int32.TryParse(tokens[0], out repeat)) return;
         if (repeat <= 0) return;

         Int32 tokenStart, tokenEnd, tokenStartIntensity, tokenEndIntensity;  
         Double ratio = pasteByTime ? 1d : ((Double)rangeCSec) / repeat; 
         for (Int32 i = 1; i < tokens.Length; ++i)
         {
            if (!String.IsNullOrEmpty(tokens[i]))
            {
               String[] items = tokens[i].Split(new Char[] { '/' });
               if (items.Length == 5 && Int32.TryParse(items[0], out tokenStart) && Int32.TryParse(items[1], out tokenEnd) &&
                     Int32.TryParse(items[2], out tokenStartIntensity) && Int32.TryParse(items[3], out tokenEndIntensity))
               {
                  Int32 newCSecStart = startCSec + Convert.ToInt32(ratio * tokenStart);
                  Int32 newCSecEnd = startCSec + Convert.ToInt32(ratio * tokenEnd);
                  // Add clears its own range first, so a later token overwrites any overlap with
                  // an earlier one.
                  Add(newCSecStart, newCSecEnd, tokenStartIntensity, tokenEndIntensity, items[4]);
               }
            }
         }
      }

      /// <summary>
      /// Clears [startCSec, endCSec): events inside are removed, events that cross an edge are
      /// shortened with the intensity at the cut interpolated, and an event covering the whole
      /// range is split in two. The scan starts at the event to the left of startCSec, because that
      /// event may reach into the range. idx moves forward only when the event at idx stays in
      /// place, since after a removal the next event slides down into idx.
      /// </summary>
      private void Delete(Int32 startCSec, Int32 endCSec)
      {
         Int32 idx = Math.Max(0, FindEffectEventIndex(startCSec));
         while (idx < EventCount && eventList.Keys[idx] < endCSec)
         {
            Int32 thisStartCSec = eventList.Keys[idx];
            SequenceEvent thisEvent = eventList.Values[idx];
            Int32 thisEndCSec = thisEvent.EndCSec;
            if (thisEndCSec <= startCSec) // off to the left
            {
               idx += 1;
            }
            else
            {
               // For example, an event 0-300 going from 100 to 40, cleared over 100-200, becomes
               // 0-100 ending at 80 and 200-300 starting at 60. On the next pass the first half
               // ends at startCSec and is stepped over.
               if (thisStartCSec < startCSec && thisEndCSec > endCSec) // the passed in event splits the current one in two
               {
                  // to keep the correct intensity and effect settings for each zone:

                  SequenceEvent newFirstHalf = new SequenceEvent(startCSec, thisEvent.StartIntensity, MidIntensity(idx, startCSec),
                        thisEvent.Effect);
                  SequenceEvent newSecondHalf = new SequenceEvent(thisEvent.EndCSec, MidIntensity(idx, endCSec), 
                        thisEvent.EndIntensity, thisEvent.Effect);

                  RemoveWithUndo(idx);

                  AddWithUndo(thisStartCSec, newFirstHalf);
                  AddWithUndo(endCSec, newSecondHalf);
               }
               else if (thisStartCSec >= startCSec && thisEndCSec <= endCSec) // the passed in event subsumes the current one
               {
                  // idx is not advanced, because the following event has moved into this index.
                  RemoveWithUndo(idx);
               }
               else if (thisStartCSec < startCSec) // only a subset to be trimmed to the right
               {
                  SequenceEvent newThisEvent = new SequenceEvent(startCSec, thisEvent.StartIntensity, 
                        MidIntensity(idx, startCSec), thisEvent.Effect);
                  RemoveWithUndo(idx);
                  AddWithUndo(thisStartCSec, newThisEvent);
                  // The shortened event is back under the same key, so step past it.
                  idx += 1;
               }
               else if (thisEndCSec > endCSec) // only a subset to be trimmed
               {
                  SequenceEvent newThisEvent = new SequenceEvent(thisEndCSec, MidIntensity(idx, endCSec),
                        thisEvent.EndIntensity, thisEvent.Effect);
                  RemoveWithUndo(idx);
                  AddWithUndo(endCSec, newThisEvent);
                  // The remainder now starts at endCSec, so the scan stops at the next check.
                  idx += 1;
               }
            }
         }
      }

      /// <summary>
      /// Reports the first event that lies entirely inside the range, with its length in whole
      /// ticks rounded down. The ref values are left untouched when no such event exists.
      /// </summary>
      public Boolean FindFirstEffect(Int32 startCSec, Int32 endCSec, ref String effect, ref Int32 duration)
      {
         Int32 idx = Math.Max(0, FindEffectEventIndex(startCSec));
         while (idx < EventCount && eventList.Keys[idx] < endCSec)
         {
            Int32 sCSec = eventList.Keys[idx];
            SequenceEvent thisEvent = eventList.Values[idx];
            Int32 eCSec = thisEvent.EndCSec;
            if (sCSec >= startCSec && eCSec <= endCSec)
            {
               effect = thisEvent.Effect;
               duration = (eCSec - sCSec) / EffectBaseClass.TimerCSec;
               return true;
            }
            idx += 1;
         }
         return false;
      }


      /// <summary>
      /// Gives every event that lies entirely inside the range the new effect, keeping its times
      /// and intensities, and returns how many were changed. Each replacement goes back under the
      /// same key, so idx + 1 moves on to the next event.
      /// </summary>
      public Int32 Modify(Int32 startCSec, Int32 endCSec, String newEffect)
      {
         Int32 ct = 0;
         Int32 idx = Math.Max(0, FindEffectEventIndex(startCSec));
         while (idx < EventCount && eventList.Keys[idx] < endCSec)
         {
            Int32 sCSec = eventList.Keys[idx];
            SequenceEvent thisEvent = eventList.Values[idx];
            Int32 eCSec = thisEvent.EndCSec;
            if (sCSec >= startCSec && eCSec <= endCSec)
            {
               SequenceEvent newEvent = new SequenceEvent(thisEvent.EndCSec, thisEvent.StartIntensity, thisEvent.EndIntensity, newEffect);
               RemoveWithUndo(idx);
               AddWithUndo(sCSec, newEvent);
               ++ct;
            }
            idx += 1;
         }
         return ct;
      }

      /// <summary>
      /// Ignores empty or reversed ranges, clears the range, and adds nothing when both intensities
      /// are 0, so an add at zero erases. A ramp is added as it is. A constant-intensity event is
      /// merged with a touching neighbour of the same intensity and effect, so two such events
      /// never sit side by side. For example, an existing 0-100 at 50 'X' followed by Add(100, 200,
      /// 50, 50, 'X') leaves one event at 0-200.
      /// </summary>
      public void Add(Int32 startCSec, Int32 endCSec, Int32 startIntensity, Int32 endIntensity, String effect)
      {
         if (startCSec >= endCSec) 
            return;

         Delete(startCSec, endCSec);

         if (startIntensity == 0 && endIntensity == 0)
            return;

         if (startIntensity != endIntensity)
         {
            AddWithUndo(startCSec, new SequenceEvent(endCSec, startIntensity, endIntensity, effect));
            return;
         }

         // constraint - no two adjacent events with the same effect and intensity

         Int32 sureThingIdx = FindEffectEventIndex(startCSec);
         // The left neighbour must end exactly at startCSec to be joined. Its start then becomes
         // the start of the new range.
         if (sureThingIdx >= 0 && eventList.Values[sureThingIdx].StartIntensity == startIntensity &&
               eventList.Values[sureThingIdx].EndIntensity == endIntensity &&
               eventList.Values[sureThingIdx].EndCSec == startCSec &&
               eventList.Values[sureThingIdx].Effect == effect)  // extend the time range of the old event
         {
            // use the existing sureThingIdx
            startCSec = eventList.Keys[sureThingIdx];
            RemoveWithUndo(sureThingIdx);
         }

         // After Delete, only an event keyed at endCSec can touch the new range on the right.
         Int32 maybeIdx = eventList.IndexOfKey(endCSec);
         if (maybeIdx >= 0 && eventList.Values[maybeIdx].StartIntensity == startIntensity &&
               eventList.Values[maybeIdx].EndIntensity == endIntensity && eventList.Values[maybeIdx].Effect == effect)
         {
            // have to extend the existing maybeIdx, but we have already got the start of the new range
            endCSec = eventList.Values[maybeIdx].EndCSec;
            RemoveWithUndo(maybeIdx);
         }

         // make the new range
         AddWithUndo(startCSec, new SequenceEvent(endCSec, startIntensity, endIntensity, effect));
      }

      /// <summary>
      /// Throws for any index outside 0 to EventCount - 1.
      /// </summary>
      public override void GetEvent(Int32 idx, out Int32 startCSec, out Int32 endCSec, out Int32 startIntensity,
            out Int32 endIntensity, out String effect)
      {
         if (idx >= 0 && idx < EventCount)
         {
            startCSec = eventList.Keys[idx];
            endCSec = eventList.Values[idx].EndCSec;
            startIntensity = eventList.Values[idx].StartIntensity;
            endIntensity = eventList.Values[idx].EndIntensity;
            effect = eventList.Values[idx].Effect;
            return;
         }

         throw new Exception("Error in GetEvent() - idx out of range");
      }

      /// <summary>
      /// Parses each event's effect into rgbMix and collects every non-empty file name that its
      /// effect generators hold. Duplicates are kept, and the shared mixer's playback state is
      /// replaced.
      /// </summary>
      internal List<String> GetFileReferences()
      {
         List<String> filenames = new List<String>();

         for (Int32 idx = 0; idx < EventCount; ++idx)
         {
            String effStr = eventList.Values[idx].Effect;
            rgbMix.String2Parms(effStr, 0, 1);
            foreach (rgbEffectsClass eff in rgbMix.EffectGenerators)
            {
               String filename = eff.CurrentEffectObj.Filename;
               if (!String.IsNullOrEmpty(filename)) filenames.Add(filename);
            }
         }
         return filenames;
      }

      /// <summary>
      /// For each event whose parsed effects name oldFilename, renames the file in the mixer, turns
      /// the mixer back into an effect string with Parms2String and replaces the event through
      /// undo. The return value counts renamed effect generators, not events.
      /// </summary>
      internal Int32 UpdateFileReference(String oldFilename, String newFilename)
      {
         Int32 ct = 0;
         for (Int32 idx = 0; idx < EventCount; ++idx)
         {
            SequenceEvent thisEvt = eventList.Values[idx];
            rgbMix.String2Parms(thisEvt.Effect, 0, 1);
            Boolean anyChanged = false;
            foreach (rgbEffectsClass eff in rgbMix.EffectGenerators)
            {
               if (eff.CurrentEffectObj.Filename == oldFilename)
               {
                  anyChanged = true;
                  ++ct;
                  eff.CurrentEffectObj.Filename = newFilename;
               }
            }
            if (anyChanged)
            {
               Int32 startCSec = eventList.Keys[idx];
               SequenceEvent newEvent = new SequenceEvent(thisEvt.EndCSec, thisEvt.StartIntensity, thisEvt.EndIntensity,
                  rgbMix.Parms2String());
               RemoveWithUndo(idx);
               AddWithUndo(startCSec, newEvent);
               m_RecalcIntensity = true;
            }
         }
         return ct;
      }

      public IEnumerable<String> GetAllEffects()
      {
         return eventList.Values.Select(evt => evt.Effect);
      }

      // handling for persisting and loading
      public void WriteXml(XmlWriter writer)
      {
         // Writes one 'effect' element per event in time order, with the start key added here and
         // the other attributes from SequenceEvent.WriteXml. These are the attributes that ReadXml
         // reads back.
         for (Int32 idx = 0; idx < eventList.Count; ++idx)
         {
            writer.WriteStartElement("effect");
            writer.WriteAttributeString("type", "pixelEffect");
            writer.WriteAttributeString("startCentisecond", eventList.Keys[idx].ToString());
            eventList.Values[idx].WriteXml(writer);
            writer.WriteEndElement();
         }
      }
      /// <summary>
      /// Reads each following 'effect' element of type pixelEffect through the rest of the reader's
      /// input and adds it directly, with no undo entry and on top of any events already present.
      /// Convert.ToInt32 turns a missing attribute into 0. Elements whose start is not before their
      /// end, that have a negative intensity or that have no effect text are skipped.
      /// </summary>
      public void ReadXml(XmlReader reader)
      {
         while (reader.ReadToFollowing("effect"))
         {
            if (reader.GetAttribute("type") == "pixelEffect")
            {
               Int32 startTime = Convert.ToInt32(reader.GetAttribute("startCentisecond"));
               Int32 endTime = Convert.ToInt32(reader.GetAttribute("endCentisecond"));
               Int32 startInt = Convert.ToInt32(reader.GetAttribute("startIntensity"));
               Int32 endInt = Convert.ToInt32(reader.GetAttribute("endIntensity"));
               String effect = reader.GetAttribute("pixelEffect");

               if (startTime < endTime && startInt >= 0 && endInt >= 0 && !String.IsNullOrEmpty(effect))
               {
                  eventList.Add(startTime, new SequenceEvent(endTime, startInt, endInt, effect));
               }
            }
         }

         m_RecalcIntensity = true;
      }

      // NeedsRecalc() and CalculateIntensityValues() are to be used when exporting tracks only, not on preview
      public override Boolean NeedsRecalc()
      {
         // The cache is stale when an edit set the flag, when the tick or channel count no longer
         // matches it, when a preview-arranged group's preview changed after the last calculation,
         // or when any member prop was re-initialised after it.
         if (m_RecalcIntensity || (m_IntensityData.Count != Sequence.TotalTicks) || m_IntensityChannelCount != PropOrGroup.TotalChannels())
         {
            return true;
         }

         // did something change the preview?
         PropGroup pGroup = rgbMix.PropOrGroup as PropGroup;
         if (pGroup != null && pGroup.Arrangement == PropGroupArrangement.Preview)
         {
            if (Sequence.HasPreview && Sequence.Preview.LastChangeTime > m_LastCalcTime)
               return true;
         }

         // did anybody change the prop? if so, the prop might not be a part of the group preview
         Boolean propChanged = false;
         foreach (PropClass propClass in rgbMix.PropOrGroup.GetPropList())
         {
            propChanged = (propChanged) || propClass.LastInitTime > m_LastCalcTime;
         }
         return propChanged;
      }

      /// <summary>
      /// Writes one node's colour into the tick's byte array at channelIdx and advances channelIdx
      /// by the channels the node uses. That is one per listed colour for channel-per-colour props,
      /// one for single-channel strings and three for pixel props. Pixel props put R, G and B at
      /// the prop's offsets within their three channels. Black is not written and stays 0 in the
      /// fresh array.
      /// </summary>
      private void SavePropNodeMix(PropNodeClass node, PropClass prop, Color effectColor, Byte[] intensitiesForTick, ref Int32 channelIdx)
      {
         if (prop.StringType == PropStringType.Traditional)
         {
            switch (prop.TraditionalType)
            {
               case PropTraditionalType.Channel_per_color:
                  // passed in RGB value will be the actual color of the light, we need to infer a PCT on/off 
                  // by comparing the color to the max available colors in the prop channel list

                  for (Int32 i = 0; i < prop.TraditionalColorList.Count; i++)
                  {
                     Single pct = ColorUtils.ApplyEffectColorToTradLight(effectColor, prop.TraditionalColorList[i]);
                     intensitiesForTick[channelIdx] = Convert.ToByte(pct * 255);
                     ++channelIdx;
                  }
                  break;
               case PropTraditionalType.Multicolor_string_1_ch:
                  // GetBrightness is HSL lightness from 0 to 1, so pure red gives 0.5 × 255 =
                  // 127.5, which Convert.ToByte rounds to 128.
                  intensitiesForTick[channelIdx] = Convert.ToByte(effectColor.GetBrightness()*255);
                  ++channelIdx;
                  break;
               case PropTraditionalType.Strobe_string_1_ch:
                  intensitiesForTick[channelIdx] = Convert.ToByte(effectColor.Equals(Color.White) ? 255 : 0);
                  ++channelIdx;
                  break;
               default:
                  break;
            }
         }
         else
         {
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
      /// Fills one tick's bytes by walking the nodes prop by prop and sampling the mixer's combined
      /// colour at each node's place in the render buffer. Where that place is depends on the group
      /// arrangement, and the Default arrangement writes nothing.
      /// </summary>
      private void SaveTickToIntensityData(Byte[] intensitiesForTick)
      {
         Int32 channelIdx = 0;
         if (intensitiesForTick == null)
            return;

         if (rgbMix.PropOrGroup is PropClass)
         {
            PropClass prop = (PropClass)rgbMix.PropOrGroup;

            foreach (PropNodeClass node in prop.NodeList)
            {
               Color myColor = rgbMix.GetMixedColor(MixChannel.combined, node.BufferX, node.BufferY);

               // Color Me In
               SavePropNodeMix(node, prop, myColor, intensitiesForTick, ref channelIdx);
            }
         }
         else if (rgbMix.PropOrGroup is PropGroup)
         {
            PropGroup grp = (PropGroup)rgbMix.PropOrGroup;
            List<PropClass> propList = grp.GetPropList();
            Int32 stackedOffset = 0;

            switch (grp.Arrangement)
            {
               // Props sit side by side, so x is shifted by the widths of the earlier props. For
               // example, with widths 10 and 20, x 3 in the second prop samples x 13.
               case PropGroupArrangement.Horizontal:
                  Int32 horzOffset = 0;
                  for (Int32 idx = 0; idx < propList.Count; idx++)
                  {
                     foreach (PropNodeClass node in propList[idx].NodeList)
                     {
                        Color myColor = rgbMix.GetMixedColor(MixChannel.combined, node.BufferX + horzOffset, node.BufferY);

                        // Color Me In
                        SavePropNodeMix(node, propList[idx], myColor, intensitiesForTick, ref channelIdx);
                     }

                     horzOffset += propList[idx].BufferWi;
                  }

                  break;
               // Rows are stacked, and each prop's x is scaled to the group width. For example, a
               // prop of width 10 in a group of width 40 maps x 3 to 12.
               case PropGroupArrangement.Nested:
                  Int32 myWi = grp.BufferWi;

                  for (Int32 idx = 0; idx < propList.Count; idx++)
                  {
                     foreach (PropNodeClass node in propList[idx].NodeList)
                     {
                        // account for prop HT mismatch
                        Int32 adjustedNodeX = (node.BufferX * myWi) / propList[idx].BufferWi;
                        Color myColor = rgbMix.GetMixedColor(MixChannel.combined, adjustedNodeX, node.BufferY + stackedOffset);

                        // Color Me In
                        SavePropNodeMix(node, propList[idx], myColor, intensitiesForTick, ref channelIdx);
                     }

                     stackedOffset += propList[idx].BufferHt;
                  }

                  break;
               // Rows are stacked: y is shifted by the heights of the earlier props, and x is used
               // as it is.
               case PropGroupArrangement.Vertical:
                  for (Int32 idx = 0; idx < propList.Count; idx++)
                  {
                     foreach (PropNodeClass node in propList[idx].NodeList)
                     {
                        Color myColor = rgbMix.GetMixedColor(MixChannel.combined, node.BufferX, node.BufferY + stackedOffset);

                        // Color Me In
                        SavePropNodeMix(node, propList[idx], myColor, intensitiesForTick, ref channelIdx);
                     }

                     stackedOffset += propList[idx].BufferHt;
                  }

                  break;
               // The sample point is the node's first screen coordinate, taken relative to the
               // group's left and bottom boundary, scaled by the resolution multiplier and cut
               // toward zero.
               case PropGroupArrangement.Preview:
                  Int32 rezM = grp.PreviewResMultiplier;

                  for (Int32 idx = 0; idx < propList.Count; idx++)
                  {
                     foreach (PropNodeClass node in propList[idx].NodeList)
                     {
                        Int32 adjustedNodeX = (Int32)((node.ScreenCoords[0].ScreenX - grp.propBoundaryLeft) * rezM);
                        Int32 adjustedNodeY = (Int32)((node.ScreenCoords[0].ScreenY - grp.propBoundaryBottom) * rezM);
                        Color myColor = rgbMix.GetMixedColor(MixChannel.combined, adjustedNodeX, adjustedNodeY);

                        // Color Me In
                        SavePropNodeMix(node, propList[idx], myColor, intensitiesForTick, ref channelIdx);
                     }
                  }

                  break;
               case PropGroupArrangement.none:
               default:
                  break;
            }
         }
      }

      /// <summary>
      /// Reads the cached byte. A tick past the cache or without an event gives 0 with hasEffect
      /// false. The cache is filled only by CalculateIntensityValues.
      /// </summary>
      public void GetIntensityValue(Int32 channelIdx, Int32 tick, out byte intensity, out Boolean hasEffect)
      {
         hasEffect = (tick < m_IntensityData.Count && m_IntensityData[tick] != null);
         intensity = hasEffect ? m_IntensityData[tick][channelIdx] : (byte)0;
      }

      /// <summary>
      /// Records the channel count and adds one null slot per sequence tick, so the cache matches
      /// the counts that NeedsRecalc checks.
      /// </summary>
      public void ClearIntensityData()
      {
         m_IntensityChannelCount = PropOrGroup.TotalChannels();
         m_IntensityData.Clear();
         for (Int32 i = 0; i < Sequence.TotalTicks; ++i)
         {
            m_IntensityData.Add(null);
         }
      }

      /// <summary>
      /// Replays the whole sequence through Reset(0) and DoTick and allocates a byte array only for
      /// ticks with an active event. If cancellation stops the loop early, the later ticks stay
      /// null and NeedsRecalc stays true.
      /// </summary>
      public override void CalculateIntensityValues()
      {
         // lock the sequence prop, to prevent multithreaded conflict with undo/redo and user actions
         lock (SeqProp)
         {
            ClearIntensityData();

            // reset to the first tick
            Reset(0);
            // don't bother doing any effects past the end of the sequence, there are none anyway
            Int32 endTick = Math.Min(Sequence.TotalTicks, m_IntensityData.Count);
            Int32 tick = 0;
            while (!SeqProp.Sequence.CancellationToken.IsCancellationRequested && tick < endTick)
            {
               // run the effect for the current tick, then collect the intensity
               Boolean hasEffect = DoTick(tick);
               if (hasEffect)
               {
                  // A fresh zeroed array for each tick, so any channel that is not written reads
                  // as 0.
                  Byte[] pixelValues = new Byte[m_IntensityChannelCount];
                  m_IntensityData[tick] = pixelValues;
                  SaveTickToIntensityData(pixelValues);
               }
               tick += 1;
            }
            m_RecalcIntensity = SeqProp.Sequence.CancellationToken.IsCancellationRequested;
            m_LastCalcTime = DateTime.UtcNow;
         }
      }

      public override void Dispose()
      {
         m_IntensityData.Clear();
         m_IntensityData = null;
         SeqProp = null;
         eventList.Clear();
         rgbMix.Dispose();
      }

   }
}
