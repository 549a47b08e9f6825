/*
 * The main window: a MIDI file name box with a Browse... button, the buttons of the jobs on that
 * file and the output box that the window's one Remapper reports to for the window's whole life.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace MidiRemapper
{
    class MainForm : Form
    {
        private TextBox fileNameBox = new TextBox { Name = "fileNameBox", Width = 500 };
        private TextBox outputBox = new TextBox { Name = "outputBox", Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill };
        private Button remapButton = new Button { Name = "remapButton", Text = "Remap", AutoSize = true };
        private Remapper remapper;

        public MainForm()
        {
            Text = "MidiRemapper";
            ClientSize = new Size(800, 600);

            Button browseButton = new Button { Name = "browseButton", Text = "Browse...", AutoSize = true };
            Button patchesButton = new Button { Name = "patchesButton", Text = "Show Patches", AutoSize = true };
            Button eventsButton = new Button { Name = "eventsButton", Text = "Show Events", AutoSize = true };
            Button velocitiesButton = new Button { Name = "velocitiesButton", Text = "Velocities", AutoSize = true };
            browseButton.Click += BrowseClick;
            remapButton.Click += RemapClick;
            patchesButton.Click += (sender, e) => Remapper.DisplayMidiPatches(fileNameBox.Text, outputBox);
            eventsButton.Click += (sender, e) => outputBox.AppendText(Remapper.DumpMIDIFile(fileNameBox.Text));
            velocitiesButton.Click += VelocitiesClick;

            FlowLayoutPanel filePanel = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            filePanel.Controls.AddRange(new Control[] { fileNameBox, browseButton, remapButton, patchesButton, eventsButton, velocitiesButton });

            // Docking runs from the last added control, so the output box fills what is left.
            Controls.Add(outputBox);
            Controls.Add(filePanel);

            remapper = new Remapper(outputBox);
        }

        private void BrowseClick(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = "MIDI files (*.mid)|*.mid" })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    fileNameBox.Text = dialog.FileName;
            }
        }

        /// <summary>
        /// Remaps on a worker thread so the window stays responsive; the remapper's lines reach the
        /// box through its own Invoke path, and the button is enabled again when the job ends.
        /// </summary>
        private void RemapClick(object sender, EventArgs e)
        {
            string fileName = fileNameBox.Text;
            remapButton.Enabled = false;
            new Thread(() =>
            {
                remapper.RemapMIDIFile(fileName, false);
                BeginInvoke((Action)(() => remapButton.Enabled = true));
            }).Start();
        }

        /// <summary>
        /// Gathers the file's velocity histogram and the preview of the volume options, then lists
        /// the range and, for each velocity with a count, its counts before and after.
        /// </summary>
        private void VelocitiesClick(object sender, EventArgs e)
        {
            remapper.CreateVolumeMapFromFile(fileNameBox.Text);
            remapper.VolAdjustMIIDIFile(fileNameBox.Text);
            outputBox.AppendText(string.Format("Velocities {0} to {1}{2}", Remapper.volumeMin, Remapper.volumeMax, Environment.NewLine));
            for (int i = 0; i < Remapper.volumeDistribution.Length; i++)
            {
                if (Remapper.volumeDistribution[i] != 0 || Remapper.volumeDistributionModified[i] != 0)
                    outputBox.AppendText(string.Format("Velocity {0}: {1} before, {2} after{3}", i + 1, Remapper.volumeDistribution[i], Remapper.volumeDistributionModified[i], Environment.NewLine));
            }
        }
    }
}
