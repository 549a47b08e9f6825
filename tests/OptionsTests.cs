using System;
using System.Linq;
using System.Windows.Forms;
using NAudio.Midi;
using Xunit;
using static MidiRemapper.Tests.TestMidi;

namespace MidiRemapper.Tests
{
    /// <summary>
    /// Each case sets options in the window's controls, remaps a file with patch 30 on channel 2
    /// (notes at 127 and 100, Main Volume 64), patch 50 on channel 3, patch 125 on channel 5 and
    /// drums on channel 10, and reads the written file.
    /// </summary>
    public class OptionsTests
    {
        private string output;

        private MidiEvent[] RemapWith(Action<MainForm> setOptions)
        {
            string path = Write("options", Tempo(), new MidiEvent[]
            {
                new PatchChangeEvent(0, 2, 30),
                new ControlChangeEvent(0, 2, MidiController.MainVolume, 64),
                new NoteOnEvent(0, 2, 60, 127, 240),
                new NoteOnEvent(0, 2, 62, 100, 240),
                new PatchChangeEvent(0, 3, 50),
                new NoteOnEvent(0, 3, 64, 80, 240),
                new PatchChangeEvent(0, 5, 125),
                new NoteOnEvent(0, 5, 65, 80, 240),
                new NoteOnEvent(0, 10, 36, 80, 240),
            });
            using (MainForm form = Open(path))
            {
                setOptions(form);
                Remap(form);
                output = Output(form);
            }
            return ReadRemapped(path).Select(e => e.me).ToArray();
        }

        private string[] Notes(Action<MainForm> setOptions)
        {
            return RemapWith(setOptions).OfType<NoteOnEvent>().OrderBy(n => n.NoteNumber)
                .Select(n => string.Format("{0}:{1}:{2}", n.Channel, n.NoteNumber, n.Velocity)).ToArray();
        }

        private static Action<MainForm> Flip(string option)
        {
            return form => Find<CheckBox>(form, option).Checked ^= true;
        }

        [Fact]
        public void ProgramGroupsDecideWhichChannelsAreKept()
        {
            MidiEvent[] events = RemapWith(form =>
            {
                Find<CheckedListBox>(form, "groupsList").SetItemChecked(3, false);   // 25-32
                Find<CheckedListBox>(form, "groupsList").SetItemChecked(15, true);   // 121-128
            });
            Assert.Equal(new[] { (10, 36), (1, 65) }, events.OfType<NoteOnEvent>().Select(n => (n.Channel, n.NoteNumber)).OrderBy(n => n.Item2));
            Assert.Equal(1, events.OfType<PatchChangeEvent>().Single().Patch);
            Assert.Contains("Patch 30 Distortion Guitar on channel 2 left unchanged", output);
            Assert.Contains("Patch 125 Helicopter on channel 5 changed to Patch 1 Acoustic Piano", output);
        }

        [Fact]
        public void NoPercussionDropsChannel10()
        {
            Assert.Equal(new[] { "1:60:127", "1:62:100" }, Notes(Flip("noPercussion")));
        }

        [Fact]
        public void AnExcludedChannelIsDropped()
        {
            Assert.Equal(new[] { "10:36:80" }, Notes(form => Find<CheckedListBox>(form, "channelsList").SetItemChecked(1, true)));
        }

        [Fact]
        public void KeepAllChannelsKeepsThemAll()
        {
            Assert.Equal(new[] { "10:36:80", "1:60:127", "1:62:100", "1:64:80", "1:65:80" }, Notes(Flip("keepAllChannels")));
        }

        [Fact]
        public void DrumsMoveToChannel1WhenChannel10MayChange()
        {
            Assert.Equal(new[] { "1:36:80", "1:60:127", "1:62:100" }, Notes(Flip("doNotChangeChannel10")));
        }

        [Fact]
        public void NormalizeScalesVelocitiesTo90()
        {
            Assert.Equal(new[] { "10:36:80", "1:60:90", "1:62:70" }, Notes(Flip("volNormalize30_90")));
        }

        [Fact]
        public void MainVolumeStaysWhenNotSetTo100()
        {
            ControlChangeEvent volume = RemapWith(Flip("volSetChanVol100")).OfType<ControlChangeEvent>().Single();
            Assert.Equal((1, 64), (volume.Channel, volume.ControllerValue));
        }
    }
}
