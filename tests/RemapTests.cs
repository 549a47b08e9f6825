/*
 * Runs the Remap button end to end. Each case builds the same one-track file and lets a callback
 * change the window's controls before the click. It then waits for the worker thread and reads the
 * _SoloPiano file back with NAudio, with all tracks flattened into one array. Notes are compared
 * as channel:note:velocity strings, and the output box text is kept for checks on the report
 * lines.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NAudio.Midi;
using Xunit;
using static MidiRemapper.Tests.TestMidi;

namespace MidiRemapper.Tests
{
    /// <summary>
    /// Each case but the error case sets options in the window's controls, remaps a file with
    /// patch 30 on channel 2 (notes at 127 and 100, Main Volume 64), patch 48 on channel 3, patch
    /// 125 on channel 5 and drums on channel 10, and reads the written file.
    /// </summary>
    public class RemapTests
    {
        /// <summary>
        /// RemapWith sets this field and the test's assertions read it afterwards; xUnit makes a
        /// new instance for each test, so no value carries over between cases.
        /// </summary>
        private string output;

        private MidiEvent[] RemapWith(Action<MainForm> setOptions)
        {
            string path = Write("remap", new MidiEvent[]
            {
                new PatchChangeEvent(0, 2, 30),
                new ControlChangeEvent(0, 2, MidiController.MainVolume, 64),
                new NoteOnEvent(0, 2, 60, 127, 240),
                new NoteOnEvent(0, 2, 62, 100, 240),
                new PatchChangeEvent(0, 3, 48),
                new NoteOnEvent(0, 3, 64, 80, 240),
                new PatchChangeEvent(0, 5, 125),
                new NoteOnEvent(0, 5, 65, 80, 240),
                new NoteOnEvent(0, 10, 36, 80, 240),
            });
            // The window is disposed before the remapped file is read, so only the text captured
            // into output outlives it.
            using (MainForm form = Open(path))
            {
                setOptions(form);
                Remap(form);
                output = Output(form);
            }
            return new MidiFile(RemappedPath(path), false).Events.SelectMany(track => track).ToArray();
        }

        /// <summary>Presses Remap and pumps the UI thread until the worker has finished.</summary>
        private static void Remap(Form form)
        {
            Button remap = Find<Button>(form, "remapButton");
            remap.PerformClick();
            // The button stays disabled until the worker's BeginInvoke re-enables it. DoEvents
            // lets that posted call run on this thread, and the 30-second limit turns a hang into
            // a failed assertion.
            DateTime limit = DateTime.Now.AddSeconds(30);
            while (!remap.Enabled && DateTime.Now < limit)
                Application.DoEvents();
            Assert.True(remap.Enabled, "the remap did not finish");
        }

        private static string[] Notes(MidiEvent[] events)
        {
            // Sorting by note number makes the order independent of channel and track, which puts
            // the drum note 36 first.
            return events.OfType<NoteOnEvent>().OrderBy(n => n.NoteNumber)
                .Select(n => string.Format("{0}:{1}:{2}", n.Channel, n.NoteNumber, n.Velocity)).ToArray();
        }

        private static Action<MainForm> Flip(string option)
        {
            // Toggling inverts whatever default ProgramSettings gave the box, so each test flips
            // the one option under test away from its default.
            return form => Find<CheckBox>(form, option).Checked ^= true;
        }

        [Fact]
        public void RemapWritesSoloPianoBesideTheSource()
        {
            MidiEvent[] events = RemapWith(form => { });
            // With the defaults, only channel 2's notes and the drums survive; channel 2 moves to
            // 1 and the drums stay on 10.
            Assert.Equal(new[] { "10:36:80", "1:60:127", "1:62:100" }, Notes(events));
            PatchChangeEvent patch = events.OfType<PatchChangeEvent>().Single();
            // NAudio numbers patches from 0, so Patch 0 here is the report's "Patch 1 Acoustic
            // Piano".
            Assert.Equal((1, 0), (patch.Channel, patch.Patch));
            ControlChangeEvent volume = events.OfType<ControlChangeEvent>().Single();
            // The Main Volume of 64 in the source comes out as 100 on channel 1.
            Assert.Equal((1, 100), (volume.Channel, volume.ControllerValue));
            Assert.Contains("Patch 30 Distortion Guitar on channel 2 changed to Patch 1 Acoustic Piano", output);
            Assert.Contains("Patch 48 String Ensemble 1 on channel 3 left unchanged", output);
        }

        [Fact]
        public void RemapReportsAFileThatCannotBeOpened()
        {
            string path = Path.Combine(Path.GetTempPath(), "MidiRemapperTests", "missing.mid");
            using (MainForm form = Open(path))
            {
                Remap(form);
                Assert.Contains("* Error opening MIDI file, skipping " + path + " *", Output(form));
                // A failed open must leave no _SoloPiano file beside the missing source.
                Assert.False(File.Exists(RemappedPath(path)));
            }
        }

        [Fact]
        public void ProgramGroupsDecideWhichChannelsAreKept()
        {
            MidiEvent[] events = RemapWith(form =>
            {
                // Unchecking the 25-32 group leaves patch 30 unremapped, and checking 121-128
                // brings in patch 125. As a result, only channel 5's note survives, moved to
                // channel 1.
                Find<CheckedListBox>(form, "groupsList").SetItemChecked(3, false);   // 25-32
                Find<CheckedListBox>(form, "groupsList").SetItemChecked(15, true);   // 121-128
            });
            Assert.Equal(new[] { "10:36:80", "1:65:80" }, Notes(events));
            Assert.Equal(0, events.OfType<PatchChangeEvent>().Single().Patch);
            Assert.Contains("Patch 30 Distortion Guitar on channel 2 left unchanged", output);
            Assert.Contains("Patch 125 Helicopter on channel 5 changed to Patch 1 Acoustic Piano", output);
        }

        [Fact]
        public void NoPercussionDropsChannel10()
        {
            Assert.Equal(new[] { "1:60:127", "1:62:100" }, Notes(RemapWith(Flip("noPercussion"))));
        }

        [Fact]
        public void AnExcludedChannelIsDropped()
        {
            // Item index 1 is Channel 2, so excluding it drops patch 30's notes, and only the drum
            // note is left.
            Assert.Equal(new[] { "10:36:80" }, Notes(RemapWith(form => Find<CheckedListBox>(form, "channelsList").SetItemChecked(1, true))));
        }

        [Fact]
        public void KeepAllChannelsKeepsThemAll()
        {
            // The channels of patches 48 and 125 are kept as well, all moved to channel 1.
            Assert.Equal(new[] { "10:36:80", "1:60:127", "1:62:100", "1:64:80", "1:65:80" }, Notes(RemapWith(Flip("keepAllChannels"))));
        }

        [Fact]
        public void DrumsMoveToChannel1WhenChannel10MayChange()
        {
            // Once channel 10 may change, the drum note joins the others on channel 1.
            Assert.Equal(new[] { "1:36:80", "1:60:127", "1:62:100" }, Notes(RemapWith(Flip("doNotChangeChannel10"))));
        }

        [Fact]
        public void NormalizeScalesVelocitiesTo90()
        {
            // The loudest kept note, 127, lands on 90, while the drum note on channel 10 keeps its
            // 80.
            Assert.Equal(new[] { "10:36:80", "1:60:90", "1:62:77" }, Notes(RemapWith(Flip("volNormalize30_90"))));
        }

        [Fact]
        public void MainVolumeStaysWhenNotSetTo100()
        {
            ControlChangeEvent volume = RemapWith(Flip("volSetChanVol100")).OfType<ControlChangeEvent>().Single();
            // With the option off, the controller keeps its source value of 64 but still moves to
            // channel 1.
            Assert.Equal((1, 64), (volume.Channel, volume.ControllerValue));
        }
    }
}
