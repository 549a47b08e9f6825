/*
 * The main window: a MIDI file name box with a Browse... button, the buttons of the jobs on that
 * file, the remapping options and the output box that the window's one Remapper reports to for
 * the window's whole life.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace MidiRemapper
{
    class MainForm : Form
    {
        private TextBox fileNameBox = new TextBox { Name = "fileNameBox", Width = 300 };
        private TextBox outputBox = new TextBox { Name = "outputBox", Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill };
        private Button remapButton = new Button { Name = "remapButton", Text = "Remap", AutoSize = true };
        private Remapper remapper;

        /// <summary>The ProgramSettings flags that each get a check box named after the field.</summary>
        private static readonly (string field, string label)[] options =
        {
            ("noPercussion", "No percussion"),
            ("doNotChangeChannel10", "Do not change channel 10"),
            ("changeAllChannelsTo1", "Change all channels to 1"),
            ("changeKeptPatchesTo1", "Change kept patches to 1"),
            ("keepAllChannels", "Keep all channels"),
            ("volSetChanVol100", "Set channel volume to 100"),
            ("volNormalize30_90", "Normalize velocities 30-90"),
        };
        private FlowLayoutPanel optionBoxes = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, Dock = DockStyle.Fill };
        private CheckedListBox groupsList = new CheckedListBox { Name = "groupsList", CheckOnClick = true, IntegralHeight = false, Dock = DockStyle.Fill };
        private CheckedListBox channelsList = new CheckedListBox { Name = "channelsList", CheckOnClick = true, IntegralHeight = false, Dock = DockStyle.Fill };

        public MainForm()
        {
            Text = "MidiRemapper";
            ClientSize = new Size(800, 700);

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

            // The controls start from ProgramSettings' own defaults.
            ProgramSettings defaults = new ProgramSettings();
            foreach (var option in options)
                optionBoxes.Controls.Add(new CheckBox { Name = option.field, Text = option.label, AutoSize = true, Checked = (bool)SettingsField(option.field).GetValue(defaults) });
            for (int group = 0; group < 16; group++)
                groupsList.Items.Add(string.Format("Programs {0}-{1}", group * 8 + 1, group * 8 + 8), (bool)SettingsField(GroupField(group)).GetValue(defaults));
            for (int channel = 1; channel <= 16; channel++)
                channelsList.Items.Add("Channel " + channel, defaults.excludeChannels[channel - 1]);

            FlowLayoutPanel optionsPanel = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            optionsPanel.Controls.Add(new GroupBox { Text = "Options", Size = new Size(220, 250), Controls = { optionBoxes } });
            optionsPanel.Controls.Add(new GroupBox { Text = "Program groups to remap", Size = new Size(200, 250), Controls = { groupsList } });
            optionsPanel.Controls.Add(new GroupBox { Text = "Exclude channels", Size = new Size(150, 250), Controls = { channelsList } });

            // Docking runs from the last added control, so the output box fills what is left.
            Controls.Add(outputBox);
            Controls.Add(optionsPanel);
            Controls.Add(filePanel);

            remapper = new Remapper(outputBox);
        }

        private static FieldInfo SettingsField(string name)
        {
            return typeof(ProgramSettings).GetField(name);
        }

        /// <summary>The flag of a group of eight programs: 0 is remapPrograms1_8, 15 remapPrograms121_128.</summary>
        private static string GroupField(int group)
        {
            return string.Format("remapPrograms{0}_{1}", group * 8 + 1, group * 8 + 8);
        }

        /// <summary>Writes the controls to Remapper.programSettings, which Remap and Velocities read.</summary>
        private void ApplySettings()
        {
            ProgramSettings settings = Remapper.programSettings;
            foreach (var option in options)
                SettingsField(option.field).SetValue(settings, ((CheckBox)optionBoxes.Controls[option.field]).Checked);
            for (int group = 0; group < 16; group++)
                SettingsField(GroupField(group)).SetValue(settings, groupsList.GetItemChecked(group));
            for (int channel = 0; channel < 16; channel++)
                settings.excludeChannels[channel] = channelsList.GetItemChecked(channel);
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
            ApplySettings();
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
            ApplySettings();
            remapper.CreateVolumeMapFromFile(fileNameBox.Text);
            remapper.VolAdjustMIDIFile(fileNameBox.Text);
            outputBox.AppendText(string.Format("Velocities {0} to {1}{2}", Remapper.volumeMin, Remapper.volumeMax, Environment.NewLine));
            for (int i = 0; i < Remapper.volumeDistribution.Length; i++)
            {
                if (Remapper.volumeDistribution[i] != 0 || Remapper.volumeDistributionModified[i] != 0)
                    outputBox.AppendText(string.Format("Velocity {0}: {1} before, {2} after{3}", i + 1, Remapper.volumeDistribution[i], Remapper.volumeDistributionModified[i], Environment.NewLine));
            }
        }
    }
}
