/*
 * Builds a show in a temporary folder and checks the sequence model. It covers prop channel layout
 * and buffer sizes, group arrangement, saving and loading the shared XML, visualizer import,
 * saving and loading sequence files, timing marks and effect events with undo and redo, intensity
 * calculation and the intensity file, and importing channel effects as a movie. MakePreview gives
 * two RGB matrix props, Left on unit 1 and Right on unit 2, each 10 wide, 2 high and with 60
 * channels, plus a group Both holding them. NewSequence adds that preview to the static
 * SharedObjects.previews.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;
using ZenriVel.PixelEditor.Core;
using ZenriVel.PixelEditor.Effects;

namespace ZenriVel.Tests
{
    public class SequenceTests
    {
        /// <summary>
        /// This is the same static plug-in load as in LibraryTests, since either class may run
        /// first.
        /// </summary>
        static SequenceTests()
        {
            rgbEffectsClass.LoadEffectPlugins(null);
        }

        /// <summary>
        /// This effect string is given to every event below. Its red colour-wash layer is what the
        /// intensity checks read back as 255.
        /// </summary>
        const string Wash = "blend|0|0,0|full|0|colorwash:FF0000,FF0000,1:1|none::";
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test writes into its own new
        /// temporary folder.
        /// </summary>
        readonly string folder = Directory.CreateTempSubdirectory().FullName;

        static PropClass MakeProp(string name, int unit)
        {
            // {unit:X2} writes the unit as two hex digits, so unit 1 gives
            // "Regular,01,1;Regular,01,31".
            var prop = new PropClass { Name = name, Shape = "Matrix-Horizontal", StringType = PropStringType.RGB,
                SequenceMethod = PropSequenceMethod.PixelEditor, DeviceType = LORDeviceType.LOR,
                ChannelGrid = $"Regular,{unit:X2},1;Regular,{unit:X2},31", Parm1 = 2, Parm2 = 10, StartLocation = "Bottom Left" };
            prop.Init();
            return prop;
        }

        static PreviewClass MakePreview()
        {
            var preview = new PreviewClass { Name = "Test" };
            preview.props.Add(MakeProp("Left", 1));
            preview.props.Add(MakeProp("Right", 2));
            var group = new PropGroup { Name = "Both" };
            // The group's members come from the preview's prop list. In the default arrangement
            // the tests expect a 20 × 2 buffer, with the two 10 × 2 props side by side.
            group.UpdateProps(preview.props.ObjecList());
            preview.propGroups.Add(group);
            return preview;
        }

        SequenceClass NewSequence(out SequencePropPE left)
        {
            var seq = new SequenceClass(Path.Combine(folder, "show.lms"));
            var preview = MakePreview();
            SharedObjects.previews.Add(preview);
            // 1000 is the length in centiseconds, as the reload test reads back. The timing test's
            // 20 marks, with mark 3 at 150, fit one mark every 50 centiseconds.
            seq.Create(preview, 1000, "test", 50, true, string.Empty);
            left = (SequencePropPE)seq.SeqPropList.First(p => p.PropName == "Left");
            return seq;
        }

        [Fact]
        public void PropLayoutGivesChannelsAndBuffer()
        {
            var prop = MakeProp("Left", 1);
            // 60 channels = 10 × 2 pixels × 3 colours, matching BufferWi 10 and BufferHt 2.
            Assert.Equal(60, prop.TotalChannels());
            Assert.Equal(10, prop.BufferWi);
            Assert.Equal(2, prop.BufferHt);
            Assert.Equal("1000001005", prop.ChannelString(4));
            Assert.Equal("1000001032", prop.ChannelString(31));
            // With these parameters a wreath is expected to have no nodes, and an unknown shape
            // name makes Init throw System.Exception.
            prop.Shape = "Wreath";
            prop.Init();
            Assert.Equal(0, prop.NodeCount);
            prop.Shape = "Nothing";
            Assert.Throws<Exception>(() => prop.Init());
        }

        [Fact]
        public void GroupArrangementSetsBufferAndParentOffsets()
        {
            var seq = NewSequence(out var left);
            var group = seq.Preview.propGroups.FindByName("Both");
            Assert.Equal(new[] { 20, 2 }, new[] { group.BufferWi, group.BufferHt });
            // Setting Arrangement alone is expected to resize the group: vertical stacks the two
            // props into 10 × 4.
            group.Arrangement = PropGroupArrangement.Vertical;
            Assert.Equal(new[] { 10, 4 }, new[] { group.BufferWi, group.BufferHt });
            var right = seq.SeqPropList.First(p => p.PropName == "Right");
            // Right's offset in the group is 60 because Left's 60 channels come first.
            Assert.Equal(60, right.ParentGroups.Single().Offset);
            Assert.Same(seq.FindSeqpropByPropId(group.id), left.ParentGroups.Single().SeqProp);
        }

        [Fact]
        public void SharedObjectsSaveAndLoadBack()
        {
            // SharedObjects is static and other tests add previews to it, so the collections are
            // cleared before saving and again before loading. That way Load is the only source of
            // what is checked.
            SharedObjects.SharedXmlFileName = Path.Combine(folder, "shared.xml");
            SharedObjects.previews.ClearCollection();
            var saved = MakePreview();
            saved.propViews.GetView("Front").Add(saved.props.FindByName("Left").id, 2);
            SharedObjects.previews.Add(saved);
            var palette = new PaletteClass { Name = "Warm", Palette = "FF0000,FFFF00,1;0000FF,0000FF,0" };
            SharedObjects.palettes.Add(palette);
            SharedObjects.Save();
            SharedObjects.previews.ClearCollection();
            SharedObjects.palettes.ClearCollection();
            Assert.True(SharedObjects.Load());
            Assert.Equal(palette.Palette, SharedObjects.palettes.FindById(palette.id).Palette);
            var preview = SharedObjects.previews.FindByName("Test");
            Assert.Equal(2, preview.propViews.GetView("Front")[preview.props.FindByName("Left").id]);
            var right = preview.props.FindByName("Right");
            Assert.Equal("Regular,02,1;Regular,02,31", right.ChannelGrid);
            Assert.Equal(60, right.TotalChannels());
            // The group offset is expected to be recomputed after the load: 60, Left's channel
            // count.
            Assert.Equal(60, preview.propGroups.FindByName("Both").ChannelOffset(right));
        }

        [Fact]
        public void VisualizerFileBecomesPropsAndGroup()
        {
            string vis = Path.Combine(folder, "show.lee");
            File.WriteAllText(vis, "<Visualization><Background EditorWidthTwips='1000' EditorHeightTwips='1000' PicFileName='bg.jpg' PicIntensity='100'/>" +
                "<Items><Item Name='Grp' ID='1'><AssignedObject/></Item></Items><DrawObjects>" +
                "<DrawObject ID='1' Name='Strip' Fixture_Type='5' BulbSize='2' AssignedItem='1'><DrawPoint Type='16' X='100' Y='100'/>" +
                "<DrawPoint Type='16' X='200' Y='100'/><DMX Universe='1' Physical_Pixel_Number='5'/></DrawObject>" +
                "<DrawObject Name='Bulb' Fixture_Type='2' Channel_Type='1' BulbSize='2'><DrawPoint Type='16' X='300' Y='300'/>" +
                "<Channel DeviceType='1' Controller='3' Channel='5'/></DrawObject>" +
                "<DrawObject Name='Flood' Fixture_Type='3' Channel_Type='2' BulbSize='2'><DrawPoint Type='16' X='400' Y='400'/>" +
                "<Channel DeviceType='1' Channel='6' Color='255'/><Channel DeviceType='1' Channel='7' Color='65280'/>" +
                "<Channel DeviceType='1' Channel='8' Color='16711680'/></DrawObject>" +
                "<DrawObject Name='Str' Fixture_Type='1' Channel_Type='1' BulbSize='2'><DrawPoint Type='6' X='10' Y='10'/><DrawPoint Type='2' X='500' Y='10'/>" +
                "<Channel DeviceType='7' Network='3' Channel='9'/></DrawObject></DrawObjects></Visualization>");
            var preview = new PreviewClass();
            Assert.Equal(string.Empty, new VisualizerImport().LoadVisFile(vis, preview));
            var strip = preview.props.FindByName("Strip");
            Assert.Equal(6, strip.TotalChannels());
            // Strip is expected to have 6 channels, starting on DMX universe 1, circuit 13.
            Assert.Equal(SequenceClass.Channel2String((int)LORDeviceType.DMX, 1, 0, 13), strip.ChannelString(0));
            // Joins the channel strings of every channel of the named prop, separated by spaces.
            string Channels(string name) => string.Join(" ", Enumerable.Range(0, preview.props.FindByName(name).TotalChannels()).Select(preview.props.FindByName(name).ChannelString));
            string Lor(int unit, int circuit) => SequenceClass.Channel2String((int)LORDeviceType.LOR, 0, unit, circuit);
            Assert.Equal(Lor(3, 5), Channels("Bulb"));
            // The Color values 255, 65280 and 16711680 are 0x0000FF, 0x00FF00 and 0xFF0000. They
            // are expected as Red, Green, Blue, so red sits in the low byte.
            Assert.Equal($"{Lor(1, 6)} {Lor(1, 7)} {Lor(1, 8)}", Channels("Flood"));
            Assert.Equal("Red,Green,Blue", preview.props.FindByName("Flood").TraditionalColors);
            // By these expectations, DeviceType 1 gives a LOR unit and circuit, and DeviceType 7
            // gives DMX with Network as the universe.
            Assert.Equal(SequenceClass.Channel2String((int)LORDeviceType.DMX, 3, 0, 9), Channels("Str"));
            // Grp holds only Strip, the one object whose AssignedItem matches the item's ID of 1.
            Assert.Equal(1, preview.propGroups.FindByName("Grp").PropCount);
            Assert.Equal(20, preview.Brightness);
            File.WriteAllText(vis, "<Visualization/>");
            // An empty Visualization element yields this message instead of an empty string.
            Assert.Equal("Unable to determine width and height", new VisualizerImport().LoadVisFile(vis, preview));
        }

        [Fact]
        public void SequenceSavesAndLoadsBack()
        {
            var seq = NewSequence(out var left);
            left.GetEventTrackPE(0).Add(0, 500, 100, 100, Wash);
            // Saving twice is expected to leave a backup of the earlier save.
            seq.SavePEFile();
            seq.SavePEFile();
            Assert.True(seq.PEBackupExists());
            var loaded = new SequenceClass(seq.LORFilename);
            Assert.Equal(string.Empty, loaded.Load());
            Assert.Equal(1000, loaded.TotalCentiseconds);
            var row = (SequencePropPE)loaded.SeqPropList.First(p => p.PropName == "Left");
            row.GetEventTrack(0).GetEvent(0, out int start, out int end, out _, out _, out string effect);
            Assert.Equal((0, 500, Wash), (start, end, effect));
            // Saving under a new name moves LORFilename to it, so the reloads below read the
            // renamed files.
            loaded.SavePEFile(Path.Combine(folder, "renamed.lms"));
            Assert.Equal(string.Empty, new SequenceClass(loaded.LORFilename).Load());
            var doc = XDocument.Load(loaded.PEXmlFilename);
            // Removing the PreviewClass element makes Load warn. Saving and reloading keeps the
            // warning, so the save does not bring a preview back.
            doc.Root.Element("PreviewClass").Remove();
            doc.Save(loaded.PEXmlFilename);
            var noPreview = new SequenceClass(loaded.LORFilename);
            Assert.Contains("Warning: no preview", noPreview.Load());
            noPreview.SavePEFile();
            Assert.Contains("Warning: no preview", new SequenceClass(loaded.LORFilename).Load());
            // This deletes the first, unrenamed PE file while its LOR file remains, so Load
            // reports the missing Pixel Editor file.
            File.Delete(seq.PEXmlFilename);
            Assert.StartsWith("Cannot find Pixel Editor file", new SequenceClass(seq.LORFilename).Load());
        }

        [Fact]
        public void TimingMarksMoveAddDeleteWithUndoRedo()
        {
            var seq = NewSequence(out var left);
            left.GetEventTrackPE(0).Add(50, 100, 100, 100, Wash);
            // Timing marks start locked, so this move fails until TimingMarksLocked is cleared.
            Assert.False(seq.MoveTimingMark(0, 1, 60));
            seq.TimingMarksLocked = false;
            // Mark 1 moves from 50 to 60, and the event that started on it moves too, so index 0
            // is found at 60.
            Assert.True(seq.MoveTimingMark(0, 1, 60));
            Assert.Equal(60, seq.StartCentisecond(0, 1));
            Assert.Equal(0, left.GetEventTrackPE(0).FindEffectEventIndex(60));
            // Moving mark 1 onto 100, where mark 2 sits, is refused.
            Assert.False(seq.MoveTimingMark(0, 1, 100));
            // Undo puts back both the mark and the event at 50; Redo restores 60.
            seq.Undo();
            Assert.Equal(50, seq.StartCentisecond(0, 1));
            Assert.Equal(0, left.GetEventTrackPE(0).FindEffectEventIndex(50));
            seq.Redo();
            Assert.Equal(60, seq.StartCentisecond(0, 1));
            // 125 lies between the marks at 100 and 150 and is accepted, while 105 is refused.
            // Only the accepted add takes the count from 20 to 21.
            Assert.True(seq.AddTimingMark(0, 125));
            Assert.False(seq.AddTimingMark(0, 105));
            Assert.Equal(21, seq.TimingCount(0));
            seq.Undo();
            Assert.Equal(20, seq.TimingCount(0));
            // 148 removes the mark at 150, as the undo restoring mark 3 to 150 shows.
            Assert.True(seq.DeleteTimingMark(0, 148));
            Assert.Equal(19, seq.TimingCount(0));
            seq.Undo();
            Assert.Equal(150, seq.StartCentisecond(0, 3));
        }

        [Fact]
        public void EffectEventsAddModifyPasteDeleteWithUndoRedo()
        {
            var seq = NewSequence(out var left);
            var track = left.GetEventTrackPE(0);
            // Two adjoining events with the same effect are expected to end up as one.
            track.Add(0, 100, 100, 100, Wash);
            track.Add(100, 200, 100, 100, Wash);
            Assert.Equal(1, track.EventCount);
            Assert.Equal(1, track.Modify(0, 200, "none::"));
            Assert.Equal("none::", track.GetEffect(0, 200));
            track.PasteCellRepeat(0, 120, "50^0/30/100/100/" + Wash);
            Assert.Equal(new[] { 0, 50, 100, 120 }, Enumerable.Range(0, track.EventCount).Select(i => { track.GetEvent(i, out int s, out _, out _, out _, out _); return s; }));
            // An add over 0–200 with both intensities at 0 is expected to empty the track. Inside
            // the transaction it is one undo step, so a single Undo brings all four events back.
            using (seq.StartTransaction())
                track.Add(0, 200, 0, 0, Wash);
            Assert.Equal(0, track.EventCount);
            seq.Undo();
            Assert.Equal(4, track.EventCount);
            seq.Redo();
            Assert.Equal(0, track.EventCount);
        }

        [Fact]
        public void IntensitiesAreCalculatedAndWritten()
        {
            var seq = NewSequence(out var left);
            // By the checks below, 100 and 50 act as the start and end intensities: red is 255 at
            // tick 0 and about half of 255 at tick 99.
            left.GetEventTrackPE(0).Add(0, 500, 100, 50, Wash);
            foreach (var track in seq.TracksNeedingRecalc(false))
                track.CalculateIntensityValues();
            left.GetIntensityValue(0, 0, out byte red, out bool hasEffect);
            left.GetIntensityValue(1, 0, out byte green, out _);
            Assert.Equal((255, true, 0), (red, hasEffect, green));
            left.GetIntensityValue(0, 99, out red, out _);
            Assert.InRange(red, 125, 130);
            // ResetTicks(0) followed by DoTick(1) renders the first tick, giving the wash's pure
            // red.
            left.ResetTicks(0);
            left.DoTick(1);
            Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), left.GetMixedColor(MixChannel.combined, 0, 0).ToArgb());
            var right = (SequencePropPE)seq.SeqPropList.First(p => p.PropName == "Right");
            right.GetEventTrackPE(0).Add(0, 1000, 100, 100, Wash);
            // Calculating a second time is expected to give the same value.
            right.GetEventTrackPE(0).CalculateIntensityValues();
            right.GetEventTrackPE(0).CalculateIntensityValues();
            right.GetIntensityValue(0, 0, out red, out _);
            Assert.Equal(255, red);
            seq.WriteIntensityFile();
            // After CancelCalculations, a calculation is expected not to finish, so the track
            // stays marked as needing a recalc.
            seq.CancelCalculations();
            right.GetEventTrackPE(0).CalculateIntensityValues();
            Assert.True(right.GetEventTrackPE(0).NeedsRecalc());
            // The Unicode encoding given to the reader affects only string reads; the header
            // checked here is four Int32 values.
            using var reader = new BinaryReader(File.OpenRead(seq.BlobFilename), System.Text.Encoding.Unicode);
            Assert.Equal(new[] { SequenceClass.BlobFileVersion, 5, seq.TotalTicks, 2 }, new[] { reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32() });
        }

        [Fact]
        public void SEChannelsImportAsMovieAndAreRemoved()
        {
            var seq = NewSequence(out _);
            seq.SavePEFile();
            var doc = XDocument.Load(seq.LORFilename);
            // Adds a 0–500 effect at intensity 100 to the LOR channel on unit 1, circuit 1, which
            // is the first part of Left's grid.
            doc.Root.Element("channels").Elements().First(c => (string)c.Attribute("unit") == "1" && (string)c.Attribute("circuit") == "1")
                .Add(new XElement("effect", new XAttribute("type", "intensity"), new XAttribute("startCentisecond", 0), new XAttribute("endCentisecond", 500), new XAttribute("intensity", 100)));
            // A channel with only a name matches no prop, and the load is expected to list it as a
            // SequencePropSE row.
            doc.Root.Element("channels").Add(new XElement("channel", new XAttribute("name", "Meta")));
            doc.Save(seq.LORFilename);
            seq = new SequenceClass(seq.LORFilename);
            Assert.Equal(string.Empty, seq.Load());
            Assert.IsType<SequencePropSE>(seq.SeqPropList.Single(p => p.PropName == "Meta"));
            var left = (SequencePropPE)seq.SeqPropList.First(p => p.PropName == "Left");
            // Importing is expected to write a movie file beside the PE XML file, named after the
            // prop. Only channel 0 got an effect, so channel 3 reads 0, and red is expected to be
            // 0 again by tick 150.
            left.ImportSESequence();
            Assert.True(File.Exists(seq.PEXmlFilename + ".Left.avi"));
            var track = left.GetEventTrackPE(0);
            track.CalculateIntensityValues();
            left.GetIntensityValue(0, 10, out byte red, out _);
            left.GetIntensityValue(0, 150, out byte after, out _);
            left.GetIntensityValue(3, 10, out byte other, out _);
            Assert.Equal((255, 0, 0), (red, after, other));
            ((PropClass)left.PropOrGroup).SequenceMethod = PropSequenceMethod.Traditional;
            // Switching Left to the traditional method and re-initialising the preview is expected
            // to rebuild its row as a SequencePropSE, which reads the same channel effect
            // directly.
            seq.Preview.Init();
            var traditional = (SequencePropSE)seq.SeqPropList.First(p => p.PropName == "Left");
            traditional.GetEventTrack(0).CalculateIntensityValues();
            traditional.GetIntensityValue(0, 10, out red, out _);
            Assert.Equal(255, red);
            // Removing Left's channels from the LOR sequence is expected to return 60, one per
            // channel. Afterwards 60 channels still match and none of them carry events.
            Assert.Equal(60, left.RemoveChannelsFromSESequence());
            seq.GetSEMatchingCount((PropClass)left.PropOrGroup, out int matched, out int events);
            Assert.Equal((60, 0), (matched, events));
        }
    }
}
