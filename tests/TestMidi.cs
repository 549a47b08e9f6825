/*
 * Helpers of the tests: writes small type 1 MIDI files with NAudio, opens the main window and
 * finds its controls by name. The tests share Remapper's static state, so they run one at a time.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NAudio.Midi;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MidiRemapper.Tests
{
    static class TestMidi
    {
        /// <summary>
        /// Writes a track 0 with the tempo, then one track per array, each note-on with its
        /// note-off.
        /// </summary>
        public static string Write(string name, params MidiEvent[][] tracks)
        {
            MidiEventCollection events = new MidiEventCollection(1, 480);
            events.AddEvent(new TempoEvent(500000, 0), 0);
            for (int track = 0; track < tracks.Length; track++)
            {
                foreach (MidiEvent me in tracks[track])
                {
                    events.AddEvent(me, track + 1);
                    if (me is NoteOnEvent noteOn && noteOn.OffEvent != null)
                        events.AddEvent(noteOn.OffEvent, track + 1);
                }
            }
            events.PrepareForExport();
            string directory = Path.Combine(Path.GetTempPath(), "MidiRemapperTests");
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, name + ".mid");
            File.Delete(RemappedPath(path));
            MidiFile.Export(path, events);
            return path;
        }

        public static string RemappedPath(string path)
        {
            return Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + "_SoloPiano.mid");
        }

        public static MainForm Open(string fileName)
        {
            MainForm form = new MainForm();
            form.Show();
            Find<TextBox>(form, "fileNameBox").Text = fileName;
            return form;
        }

        public static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }

        public static string Output(Form form)
        {
            return Find<TextBox>(form, "outputBox").Text;
        }
    }
}
