// Example: builds a preview, sequences a colour wash on a prop, saves the sequence and loads it back.
// Usage: dotnet run --project examples/PixelEditorExample [visualizer file]
using System;
using System.IO;
using ZenriVel.PixelEditor.Core;

/// <summary>
/// Builds a preview with two props and a group, sequences a colour wash on the left prop, saves the
/// sequence and reads it back.
/// </summary>
class Program
{
    static PropClass MakeProp(string name, string channelGrid)
    {
        // Init runs after every property is set, so it builds the prop from these values.
        var prop = new PropClass { Name = name, Shape = "Matrix-Horizontal", StringType = PropStringType.RGB,
            SequenceMethod = PropSequenceMethod.PixelEditor, DeviceType = LORDeviceType.LOR, ChannelGrid = channelGrid,
            Parm1 = 2, Parm2 = 10, StartLocation = "Bottom Left" };
        prop.Init();
        return prop;
    }

    /// <summary>
    /// An empty message string means the call reported nothing, so "ok" is printed in its place.
    /// </summary>
    static string Report(string messages) => messages == string.Empty ? "ok" : messages;

    static void Main(string[] args)
    {
        string folder = Path.Combine(Path.GetTempPath(), "PixelEditorExample");
        Directory.CreateDirectory(folder);
        rgbEffectsClass.LoadEffectPlugins(null);

        // The shared file name is set here, ahead of the SharedObjects.Save call below that writes
        // to it.
        SharedObjects.SharedXmlFileName = Path.Combine(folder, "shared.xml");
        // AddPreview returns the new preview's id, which is looked up to get the preview object
        // itself.
        var preview = SharedObjects.previews.FindById(SharedObjects.AddPreview("Example"));
        var left = MakeProp("Left", "Regular,01,1;Regular,01,31");
        var right = MakeProp("Right", "Regular,02,1;Regular,02,31");
        preview.props.Add(left);
        preview.props.Add(right);
        var group = new PropGroup { Name = "Both" };
        // The group takes its members from props already added to the preview.
        group.UpdateProps(new[] { left, right });
        preview.propGroups.Add(group);
        // A visualizer file is imported only when one is given as the first argument.
        if (args.Length > 0)
            Console.WriteLine("Visualizer import: " + Report(new VisualizerImport().LoadVisFile(args[0], preview)));
        SharedObjects.Save();

        var seq = new SequenceClass(Path.Combine(folder, "example.lms"));
        seq.Create(preview, 1000, "example", 50, true, string.Empty);
        var leftRow = (SequencePropPE)seq.FindSeqpropByPropId(left.id);
        // The colorwash part carries one palette entry in PaletteClass's "RRGGBB,RRGGBB,1" form:
        // red to blue, active.
        leftRow.GetEventTrackPE(0).Add(0, 500, 100, 100, "blend|0|0,0|full|0|colorwash:FF0000,0000FF,1:1|none::");
        seq.TimingMarksLocked = false;
        seq.MoveTimingMark(0, 1, 60);
        Console.WriteLine("Timing mark 1 moved to " + seq.StartCentisecond(0, 1) + " cs");
        // Printing the mark before and after Undo shows whether the move was reversed.
        seq.Undo();
        Console.WriteLine("Undone, back at " + seq.StartCentisecond(0, 1) + " cs");
        // Intensities are recalculated after the event is added, so the read below reflects it.
        leftRow.GetEventTrackPE(0).CalculateIntensityValues();
        leftRow.GetIntensityValue(0, 0, out byte intensity, out bool hasEffect);
        Console.WriteLine("Left channel 1 at tick 0: " + intensity + (hasEffect ? " (effect)" : ""));
        seq.SavePEFile();

        // A fresh SequenceClass reads back the file just saved under the same name.
        var loaded = new SequenceClass(seq.LORFilename);
        Console.WriteLine("Load: " + Report(loaded.Load()));
        // Each loaded row is expected to have a track 0.
        foreach (var row in loaded.SeqPropList)
            Console.WriteLine(row.PropName + ": " + row.EventTrackCount + " track(s), " + row.GetEventTrack(0).EventCount + " event(s)");
    }
}
