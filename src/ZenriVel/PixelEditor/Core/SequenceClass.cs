/*
 * Ties a sequence object to a companion XML editor file and keeps the editor-side prop list in
 * step with a preview. The constructor only sets file names. Load or Create must run before
 * anything that touches the sequence object. Assigning Preview, whether from Create, SetPreview or
 * the PreviewClass element read by ReadPEFile, rebuilds SeqPropList through UpdatePropLists.
 * Timing-mark edits go through the inherited undo stack, and each replayed operation pushes its
 * own inverse. SavePEFile rotates the old XML into a .bak file, writes the new one, and saves the
 * sequence only when UnsavedSEChanges is set. WriteIntensityFile writes a binary table of per-tick
 * channel intensities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;
using System.IO;
using System.ComponentModel;
using System.Text;

using ZenriVel.DotNetShared;
using ZenriVel.PixelEditor.Effects;

namespace ZenriVel.PixelEditor.Core
{
   /// <summary>
   /// Holds one open sequence: the sequence object, its editor props, playback settings and two
   /// dirty flags. Undo and redo entries are pushed onto the inherited UndoRedoManager. Any change
   /// to either stack marks the sequence unsaved.
   /// </summary>
   public class SequenceClass : UndoRedoManager, IDisposable
   {
      /// <summary>
      /// One entry per preview prop or group whose sequence method is PixelEditor or Traditional,
      /// plus one entry per sequence metachannel. Rebuilt by UpdatePropLists; as a BindingList it
      /// raises ListChanged on every add, remove and clear.
      /// </summary>
      public readonly BindingList<SequencePropBase> SeqPropList = new BindingList<SequencePropBase>();
      /// <summary>
      /// Null until Create or Load assigns it, so the members that forward to it throw before then.
      /// </summary>
      protected SESequenceClass LORSeq;

      public const string PEFileExt = ".lpe";
      public const string PEFileVer = "1";
      public const string PEEffectType = "pixelEffect";

      private string m_MusicFilename;
      /// <summary>
      /// Capped at 1.0 both by the setter and when read from the editor file; no lower bound is
      /// applied here.
      /// </summary>
      private float m_PlaybackBrightness = 1.0f;
      /// <summary>
      /// -1 means no height has been chosen yet (see WaveformHeightUnassigned); it is saved and
      /// restored as-is.
      /// </summary>
      private int m_WaveformHeight = -1;
      /// <summary>
      /// Set when the sequence file itself has changed; SavePEFile calls LORSeq.Save only while
      /// this is true and then clears it.
      /// </summary>
      private bool m_UnsavedSEChanges;
      private bool m_TimingMarksLocked = true;
      private bool m_DragEventsWithTimings = true;

      /// <summary>
      /// One source per instance. A CancellationTokenSource cannot be reset, so after
      /// CancelCalculations every token handed out stays cancelled for the life of this object.
      /// </summary>
      readonly CancellationTokenSource tokenSource = new CancellationTokenSource();

      public SequenceClass(string LORSeqFilename)
      {
         // Only records file names; IsLoaded stays false until Load or Create succeeds.
         SetFilename(LORSeqFilename);
         IsLoaded = false;
      }

      private void SetFilename(string LORSeqFilename)
      {
         LORFilename = LORSeqFilename;
         // The editor file sits beside the sequence with its extension swapped, e.g. "show.lms"
         // gives "show.lpe". An empty or null name leaves it null.
         PEXmlFilename = string.IsNullOrEmpty(LORSeqFilename) ? null : Path.ChangeExtension(LORFilename, PEFileExt);
      }

      // filenames

      public bool IsLoaded { get; private set; }
      public string LORFilename { get; private set; }
      public string ShortFilename
      {
         get
         {
            return (LORFilename != null) ? Path.GetFileName(LORFilename) : string.Empty;
         }
      }
      public string PEXmlFilename { get; private set; }
      /// <summary>
      /// Appends "bin" with no dot, so "show.lpe" becomes "show.lpebin".
      /// </summary>
      internal string PEBinaryFilename { get { return PEXmlFilename + "bin"; } }
      /// <summary>
      /// Built from the full sequence name plus a suffix, e.g. "show.lms" gives "show.lms.pe.lid".
      /// </summary>
      public string BlobFilename
      {
         get
         {
            // do NOT pass this .lid file explicitely to LOR to view :)
            return LORFilename + ".pe.lid";
         }
      }
      /// <summary>
      /// The previous editor file is kept here by SavePEFile, e.g. "show.lpe.bak".
      /// </summary>
      public string PEBackupFilename { get { return PEXmlFilename + ".bak"; } }

      //--------------------------------------------------------------------------
      // getters/setters
      //  
      public string MusicFilename { get { return m_MusicFilename; } }
      /// <summary>
      /// True only when the sequence names a music file and the path resolved during Load exists on
      /// disk.
      /// </summary>
      public bool HasMusicFile { get { return LORSeq.HasMusicFile && File.Exists(m_MusicFilename); } }

      public int TrackCount { get { return LORSeq.TrackCount; } }
      public int TimingGridCount { get { return LORSeq.TimingGridCount; } }

      public float PlaybackBrightness
      {
         get
         {
            return m_PlaybackBrightness;
         }
         set
         {
            // The comparison uses the raw value before clamping, so e.g. 1.5 is stored as 1.0.
            if(m_PlaybackBrightness != value)
            {
               m_PlaybackBrightness = Math.Min(1.0f, value);
               UnsavedChanges = true;
            }
         }
      }
      public int WaveformHeight
      {
         get
         {
            return m_WaveformHeight;
         }
         set
         {
            // Moving from unassigned (-1) to a first height does not mark the sequence unsaved;
            // later changes do.
            if(m_WaveformHeight != value)
            {               
               if(m_WaveformHeight >= 0)
               {
                  UnsavedChanges = true;
               }
               m_WaveformHeight = value;
            }

         }
      }
      /// <summary>
      /// Treats any negative height, not just -1, as unassigned.
      /// </summary>
      public bool WaveformHeightUnassigned { get { return m_WaveformHeight < 0; } }

      public BelmeVan.ITimingGrid TimingGrid(int idx)
      {
         return LORSeq.GetTimingGrid(idx);
      }

      public bool TimingMarksLocked
      {
         get
         {
            return m_TimingMarksLocked;
         }
         set
         {
            if(m_TimingMarksLocked != value)
            {
               m_TimingMarksLocked = value;
               UnsavedChanges = true;
            }
         }
      }

      public bool DragEventsWithTimings
      {
         get
         {
            return m_DragEventsWithTimings;
         }
         set
         {
            if(m_DragEventsWithTimings != value)
            {
               m_DragEventsWithTimings = value;
               UnsavedChanges = true;
            }
         }
      }

      /// <summary>
      /// Setting true also raises UnsavedChanges; setting false leaves UnsavedChanges alone, so
      /// SavePEFile clears both separately.
      /// </summary>
      public bool UnsavedSEChanges
      {
         get
         {
            return m_UnsavedSEChanges;
         }
         set
         {
            if(m_UnsavedSEChanges != value)
            {
               m_UnsavedSEChanges = value;
               if(m_UnsavedSEChanges)
               {
                  UnsavedChanges = true;
               }
            }
         }
      }

      public static int MaxIntensity { get { return 100; } }

      private PreviewClass m_preview;
      /// <summary>
      /// Setting a preview rebuilds SeqPropList from scratch (newPreview true) and prepares the
      /// preview's vbo. Setting null only detaches the handler, which Dispose relies on.
      /// </summary>
      public PreviewClass Preview
      {
         get
         {
            return m_preview;
         }
         private set
         {
            if(m_preview != null)
            {
               // Detach from the outgoing preview first so its later prop changes no longer
               // rebuild this sequence's list.
               m_preview.PropsChanged -= PreviewPropsChanged;
            }
            m_preview = value;
            // The rebuild reads the sequence's metachannels, so it is skipped while LORSeq is
            // null; Create and Load therefore build LORSeq before assigning Preview.
            if(m_preview != null && LORSeq != null)
            {
               // update the prop lists
               UpdatePropLists(true);
               // also init the shared VBO
               m_preview.vbo.CreateBuffers();
               m_preview.vbo.TransparencyEnabled = true;
            }
            if(m_preview != null)
            {
               // Subscribed after the initial rebuild, so only later prop edits in the preview
               // call PreviewPropsChanged.
               m_preview.PropsChanged += PreviewPropsChanged;
            }
         }
      }

      public void CancelCalculations()
      {
         // Cancels the single shared source; there is no way to restart calculations on this
         // instance afterwards.
         tokenSource.Cancel();
      }

      public CancellationToken CancellationToken
      {
         get
         {
            return tokenSource.Token;
         }
      }

      private IntensityDataStateEnum m_IntensityDataState;

      /// <summary>
      /// IntensityDataStateChanged fires only on an actual change of value.
      /// </summary>
      public IntensityDataStateEnum IntensityDataState
      {
         get
         {
            return m_IntensityDataState;
         }
         set
         {
            if(m_IntensityDataState != value)
            {
               m_IntensityDataState = value;
               OnIntensityDataStateChanged(EventArgs.Empty);
            }
         }
      }

      public event EventHandler IntensityDataStateChanged;
      protected virtual void OnIntensityDataStateChanged(EventArgs e)
      {
         // Copying the delegate to a local before the null check avoids a null call if the last
         // handler is removed in between.
         EventHandler handler = IntensityDataStateChanged;
         if(handler != null)
         {
            handler(this, e);
         }
      }

      /// <summary>
      /// An in-place prop change does an incremental rebuild: entries stay bound to their existing
      /// prop objects rather than being matched by name.
      /// </summary>
      private void PreviewPropsChanged(object sender, EventArgs e)
      {
         UpdatePropLists(false);
         UnsavedChanges = true;
      }

      public bool HasPreview { get
      {
         return Preview != null;
      } }

      public string PreviewName { get
      {
         return HasPreview ? Preview.Name : null;
      } }

      public string PreviewId { get
      {
         return HasPreview ? Preview.id : null;
      } }

      public PropViewCollection PropViews { get
      {
         return HasPreview ? Preview.propViews : null;
      } }

      /// <summary>
      /// Set together with TotalTicks by SetTotalCentiseconds.
      /// </summary>
      public int TotalCentiseconds { get; private set; }
      public int TotalTicks { get; private set; }

      public int TimingCount(int timelineIdx)
      {
         // The grid indexer is read at the sequence length, and the result is treated everywhere
         // else as the number of marks. StartCentisecond maps any index at or beyond it to the
         // sequence end.
         return LORSeq.GetTimingGrid(timelineIdx)[TotalCentiseconds];
      }

      public void FindTimingIndex(int timelineIdx, int csec, out int index, out bool onMark)
      {
         // At or past the end the index is the mark count and onMark is forced true. Otherwise
         // onMark is true only when the found mark starts exactly at csec. Example: 5 marks,
         // length 3000: csec 3000 gives index 5, onMark true.
         index = csec >= TotalCentiseconds ? TimingCount(timelineIdx) : FindTimingIndex(timelineIdx, csec);
         onMark = (csec >= TotalCentiseconds) ? true : (StartCentisecond(timelineIdx, index) == csec);
      }

      public int FindTimingIndex(int timelineIdx, int csec)
      {
         return LORSeq.GetTimingGrid(timelineIdx).FindTimingIndex(csec, TotalCentiseconds);
      }

      public int SnapCentisecond(int timelineIdx, int csec)
      {
         // Picks the nearest mark rather than the one containing csec, then returns that mark's
         // start, so e.g. marks at 100 and 200 snap 160 to 200.
         int index = LORSeq.GetTimingGrid(timelineIdx).FindClosestTimingIndex(csec, TotalCentiseconds);
         return StartCentisecond(timelineIdx, index);
      }

      public int StartCentisecond(int timelineIdx, int idx)
      {
         // Index equal to or past the mark count yields TotalCentiseconds, so "one past the last
         // mark" means the end of the sequence.
         return (idx < TimingCount(timelineIdx)) ? LORSeq.GetTimingGrid(timelineIdx).startCentisecond(idx, TotalCentiseconds) : TotalCentiseconds;
      }

      public int EndCentisecond(int timelineIdx, int idx)
      {
         // Unlike StartCentisecond this has no bounds check and defers entirely to the grid.
         return LORSeq.GetTimingGrid(timelineIdx).endCentisecond(idx, TotalCentiseconds);
      }

      //--------------------------------------------------------------------------
      // filenames 
      //
      public bool LORFileExists()
      {
         return File.Exists(LORFilename);
      }

      public bool PEFileExists()
      {
         return File.Exists(PEXmlFilename);
      }

      public bool PEBackupExists()
      {
         return File.Exists(PEBackupFilename);
      }

      public bool BlobExists()
      {
         return File.Exists(BlobFilename);
      }

      public SequencePropBase FindSeqpropByPropId(string propId)
      {
         // Linear scan; returns the first entry with that id, or null when none matches.
         return SeqPropList.Where(seqprop => seqprop.PropId == propId).FirstOrDefault();
      }

      /// <summary>
      /// Arguments captured by timing-mark undo operations. Add and delete entries store 0 as
      /// markIdx and use only the timeline and centisecond.
      /// </summary>
      private struct TimingGridStruct
      {
         public readonly int timelineIdx;
         public readonly int markIdx;
         public readonly int markCSec;
         public TimingGridStruct(int timelineIdx, int markIdx, int markCSec)
         {
            this.timelineIdx = timelineIdx;
            this.markIdx = markIdx;
            this.markCSec = markCSec;
         }
      }

      /// <summary>
      /// Replay action for undo and redo. It first records where the mark is now, then moves it, so
      /// each replay pushes the move that reverses it. It skips every check in MoveTimingMark and
      /// does not move events.
      /// </summary>
      private void MoveTimingMarkWithUndo(int timelineIdx, int markIdx, int markNewCSec)
      {
         int oldCSec = StartCentisecond(timelineIdx, markIdx);
         Push(new UndoRedoOperation<TimingGridStruct>(evt => MoveTimingMarkWithUndo(evt.timelineIdx, evt.markIdx, evt.markCSec)), new TimingGridStruct(timelineIdx, markIdx, oldCSec), "TimingMarkMove");
         TimingGrid(timelineIdx).DragTiming(markIdx, markNewCSec, TotalCentiseconds);
         UnsavedSEChanges = true;
      }

      public bool MoveTimingMark(int timelineIdx, int markIdx, int markNewCSec)
      {
         // The first mark (index 0) never moves, and a new position of 0 or at or past the end is
         // refused. Locked timings refuse everything.
         if(TimingMarksLocked || (markIdx <= 0) || (markNewCSec <= 0) || (markNewCSec >= TotalCentiseconds))
         {
            return false;
         }
         BelmeVan.ITimingGrid timingGrid = LORSeq.GetTimingGrid(timelineIdx);
         if(timingGrid.IsFixed || !timingGrid.CanDragTiming)
         {
            return false;
         }

         // The new position must lie strictly between the previous mark's start and this mark's
         // end. Example: previous mark at 100 and this mark ending at 300: 150 is accepted, 100 or
         // 300 is refused.
         int csecEnd = EndCentisecond(timelineIdx, markIdx);
         int csecStart = markIdx > 0 ? this.StartCentisecond(timelineIdx, markIdx - 1) : 1;
         if(csecStart >= markNewCSec || markNewCSec >= csecEnd)
         {
            return false;
         }
         // Captured before the drag so the undo entry and the event move both know where the mark
         // was.
         int oldCSec = this.StartCentisecond(timelineIdx, markIdx);
         TimingGrid(timelineIdx).DragTiming(markIdx, markNewCSec, TotalCentiseconds);
         UnsavedSEChanges = true;
         // The transaction groups the mark's undo entry with any entries pushed by the event
         // moves, so one undo reverses the whole drag.
         using(StartTransaction())
         {
            Push(new UndoRedoOperation<TimingGridStruct>(evt => MoveTimingMarkWithUndo(evt.timelineIdx, evt.markIdx, evt.markCSec)), new TimingGridStruct(timelineIdx, markIdx, oldCSec), "TimingMarkMove");
            // Only PixelEditor props have their event tracks shifted. Each track is given the old
            // and new mark positions.
            if(DragEventsWithTimings)
            {
               foreach(var seqprop in SeqPropList)
               {
                  var seqpropPE = seqprop as SequencePropPE;
                  if(seqpropPE != null)
                  {
                     for(int trackidx = 0; trackidx < seqpropPE.EventTrackCount; ++trackidx)
                     {
                        var eventCollection = seqpropPE.GetEventTrackPE(trackidx);
                        eventCollection.MoveEventsWithTimingMark(oldCSec, markNewCSec);
                     }
                  }
               }
            }
         }
         return true;
      }

      public bool CanInsertTiming(int timelineIdx)
      {
         return TimingGrid(timelineIdx).CanInsertTiming;
      }

      public bool AddTimingMark(int timelineIdx, int markNewCSec)
      {
         // reject any new mark that is within 10 cs of an existing one
         int index = TimingGrid(timelineIdx).FindClosestTimingIndex(markNewCSec, TotalCentiseconds);
         int otherCSec = StartCentisecond(timelineIdx, index);
         // Example: with the closest mark at 500, adding at 505 is refused (distance 5) while 510
         // is accepted (distance 10).
         if(Math.Abs(markNewCSec - otherCSec) < 10)
         {
            return false;
         }

         // The undo entry deletes the mark nearest the added position. Replaying that delete
         // pushes an add in turn, which provides redo.
         Push(new UndoRedoOperation<TimingGridStruct>(evt => DeleteTimingMark(evt.timelineIdx, evt.markCSec)), new TimingGridStruct(timelineIdx, 0, markNewCSec), "AddTimingMark");
         TimingGrid(timelineIdx).AddTiming(markNewCSec, 0, TotalCentiseconds);
         UnsavedSEChanges = true;
         return true;
      }

      public bool CanDeleteTiming(int timelineIdx)
      {
         return TimingGrid(timelineIdx).CanDeleteTiming;
      }

      public bool DeleteTimingMark(int timelineIdx, int csec)
      {
         // Deletes the mark closest to csec, not necessarily one that starts exactly there; a
         // negative index from the grid means nothing is deleted.
         int index = TimingGrid(timelineIdx).FindClosestTimingIndex(csec, TotalCentiseconds);
         if(index >= 0)
         {
            // The inverse re-adds the mark where it stood. It goes through AddTimingMark, so the
            // 10 cs spacing rule applies on undo too.
            Push(new UndoRedoOperation<TimingGridStruct>(evt => AddTimingMark(evt.timelineIdx, evt.markCSec)), new TimingGridStruct(timelineIdx, 0, StartCentisecond(timelineIdx, index)), "DeleteTimingMark");
            TimingGrid(timelineIdx).DeleteTimingAtIndex(index, TotalCentiseconds);
            UnsavedSEChanges = true;
            return true;
         }
         return false;
      }

      /// <summary>
      /// Reconciles SeqPropList with the current preview in four passes under lock(this): rebind,
      /// remove stale entries, add new ones, rebuild parent-group links. PropListUpdated is raised
      /// after the lock is released.
      /// </summary>
      private void UpdatePropLists(bool newPreview)
      {
         lock(this)
         {
            // find all the props and prop groups in the current preview
            var PropOrGroups = new List<IPropOrGroup>();
            // Props and groups are gathered into one list; later passes compare entries to it by
            // reference.
            PropOrGroups.AddRange(Preview.props.ObjecList());
            PropOrGroups.AddRange(Preview.propGroups.ObjecList());


            // we need to update the PE props, no matter what
            if(newPreview)
            {
               // On a new preview, PixelEditor entries are moved to the prop or group with the
               // same name. Entries with no name match keep their old object, fail the reference
               // check below, and are removed.
               foreach(SequencePropPE sp in SeqPropList.Where(p => p is SequencePropPE).Select(p => (SequencePropPE)p).ToList())
               {
                  if(sp.PropOrGroup is PropClass)
                  {
                     var pcoldprop = (PropClass)sp.PropOrGroup;
                     var pcnewprop = Preview.props.FindByName(pcoldprop.Name);
                     if(pcnewprop != null)
                     {
                        sp.UpdatePropOrGroup(pcnewprop);
                     }
                  }
                  else if(sp.PropOrGroup is PropGroup)
                  {
                     var pgoldprop = (PropGroup)sp.PropOrGroup;
                     var pgnewprop = Preview.propGroups.FindByName(pgoldprop.Name);
                     if(pgnewprop != null)
                     {
                        sp.UpdatePropOrGroup(pgnewprop);
                     }
                  }
               }
            }

            // find all the to-be-removed props (they don't show up in the property list)
            var props2remove = new List<SequencePropBase>();
            foreach(var seqProp in SeqPropList)
            {
               // Entries with a null PropOrGroup (metachannel entries) are kept during an
               // incremental update. On a new preview they fail the lookup, are removed, and are
               // re-added from the sequence below.
               if(newPreview || (seqProp.PropOrGroup != null))
               {
                  var getProp = PropOrGroups.Find(p => p == seqProp.PropOrGroup);
                  // An entry is also dropped when its prop's sequence method changed, so the add
                  // pass below recreates it as the other kind of entry.
                  if((getProp == null) || (getProp.SequenceMethod != seqProp.SequenceMethod))
                  {
                     props2remove.Add(seqProp);
                  }
               }
            }
            // Removal happens after the scan because changing the list while enumerating it would
            // throw.
            foreach(var seqProp in props2remove)
            {
               SeqPropList.Remove(seqProp);
            }

            // find all the to-be-added props (they're in the preview list but not in our seqprop list)
            var currSeqProps = new List<IPropOrGroup>();
            foreach(var seqProp in SeqPropList)
            {
               currSeqProps.Add(seqProp.PropOrGroup);
            }
            foreach(var prop in PropOrGroups)
            {
               if(!currSeqProps.Contains(prop))
               {
                  // Props whose method is neither PixelEditor nor Traditional get no entry.
                  switch(prop.SequenceMethod)
                  {
                     case PropSequenceMethod.PixelEditor:
                        SeqPropList.Add(new SequencePropPE(prop, this));
                        break;
                     case PropSequenceMethod.Traditional:
                        SeqPropList.Add(new SequencePropSE(prop, this));
                        break;
                     default:
                        break;
                  }

               }
            }

            // Metachannel entries are added only on a new preview, which is why the incremental
            // path keeps the existing ones.
            if(newPreview)
            {
               // add any non-empty traditional metachannels
               for(int i = 0; (i < LORSeq.MetaChannelCount); ++i)
               {
                  SeqPropList.Add(new SequencePropSE(this, LORSeq.GetMetaChannel(i)));
               }
            }

            foreach(var seqProp in SeqPropList)
            {
               lock(seqProp)
               {
                  // build the group parent list
                  seqProp.ParentGroups.Clear();
                  var seqPropAsProp = seqProp.PropOrGroup as PropClass;
                  if(seqPropAsProp != null)
                  {
                     foreach(var pg in Preview.GetParentGroups(seqPropAsProp))
                     {
                        // A parent group is linked only if it has its own entry, found by group
                        // id. The stored offset is where this prop's channels start inside that
                        // group.
                        var sp = FindSeqpropByPropId(pg.id);
                        if(sp != null)
                        {
                           int offset = pg.ChannelOffset(seqPropAsProp);
                           seqProp.ParentGroups.Add(new SequencePropOffset(sp, offset));
                        }
                     }
                  }
               }
            }
         }
         // Raised outside the lock so handlers that read SeqPropList cannot block on it.
         OnPropListUpdated(EventArgs.Empty);
      }

      public event EventHandler PropListUpdated;
      protected virtual void OnPropListUpdated(EventArgs e)
      {
         EventHandler handler = PropListUpdated;
         if(handler != null)
         {
            handler(this, e);
         }
      }

      // flag changes to the sequence
      public event EventHandler UnsavedStatusChanged;
      protected virtual void OnUnsavedStatusChanged(EventArgs e)
      {
         EventHandler handler = UnsavedStatusChanged;
         if(handler != null)
         {
            handler(this, e);
         }
      }

      protected bool m_UnsavedChanges;
      public bool UnsavedChanges
      {
         get
         {
            return m_UnsavedChanges;
         }
         set
         {
            // UnsavedStatusChanged fires only when the flag actually flips.
            if(m_UnsavedChanges != value)
            {
               m_UnsavedChanges = value;
               OnUnsavedStatusChanged(EventArgs.Empty);
            }
         }
      }

      protected override void FireUndoStackStatusChanged()
      {
         // Every change to the undo or redo stack counts as an unsaved edit, including an undo
         // that returns to the saved state.
         UnsavedChanges = true;
         base.FireUndoStackStatusChanged();
      }

      protected override void FireRedoStackStatusChanged()
      {
         UnsavedChanges = true;
         base.FireRedoStackStatusChanged();
      }

      //--------------------------------------------------------------------------
      // setters 
      //  
      public void SetPreview(string newPreviewName)
      {
         // Looks the preview up by name in the shared preview list and throws when none matches.
         // Assigning even the same preview again runs a full rebuild.
         PreviewClass newPreview = SharedObjects.previews.FindByName(newPreviewName);
         if(newPreview == null)
         {
            throw new Exception("ChangePreview: no ID for preview '" + newPreviewName + "'");
         }

         Preview = newPreview;
         UnsavedChanges = true;
      }

      //--------------------------------------------------------------------------
      // Find methods
      //  
      
      public BelmeVan.IChannel FindSEChannel(string channelString)
      {
         // Lookup is by the channel string format built by Channel2String.
         return LORSeq.FindPhysicalChannel(channelString);
      }

      public BelmeVan.IChannel FindSEChannel(ChannelStruct ch)
      {
         return LORSeq.FindPhysicalChannel(Channel2String(ch));
      }

      //--------------------------------------------------------------------------
      // SE Channel Methods
      //

      public int ClearMigratedChannel(ChannelStruct channel)
      {
         // Returns the number of channels cleared (1 or 0) and marks the sequence file dirty only
         // when one was found.
         var seChannel = FindSEChannel(channel);
         if(seChannel != null)
         {
            LORSeq.ClearMigratedChannel(seChannel);
            UnsavedSEChanges = true;
            return 1;
         }
         return 0;
      }

      //--------------------------------------------------------------------------
      // Possible static methods to be in another class
      //

      public static string Channel2String(int devtype, int netnum, int unitnum, int circuit)
      {
         // Old-style devices carry no unit number, so it is forced to 0 in the key.
         if(devtype == (int)LORDeviceType.OLD_LOR)
         {
            unitnum = 0;
         }
         // Device type as plain decimal followed by net, unit and circuit each padded to three
         // digits. Example: type 1, net 2, unit 5, circuit 7 gives "1002005007".
         return devtype.ToString() + netnum.ToString("000") + unitnum.ToString("000") + circuit.ToString("000");
      }

      public static string Channel2String(ChannelStruct ch)
      {
         return Channel2String((int)ch.devtype, ch.netnum, ch.unitnum, ch.circuit);
      }

      public static string ChannelString2UserString(string channelString)
      {
         // user: LOR Net# 1 Unit# 05 Circuit# 07
         // channelString: 11010500007

         LORDeviceType devtype = (LORDeviceType)Convert.ToInt32(channelString.Substring(0, 1));
         int netnum = Convert.ToInt32(channelString.Substring(1, 3));
         int unitnum = Convert.ToInt32(channelString.Substring(4, 3));
         int circuitnum = Convert.ToInt32(channelString.Substring(7, 3));

         string temp = devtype.ToString();
         switch(devtype)
         {
            case LORDeviceType.LOR:
               temp = temp + " ";
               // LOR networks are shown by name from LorNetNames; netnum must be a valid index
               // into it.
               temp = temp + SESequenceClass.LorNetNames[netnum];
               // The unit is shown as two hex digits, e.g. unit 10 appears as "0A".
               temp += (" Unit#" + unitnum.ToString("X2"));
               temp += " Circuit#" + circuitnum;
               break;
            case LORDeviceType.DMX:
               temp = temp + " Univ#" + netnum;
               temp += " Ch#" + circuitnum;
               break;
            default:
               // Unknown device types fall back to the raw digits after the type.
               temp = temp + " " + channelString.Substring(1);
               break;
         }

         return temp;

      }

      //--------------------------------------------------------------------------
      // match Prop channel with sequence channels
      //

      public void GetSEMatchingCount(PropClass prop, out int matchCount, out int eventCount)
      {
         // Counts each prop channel that has a sequence channel and sums those channels' effect
         // event counts. Example: 3 of 4 channels found with 2, 0 and 5 events gives matchCount 3
         // and eventCount 7.
         matchCount = 0;
         eventCount = 0;
         foreach(var node in prop.NodeList)
         {
            for(int i = 0; (i < node.ChannelCount); ++i)
            {
               var seChannel = FindSEChannel(node.Channels[i]);
               if(seChannel != null)
               {
                  matchCount++;
                  eventCount += seChannel.EffectEventCount;
               }
            }
         }
      }

      public List<string> GetSEMismatches(PropClass prop)
      {
         var output = new List<string>();

         foreach(var node in prop.NodeList)
         {
            for(int i = 0; (i < node.ChannelCount); ++i)
            {
               if(FindSEChannel(node.Channels[i]) == null)
               {
                  // One text entry per unmatched channel, in node order; the same channel
                  // appearing twice is listed twice.
                  output.Add(node.Channels[i].ToString());
               }
            }
         }
         return output;
      }
      //--------------------------------------------------------------------------
      // Start a new sequence
      //  
      private void SetTotalCentiseconds(int lengthCSec)
      {
         TotalCentiseconds = lengthCSec;
         // Rounds up so a partial tick still gets a slot. Example: with a 5 cs tick, 1001 cs gives
         // 201 ticks.
         TotalTicks = (lengthCSec + EffectBaseClass.TimerCSec - 1) / EffectBaseClass.TimerCSec;
      }

      public void Create(PreviewClass preview, int lengthCSec, string author, int fixedTimingCSec, bool freeformTiming, string mediaFile)
      {
         // The field is set directly, so the UnsavedSEChanges assignment below finds
         // UnsavedChanges already true and raises no status event.
         m_UnsavedChanges = true;
         UnsavedSEChanges = true;

         SetTotalCentiseconds(lengthCSec);
         m_MusicFilename = mediaFile;

         // The sequence object must exist before Preview is assigned so the setter can build the
         // prop list, including metachannels.
         LORSeq = new SESequenceClass();
         LORSeq.Create(preview, lengthCSec, author, fixedTimingCSec, freeformTiming, mediaFile);

         Preview = preview;
         IsLoaded = true;
      }

      //--------------------------------------------------------------------------
      // Load a sequence 
      //  
      public string Load()
      {
         // Both files must exist; a missing one returns a message before any state is touched.
         if(!LORFileExists())
         {
            return "Cannot find LOR file: " + LORFilename;
         }

         if(!PEFileExists())
         {
            return "Cannot find Pixel Editor file: " + PEXmlFilename;
         }
         string outputString = string.Empty;
         LORSeq = new SESequenceClass();
         try
         {
            outputString += LORSeq.Load(LORFilename);
            // The sequence length is taken from the first track.
            SetTotalCentiseconds(LORSeq.GetTrack(0).TotalCentiseconds);

            // get the audio file
            if(LORSeq.HasMusicFile)
            {
               // If the resolved music path is missing, a file of the same name beside the
               // sequence is tried before reporting it.
               m_MusicFilename = LORPath.ResolveFilePath(LORSeq.MusicFilename, LORPath.enumLORPathID.MusicPath);
               if(!File.Exists(m_MusicFilename))
               {
                  string backupName2 = Path.Combine(Path.GetDirectoryName(LORFilename), Path.GetFileName(m_MusicFilename));
                  if(File.Exists(backupName2))
                  {
                     m_MusicFilename = backupName2;
                  }
                  else
                  {
                     outputString += System.Environment.NewLine + "Unable to locate media file: " + LORSeq.MusicFilename;
                  }
               }
            }

            // Read after the sequence is loaded so the preview it assigns can rebuild props
            // against real metachannels. Its warnings are appended after a blank line.
            string peOutputString = ReadPEFile();
            if(!string.IsNullOrEmpty(peOutputString))
            {
               outputString += System.Environment.NewLine + System.Environment.NewLine + peOutputString;
            }
            // Set only when every step above succeeded. An exception is appended to the returned
            // text instead of propagating, leaving IsLoaded false.
            IsLoaded = true;

         }
         catch(Exception e)
         {
            outputString += System.Environment.NewLine + "Unable to load file: " + LORFilename + System.Environment.NewLine + e.ToString();
         }
         return outputString;
      }

      //--------------------------------------------------------------------------
      // Save the .lpe file
      //
            
      public void SavePEFile(string newFilename = "")
      {
         // A new name replaces both the sequence and editor file names, so the sequence is saved
         // under the new name as well.
         if(!string.IsNullOrEmpty(newFilename))
         {
            SetFilename(newFilename);
         }

         if(string.IsNullOrEmpty(LORFilename))
         {
            return;
         }

         // Keeps exactly one backup: the old .bak is deleted and the current editor file becomes
         // the new .bak before the fresh file is written.
         if(File.Exists(PEBackupFilename))
         {
            File.Delete(PEBackupFilename);
         }

         if(PEFileExists())
         {
            File.Move(PEXmlFilename, PEBackupFilename);
         }

         var settings = new XmlWriterSettings();
         settings.Indent = true;

         using(XmlWriter writer = XmlWriter.Create(PEXmlFilename, settings))
         {
            writer.WriteStartDocument();

            writer.WriteStartElement("PixelEditorSequence");
            writer.WriteAttributeString("version", PEFileVer);

            // <PreviewClass id="314223271" Name="zowie test" Description="" wi="56" ht="16">

            writer.WriteAttributeString("Brightness", m_PlaybackBrightness.ToString());
            writer.WriteAttributeString("WaveHeight", m_WaveformHeight.ToString());
            writer.WriteAttributeString("LockTimings", m_TimingMarksLocked.ToString());
            writer.WriteAttributeString("DragEventsWithTimings", m_DragEventsWithTimings.ToString());
            if(HasPreview)
            {
               Preview.WriteXml(writer, SharedObjects.previews.XmlTag);
            }

            // <SeqProp>
            writer.WriteStartElement("SequenceProps");
            foreach(var seqProp in SeqPropList)
            {
               // "plain" Sequence props don't need to be saved
               if((seqProp is SequencePropPE) || (seqProp.Rank > 0))
               {
                  seqProp.WriteXml(writer);
               }
            }
            writer.WriteEndElement();

            // </PixelEditorSequence>
            writer.WriteEndElement();

            writer.WriteEndDocument();
            writer.Close();
         }

         // The sequence file is rewritten when it has its own changes or gets a new name. Otherwise
         // only the editor file is written.
         if(UnsavedSEChanges || !string.IsNullOrEmpty(newFilename))
         {
            LORSeq.Save(LORFilename);
            UnsavedSEChanges = false;
         }

         UnsavedChanges = false;
      }

      public string SaveSEBackup()
      {
         DateTime now = DateTime.Now;

         // The copy goes beside the sequence with a timestamp of the form -yyyyMMdd-HHmmss
         // inserted before the extension. The dirty flags are left untouched.
         string backupFile = Path.Combine(Path.GetDirectoryName(LORFilename), Path.GetFileNameWithoutExtension(LORFilename)) + now.ToString("-yyyyMMdd-HHmmss") + Path.GetExtension(LORFilename);
         LORSeq.Save(backupFile);
         return backupFile;
      }

      //--------------------------------------------------------------------------
      // Open a .lpe (Pixel Editor) file
      //

      private string ReadPEFile()
      {
         // first order of business: clear the list of props we need to create
         var propsMissingFromPreview = new List<string>();
         var previewWarning = new List<string>();

         // Loading starts with the sequence file clean. Preview assignment and missing-prop
         // warnings below may still set UnsavedChanges.
         UnsavedSEChanges = false;

         // When we find a prop, we look in the Preview by ID first, then by Name to get the real-world prop. (ID is new in v2076 so we allow for both.)
         string propId, propName;
         var propIdList = new Dictionary<string, SequencePropBase>();
         var propNameList = new Dictionary<string, SequencePropBase>();
         using(var reader = XmlReader.Create(PEXmlFilename))
         {
            while(reader.Read())
            {
               if(reader.IsStartElement())
               {
                  switch(reader.Name)
                  {
                     case "PixelEditorSequence":
                        // <PixelEditorSequence version="1" Brightness="1" WaveHeight="-1" LockTimings="True" DragEventsWithTimings="True">

                        m_FileVersion = reader.GetAttribute("version");

                        var lastSessionPlaybackBrightness = reader.GetAttribute("Brightness");
                        if(!string.IsNullOrEmpty(lastSessionPlaybackBrightness))
                        {
                           // Brightness is clamped the same way as the setter, and like the other
                           // attributes is applied only when present.
                           m_PlaybackBrightness = Math.Min(1.0f, Convert.ToSingle(lastSessionPlaybackBrightness));
                        }

                        var waveHeight = reader.GetAttribute("WaveHeight");
                        if(!string.IsNullOrEmpty(waveHeight))
                        {
                           m_WaveformHeight = Convert.ToInt32(waveHeight);
                        }

                        var lockTime = reader.GetAttribute("LockTimings");
                        if(!string.IsNullOrEmpty(lockTime))
                        {
                           m_TimingMarksLocked = Convert.ToBoolean(lockTime);
                        }

                        var dragEventsWithTimings = reader.GetAttribute("DragEventsWithTimings");
                        if(!string.IsNullOrEmpty(dragEventsWithTimings))
                        {
                           m_DragEventsWithTimings = Convert.ToBoolean(dragEventsWithTimings);
                        }
                        break;

                     case "PreviewClass":
                        // first, look for our preview in the file, by ID
                        var savedPreviewId = reader.GetAttribute("id");

                        // Assigning Preview here runs the full prop-list rebuild before the
                        // indexes below are built.
                        Preview = SharedObjects.previews.FindById(savedPreviewId);
                        if(Preview == null)
                        {
                           var importedPreview = "Imported from " + ShortFilename + " on " + DateTime.Now.ToShortDateString();

                           // If we didn't find it, we'll import it directly from the sequence file - using the Id so that we make a preview to go along with 
                           // this sequence with the correct id
                           using(var srPreview = reader.ReadSubtree())
                           {
                              var newPreview = SharedObjects.previews.ReturnNewXmlObject(srPreview);
                              newPreview.Init();
                              newPreview.Name = importedPreview;

                              Preview = newPreview;
                           }
                           previewWarning.Add("Warning: the preview for this sequence was not found in your list of previews, but has been added as \"" + importedPreview + "\" using data in the sequence file.");
                        }

                        // update our list of props, by id (could be none) and name (default)
                        foreach(var seqProp in SeqPropList)
                        {
                           propId = seqProp.PropId;
                           if(!string.IsNullOrEmpty(propId))
                           {
                              // Dictionary.Add throws if two entries share an id; names, by
                              // contrast, keep the first entry.
                              propIdList.Add(propId, seqProp);
                           }

                           propName = seqProp.PropName;
                           if(!string.IsNullOrEmpty(propName) && !propNameList.ContainsKey(propName))
                           {
                              propNameList.Add(propName, seqProp);
                           }
                        }

                        break;

                     case "SeqProp": // <SeqProp name="arch-1" type="0" wi="32" ht="7">
                        propId = reader.GetAttribute("id");
                        propName = reader.GetAttribute("name");

                        SequencePropBase sp;
                        // Id is tried first, and a missing or unmatched id falls back to the name.
                        if((propId != null && propIdList.TryGetValue(propId, out sp)) || (propName != null && propNameList.TryGetValue(propName, out sp)))
                        {
                           using(var srSeqProp = reader.ReadSubtree())
                           {
                              if(sp != null)
                              {
                                 // name is used in the big table
                                 sp.ReadXml(srSeqProp);
                              }
                           }
                        }
                        else
                        {
                           // if we did not find it, add it to our list of missing props
                           propsMissingFromPreview.Add(propName);
                        }
                        break;
                  }
               }
            }
         }

         // after preview processing...
         if(!HasPreview)
         {
            previewWarning.Add("Warning: no preview has been assigned to this sequence\nPlease select Sequence > Assign Preview from the menu to assign a preview.");
         }
         else
         {
            if(propsMissingFromPreview.Count > 0)
            {
               // Unmatched props have no entry in SeqPropList, so SavePEFile will not write them.
               // UnsavedChanges is raised so the user is prompted to save.
               previewWarning.Add("Warning: these props are in the sequence file but are not in the preview \"" + PreviewName + "\". The next time you save the sequence, data for these props will be removed: " + String.Join(", ", propsMissingFromPreview));
               UnsavedChanges = true;
            }
         }

         if(previewWarning.Count > 0)
         {
            return string.Join(Environment.NewLine, previewWarning);
         }

         return string.Empty;
      }

      /// <summary>
      /// A run of consecutive circuits on one device, net and unit. The count is inclusive, e.g.
      /// circuits 5 to 8 give a count of 4.
      /// </summary>
      private class rangeClass
      {
         public readonly int devtype;
         public readonly int netnum;
         public readonly byte unitnum;
         public readonly short circuitStart;
         public readonly short circuitCount;

         public rangeClass(int newDevType, int newNetNum, byte newUnitNum, short newCircuitStart, short newCircuitEnd)
         {
            this.devtype = newDevType;
            this.netnum = newNetNum;
            this.unitnum = newUnitNum;
            this.circuitStart = newCircuitStart;
            this.circuitCount = (short)(newCircuitEnd - newCircuitStart + 1);
         }
      }

      /// <summary>
      /// One physical channel of a prop node, paired with its flat position among the prop's
      /// channels, which is the index used to read composite intensities. Sorts by device type,
      /// net, unit, then circuit.
      /// </summary>
      private class SeqPropIndex : IComparable<SeqPropIndex>
      {
         private readonly SequencePropPE seqprop;
         private readonly int seqPropIdx;
         private readonly PropNodeClass propNode;
         private readonly int propNodeIdx;


         public SeqPropIndex(SequencePropPE seqprop, int seqPropIdx, PropNodeClass propNode, int propNodeIdx)
         {
            this.seqprop = seqprop;
            this.seqPropIdx = seqPropIdx;
            this.propNode = propNode;
            this.propNodeIdx = propNodeIdx;
         }

         /// <summary>
         /// Reads the composite intensity at the channel's flat index and tick, then applies the
         /// prop's dimming curve when the entry is bound to a single prop.
         /// </summary>
         public byte GetCorrectedIntensity(int tick)
         {
            byte intensity = this.seqprop.GetCompositeIntensity(this.seqPropIdx, tick);
            var propAsProp = seqprop.PropOrGroup as PropClass;
            if(propAsProp != null)
            {
               return propAsProp.ApplyDimmingCurve(intensity);
            }
            return intensity;
         }
         public LORDeviceType devtype { get { return this.propNode.Channels[propNodeIdx].devtype; } }
         public int netnum { get { return this.propNode.Channels[propNodeIdx].netnum; } }
         public byte unitnum { get { return this.propNode.Channels[propNodeIdx].unitnum; } }
         public short circuit { get { return this.propNode.Channels[propNodeIdx].circuit; } }

         public int CompareTo(SeqPropIndex compare)
         {
            if(this.devtype == compare.devtype)
            {
               if(this.netnum == compare.netnum)
               {
                  if(this.unitnum == compare.unitnum)
                  {
                     return (this.circuit.CompareTo(compare.circuit));
                  }
                  else
                  {
                     return (this.unitnum.CompareTo(compare.unitnum));
                  }
               }
               else
               {
                  return (this.netnum.CompareTo(compare.netnum));
               }
            }
            else
            {
               return (this.devtype.CompareTo(compare.devtype));
            }
         }

         /// <summary>
         /// Only an exact +1 circuit step on the same device, net and unit continues a run; a
         /// repeated circuit starts a new run.
         /// </summary>
         public bool Follows(SeqPropIndex compare)
         {
            // returns true if this is the next in the series after compare
            return ((this.devtype == compare.devtype) && (this.netnum == compare.netnum) && (this.unitnum == compare.unitnum) && (this.circuit == compare.circuit + 1));
         }
      }

      //define objects:
      public const int BlobFileVersion = 1;
      private string m_FileVersion;

      //--------------------------------------------------------------------------
      // Write any necessary data to a blob file for use by SE
      //

      public void WriteIntensityFile()
      {
         using(BinaryWriter bw = new BinaryWriter(File.Open(BlobFilename, FileMode.Create), System.Text.Encoding.Unicode))
         {
            List<SeqPropIndex> seqPropIdxListTemp = new List<SeqPropIndex>();
            List<SeqPropIndex> seqPropIdxList = new List<SeqPropIndex>();
            List<rangeClass> rangeList = new List<rangeClass>();
            // Only PixelEditor entries bound to single props are written; groups and traditional
            // props are left out.
            var seqPropsWithProps = SeqPropList.Where((p) => { return (p is SequencePropPE) && (p.PropOrGroup is PropClass); }).Select(p => (SequencePropPE)p).ToList();

            // start of new objects
            bw.Write(BlobFileVersion);

            // effect time unit... (in this file format, the current implementation is TIMER cs per effect unit)
            bw.Write(EffectBaseClass.TimerCSec);

            // number of ticks after the time unit above -- the total number of effect time units of all effects
            bw.Write(TotalTicks);

            // number of props in the blob
            bw.Write(seqPropsWithProps.Count);

            // for each prop: its name and the ranges of channels it covers
            foreach(var seqProp in seqPropsWithProps)
            {
               byte[] nameBytes = System.Text.Encoding.Unicode.GetBytes(seqProp.PropName);
               bw.Write(nameBytes.Length);
               bw.Write(nameBytes);

               seqPropIdxListTemp.Clear();

               PropClass pr = (seqProp.PropOrGroup as PropClass);
               if(pr != null)
               {
                  int seqPropCount = 0;
                  foreach(var node in pr.NodeList)
                  {
                     for(int c = 0; c < node.ChannelCount; c++)
                     {
                        seqPropIdxListTemp.Add(new SeqPropIndex(seqProp, seqPropCount, node, c));
                        seqPropCount++;
                     }
                  }

                  // sort the prop's channels and collect them into runs of consecutive circuits
                  seqPropIdxListTemp.Sort();
                  rangeList.Clear();
                  int lastEndChannel = 0;
                  // Closes a run at the end of the list or wherever the next channel does not
                  // follow. Example: circuits 1,2,3,7,8 give ranges 1 (count 3) and 7 (count 2). A
                  // prop with no channels writes 0 ranges.
                  for(int qIdx = 1; qIdx <= seqPropIdxListTemp.Count; qIdx++)
                  {
                     if((qIdx == seqPropIdxListTemp.Count) || !seqPropIdxListTemp[qIdx].Follows(seqPropIdxListTemp[qIdx - 1]))
                     {
                        var first = seqPropIdxListTemp[lastEndChannel];
                        rangeList.Add(new rangeClass((int)first.devtype, first.netnum, first.unitnum, first.circuit, seqPropIdxListTemp[qIdx - 1].circuit));
                        lastEndChannel = qIdx;
                     }
                  }

                  bw.Write(rangeList.Count);
                  for(int rIdx = 0; rIdx < rangeList.Count; rIdx++)
                  {
                     bw.Write(rangeList[rIdx].devtype);
                     bw.Write(rangeList[rIdx].netnum);
                     bw.Write(rangeList[rIdx].unitnum);
                     bw.Write(rangeList[rIdx].circuitStart);
                     bw.Write(rangeList[rIdx].circuitCount);
                  }

                  // Channels are appended in the same sorted order as the ranges, so the intensity
                  // bytes line up with the header.
                  seqPropIdxList.AddRange(seqPropIdxListTemp);
               }
            }

            // write the intensities themselves into the blob
            for(int t = 0; t < TotalTicks; t++)
            {
               for(int qIdx = 0; (qIdx < seqPropIdxList.Count); qIdx++)
               {
                  bw.Write(seqPropIdxList[qIdx].GetCorrectedIntensity(t));
               }
            }
         }
      }

      //--------------------------------------------------------------------------
      // Reset flattened ticks
      //  
      public void ResetTicks(int firstTick)
      {
         // Forwards to PixelEditor entries only; traditional entries are skipped.
         foreach(SequencePropBase seqprop in SeqPropList)
         {
            SequencePropPE pe = seqprop as SequencePropPE;
            if(pe != null)
            {
               pe.ResetTicks(firstTick);
            }
         }
      }

      //--------------------------------------------------------------------------
      // These methods are for logging/updating effects that are effected by timing info changes
      //      

      // return a list of effects use an exiting seqprop:
      public IEnumerable<string> GetEffectsRelatedToProp(IPropOrGroup PropOrGroup)
      {
         var output = new List<string>();

         IEnumerable<SequencePropPE> similarProps = null;
         if(PropOrGroup is PropClass)
         {
            var prop = (PropClass)PropOrGroup;
            // find similar props - by looking for props with the same string and shape type and the same kind of dimensions
            if(prop.BufferHt == 1)
            {
               similarProps = SeqPropList.Where(sp => sp.PropOrGroup is PropClass && (sp is SequencePropPE) && (sp.PropOrGroup.BufferHt == 1) && ((sp.PropOrGroup as PropClass).StringType == prop.StringType) && ((sp.PropOrGroup as PropClass).ShapeType == prop.ShapeType)).Select(sp => (SequencePropPE)sp);
            }
            else if(prop.BufferWi == 1)
            {
               similarProps = SeqPropList.Where(sp => sp.PropOrGroup is PropClass && (sp is SequencePropPE) && (sp.PropOrGroup.BufferWi == 1) && ((sp.PropOrGroup as PropClass).StringType == prop.StringType) && ((sp.PropOrGroup as PropClass).ShapeType == prop.ShapeType)).Select(sp => (SequencePropPE)sp);
            }
            else
            {
               similarProps = SeqPropList.Where(sp => sp.PropOrGroup is PropClass && (sp is SequencePropPE) && (sp.PropOrGroup.BufferHt > 1) && (sp.PropOrGroup.BufferWi > 1) && ((sp.PropOrGroup as PropClass).StringType == prop.StringType) && ((sp.PropOrGroup as PropClass).ShapeType == prop.ShapeType)).Select(sp => (SequencePropPE)sp);
            }
         }
         else if(PropOrGroup is PropGroup)
         {
            var propGroup = (PropGroup)PropOrGroup;
            if(propGroup.BufferHt == 1)
            {
               similarProps = SeqPropList.Where(sp => sp.PropOrGroup is PropGroup && (sp is SequencePropPE) && (sp.PropOrGroup.BufferHt == 1)).Select(sp => (SequencePropPE)sp);
            }
            else if(propGroup.BufferWi == 1)
            {
               similarProps = SeqPropList.Where(sp => sp.PropOrGroup is PropGroup && (sp is SequencePropPE) && (sp.PropOrGroup.BufferWi == 1)).Select(sp => (SequencePropPE)sp);
            }
            else
            {
               similarProps = SeqPropList.Where(sp => sp.PropOrGroup is PropGroup && (sp is SequencePropPE) && (sp.PropOrGroup.BufferHt > 1) && (sp.PropOrGroup.BufferWi > 1)).Select(sp => (SequencePropPE)sp);
            }
         }
         foreach(var subProp in similarProps)
         {
            for(int trackidx = 0; trackidx < subProp.EventTrackCount; ++trackidx)
            {
               var eventCollection = subProp.GetEventTrackPE(trackidx);
               output.AddRange(eventCollection.GetAllEffects());
            }
         }

         return output.Distinct();
      }

      // return a filtered list of seqpropPEs that need a recalc:

      public List<SeqEventCollectionBase> TracksNeedingRecalc(bool includeSE)
      {
         // Entries are visited largest buffer first, so the returned tracks come in that order.
         List<SeqEventCollectionBase> allEventTracksNeedingRecalc = new List<SeqEventCollectionBase>();

         lock(this)
         {
            foreach(SequencePropBase seqprop in SeqPropList.OrderByDescending(seqprop => seqprop.BufferSize()))
            {
               // Without includeSE only PixelEditor entries are checked.
               if(includeSE || (seqprop.SequenceMethod == PropSequenceMethod.PixelEditor))
               {
                  for(int trackidx = 0; trackidx < seqprop.EventTrackCount; ++trackidx)
                  {
                     var eventCollection = seqprop.GetEventTrack(trackidx);
                     if(eventCollection.NeedsRecalc())
                     {
                        allEventTracksNeedingRecalc.Add(eventCollection);
                     }
                  }
               }
            }
         }

         return allEventTracksNeedingRecalc;
      }

      //--------------------------------------------------------------------------
      // These methods are for locating and updating file references in effects
      //      
      public string[] GetFileReferences()
      {
         // Filenames are de-duplicated with an exact, case-sensitive match and kept in first-seen
         // order.
         var output = new List<string>();
         foreach(var sp in SeqPropList)
         {
            var seqpropPE = sp as SequencePropPE;
            if(seqpropPE != null)
            {
               for(int trackidx = 0; trackidx < seqpropPE.EventTrackCount; ++trackidx)
               {
                  var eventCollection = seqpropPE.GetEventTrackPE(trackidx);
                  var filenames = eventCollection.GetFileReferences();
                  foreach(var filename in filenames)
                  {
                     if(!output.Contains(filename))
                     {
                        output.Add(filename);
                     }
                  }
               }
            }
         }
         return output.ToArray();
      }

      public void UpdateFileReference(string oldFilename, string newFilename)
      {
         // Sums the replacements over all PixelEditor tracks and marks the sequence unsaved only
         // if at least one was made; no undo entry is pushed.
         int count = 0;
         foreach(var sp in SeqPropList)
         {
            var seqpropPE = sp as SequencePropPE;
            if(seqpropPE != null)
            {
               for(int trackidx = 0; trackidx < seqpropPE.EventTrackCount; ++trackidx)
               {
                  var eventCollection = seqpropPE.GetEventTrackPE(trackidx);
                  count += eventCollection.UpdateFileReference(oldFilename, newFilename);
               }
            }
         }
         if(count > 0)
         {
            UnsavedChanges = true;
         }
      }

      public override string ToString()
      {
         return LORFilename;
      }

      public void Dispose()
      {
         // Clearing Preview first detaches the PropsChanged handler so the preview stops calling
         // into a disposed object.
         Preview = null;
         foreach(var prop in SeqPropList)
         {
            prop.Dispose();
         }
         SeqPropList.Clear();

         if(LORSeq != null)
         {
            LORSeq.Dispose();
            LORSeq = null;
         }

         tokenSource.Dispose();
      }
   }
}
