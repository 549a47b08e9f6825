using System.IO;
using System.Linq;
using NAudio.Midi;
using Xunit;
using static MidiRemapper.Tests.TestMidi;

namespace MidiRemapper.Tests
{
    public class RemapTests
    {
        [Fact]
        public void RemapWritesSoloPianoBesideTheSource()
        {
            string path = Write("remap", Tempo(), new MidiEvent[]
            {
                new PatchChangeEvent(0, 2, 30),
                new ControlChangeEvent(0, 2, MidiController.MainVolume, 64),
                new NoteOnEvent(0, 2, 60, 80, 240),
                new PatchChangeEvent(0, 3, 50),
                new NoteOnEvent(0, 3, 64, 80, 240),
                new NoteOnEvent(0, 10, 36, 80, 240),
            });
            using (MainForm form = Open(path))
            {
                Remap(form);
                var events = ReadRemapped(path).Select(e => e.me).ToArray();

                Assert.Equal(1, events.OfType<PatchChangeEvent>().Single().Patch);
                Assert.Equal(1, events.OfType<PatchChangeEvent>().Single().Channel);
                ControlChangeEvent volume = events.OfType<ControlChangeEvent>().Single();
                Assert.Equal((1, 100), (volume.Channel, volume.ControllerValue));
                Assert.Equal(new[] { (10, 36), (1, 60) }, events.OfType<NoteOnEvent>().Select(n => (n.Channel, n.NoteNumber)).OrderBy(n => n.Item2));
                Assert.Contains("Patch 30 " + PatchChangeEvent.GetPatchName(30) + " on channel 2 changed to Patch 1 Acoustic Piano", Output(form));
                Assert.Contains("Patch 50 " + PatchChangeEvent.GetPatchName(50) + " on channel 3 left unchanged", Output(form));
            }
        }

        [Fact]
        public void RemapReportsAFileThatCannotBeOpened()
        {
            string path = Path.Combine(Path.GetTempPath(), "MidiRemapperTests", "missing.mid");
            using (MainForm form = Open(path))
            {
                Remap(form);
                Assert.Contains("* Error opening MIDI file, skipping " + path + " *", Output(form));
                Assert.False(File.Exists(RemappedPath(path)));
            }
        }
    }
}
