/*
 * Tests single effects, effect mixes, LoadXlights3Parms, plug-in loading, undo and redo, and the
 * message SequenceClass.Load gives for a missing file. The static constructor runs
 * LoadEffectPlugins(null) before any test in this class. Effect registration is static, so it
 * carries over to later tests, as does the plug-in loaded by PluginEffectsLoadFromTheirOwnFolder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Xunit;
using ZenriVel.PixelEditor.Core;
using ZenriVel.PixelEditor.Effects;

// Effect registration and shared objects are static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenriVel.Tests
{
    public class LibraryTests
    {
        static LibraryTests()
        {
            rgbEffectsClass.LoadEffectPlugins(null);
        }

        [Fact]
        public void EffectRendersAndSettingsRoundTrip()
        {
            var buffer = new EffectBufferClass(2, 2);
            var effects = new rgbEffectsClass(buffer);
            effects.String2Parms("colorwash:FF0000,FF0000,1:1", 0, 10);
            effects.Render(5);
            Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), buffer.GetColor(1, 1).ToArgb());
            Assert.Equal("colorwash:FF0000,FF0000,1:1", effects.Parms2String());
            // Assert.Throws matches the exact type, so these parse failures must throw
            // System.Exception itself, not a subclass.
            Assert.Throws<Exception>(() => effects.String2Parms("bad", 0, 10));
            // An unknown effect name is expected to leave the None effect in place rather than
            // throw.
            effects.StartEffect("nosuch", 0, 10);
            Assert.True(effects.IsNone());
        }

        [Fact]
        public void MixBlendsTwoEffects()
        {
            var mix = new rgbEffectsMixClass();
            mix.EffectGenerators[0].buffer = new EffectBufferClass(1, 1);
            mix.EffectGenerators[1].buffer = new EffectBufferClass(1, 1);
            mix.String2Parms("blend|50|0,0|full|20|colorwash:FF0000,FF0000,1:1|colorwash:0000FE,0000FE,1:1", 0, 10);
            mix.DoTick(1);
            // 0000FE rather than 0000FF makes both channels come out equal: halving 255 and 254
            // both truncate to 127, which gives the expected 127, 0, 127.
            Assert.Equal(Color.FromArgb(127, 0, 127).ToArgb(), mix.GetMixedColor(MixChannel.combined, 0, 0).ToArgb());
            Assert.Throws<Exception>(() => mix.String2Parms("a|b", 0, 1));
        }

        [Fact]
        public void Xlights3SettingsImport()
        {
            var mix = new rgbEffectsMixClass();
            mix.EffectGenerators[0].buffer = new EffectBufferClass(1, 1);
            mix.EffectGenerators[1].buffer = new EffectBufferClass(1, 1);
            var parms = new List<string> { "Color Wash", "Fire", "1 is Mask", "E1_SLIDER_ColorWash_Count=2", "ID_SLIDER_SparkleFrequency=105", "ID_SLIDER_Brightness=60" };
            for (int i = 1; i <= 6; i++)
                foreach (var e in new[] { "E1_", "E2_" })
                    parms.AddRange(new[] { e + "BUTTON_Palette" + i + "=#FF0000", e + "CHECKBOX_Palette" + i + "=" + (i == 1 ? "1" : "0") });
            // In the expected text, Fire comes out as a none layer. The colour-wash count of 2
            // appears as the trailing :2, since ColorWashEffect writes Cycles as its parameter
            // string. Each layer keeps six palette entries, and only the checked first one ends in
            // 1.
            mix.LoadXlights3Parms(parms.ToArray());
            Assert.Equal("mask|0|50,50|manual|12|none:FF0000,FF0000,1;FF0000,FF0000,0;FF0000,FF0000,0;FF0000,FF0000,0;FF0000,FF0000,0;FF0000,FF0000,0:" +
                "|colorwash:FF0000,FF0000,1;FF0000,FF0000,0;FF0000,FF0000,0;FF0000,FF0000,0;FF0000,FF0000,0;FF0000,FF0000,0:2", mix.Parms2String());
        }

        [Fact]
        public void PluginEffectsLoadFromTheirOwnFolder()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            // The plug-in assembly is found by swapping the test project's name for XYZEffects in
            // this test's base directory. It is then copied alone into a new temporary folder, and
            // loading that folder is expected to return an empty string.
            string built = Path.Combine(AppContext.BaseDirectory.Replace("ZenriVel.Tests", "XYZEffects"), "XYZEffects.dll");
            File.Copy(built, Path.Combine(dir, "XYZEffects.dll"));
            Assert.Equal(string.Empty, rgbEffectsClass.LoadEffectPlugins(dir));
            var buffer = new EffectBufferClass(2, 1);
            var effects = new rgbEffectsClass(buffer);
            effects.StartEffect("XYZE-snow", 0, 10);
            effects.Render(1);
            Assert.Equal(Color.White.ToArgb(), buffer.GetColor(1, 0).ToArgb());
        }

        [Fact]
        public void UndoAndRedoReplayGroupedOperations()
        {
            var manager = new UndoRedoManager();
            var values = new List<int>();
            void Add(int v)
            {
                values.Add(v);
                // Add and Remove each push the other as their undo, so undoing an add calls
                // Remove, which pushes an add in turn. The transaction groups both adds into one
                // entry, and after Undo and Redo the test expects exactly one undo entry again.
                manager.Push(new UndoRedoOperation<int>(x => Remove(x)), v, "add");
            }
            void Remove(int v)
            {
                values.Remove(v);
                manager.Push(new UndoRedoOperation<int>(x => Add(x)), v, "remove");
            }
            using (manager.StartTransaction())
            {
                Add(1);
                Add(2);
            }
            manager.Undo();
            Assert.Empty(values);
            manager.Redo();
            Assert.Equal(2, values.Count);
            Assert.Equal(1, manager.UndoCount);
        }

        [Fact]
        public void MissingSequenceFileIsReported()
        {
            // A fresh GUID name in the temp folder gives a file that does not exist.
            var seq = new SequenceClass(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".lms"));
            Assert.StartsWith("Cannot find LOR file: ", seq.Load());
        }
    }
}
