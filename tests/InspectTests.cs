/*
 * Tests the main window's three inspection buttons against one generated two-track song. Each test
 * writes the file, opens a fresh window on it and clicks a button by name. It then compares the
 * output box's text, split into non-empty lines. Together the tests check that patches are listed
 * without the drum patch, that events are dumped, and that note-ons are counted by velocity.
 */
using System;
using System.Linq;
using NAudio.Midi;
using Xunit;
using static MidiRemapper.Tests.TestMidi;

namespace MidiRemapper.Tests
{
    public class InspectTests
    {
        /// <summary>
        /// Patches 30 and 50 with notes in track 1, a drum patch and drum note, and patch 5 in
        /// track 2; velocities 40, 127 twice, a velocity-0 note-on and a drum note at 100.
        /// </summary>
        private static string Song()
        {
            // The velocity-0 note-on at tick 480 and the drum note at 100 are both missing from
            // the expected velocity listing.
            return Write("inspect", new MidiEvent[]
            {
                new PatchChangeEvent(0, 2, 30),
                new NoteOnEvent(0, 2, 60, 40, 240),
                new PatchChangeEvent(0, 3, 50),
                new NoteOnEvent(0, 3, 64, 127, 240),
                new PatchChangeEvent(0, 10, 0),
                new NoteOnEvent(0, 10, 36, 100, 240),
            }, new MidiEvent[]
            {
                new PatchChangeEvent(0, 4, 5),
                new NoteOnEvent(0, 4, 67, 127, 240),
                new NoteEvent(480, 4, MidiCommandCode.NoteOn, 72, 0),
            });
        }

        private static string[] Press(string button, string fileName)
        {
            using (MainForm form = Open(fileName))
            {
                Find<System.Windows.Forms.Button>(form, button).PerformClick();
                // Splitting on both '\r' and '\n' with RemoveEmptyEntries turns
                // Environment.NewLine endings into bare lines and drops the trailing blank one.
                return Output(form).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        [Fact]
        public void ShowPatchesListsEveryPatchButTheDrums()
        {
            string path = Song();
            Assert.Equal(new[]
            {
                "Displaying patch information for file " + path,
                "Patch 30 Distortion Guitar on channel 2",
                "Patch 50 SynthStrings 1 on channel 3",
                "Patch 5 Electric Piano 2 on channel 4",
            }, Press("patchesButton", path));
        }

        [Fact]
        public void ShowEventsPrintsTheFilesEvents()
        {
            string[] lines = Press("eventsButton", Song());
            // The count of 3 includes the tempo track that Write puts ahead of the two given
            // arrays.
            Assert.Contains(lines, line => line.Contains("Format 1, Tracks 3, Delta Ticks Per Quarter Note 480"));
            Assert.Contains(lines, line => line.Contains("PatchChange Ch: 3 SynthStrings 1"));
            Assert.Contains(lines, line => line.Contains("NoteOn Ch: 4 G5 Vel:127"));
            // With an empty file name, nothing may be appended to the box.
            Assert.Empty(Press("eventsButton", ""));
        }

        [Fact]
        public void VelocitiesCountsNoteOnsBeforeAndAfter()
        {
            // Velocity 127 counts twice, once from channel 3 and once from channel 4. Under the
            // window's default options, the after counts equal the before counts.
            Assert.Equal(new[]
            {
                "Velocities 40 to 127",
                "Velocity 40: 1 before, 1 after",
                "Velocity 127: 2 before, 2 after",
            }, Press("velocitiesButton", Song()));
        }
    }
}
