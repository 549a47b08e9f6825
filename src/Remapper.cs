/*
 * Converts MIDI files into single-channel piano versions and gathers note-velocity statistics,
 * reporting progress to a WinForms text box. RemapMIDIFile loads a file and calls
 * FindChannelsToKeep to build, per track, the set of channels whose patch changes fall in enabled
 * program groups. It then copies only the wanted events into a new type 1 collection, rewriting
 * patches, channels and volume controllers, and VolAdjustMIDIEvents rescales velocities before the
 * result is exported beside the source file. All behaviour reads the static ProgramSettings
 * instance, and the static velocity histograms and bounds are shared by every Remapper.
 */
using System;
using System.IO;
using System.Windows.Forms;
using NAudio.Midi;
using System.Collections.Generic;

namespace MidiRemapper
{

    /// <summary>
    /// Holds the channels whose events survive for one track; one instance per track index, filled
    /// by FindChannelsToKeep and read by RemapMIDIFile.
    /// </summary>
    class TrackInfo
    {
        // Store the channels to keep in this track's info
        public HashSet<int> channelsToKeep = new HashSet<int>();
    }

    /// <summary>
    /// Options steering remapping and volume handling; each remapProgramsX_Y flag enables one group
    /// of eight patch numbers tested against the PatchChangeEvent patch value plus one.
    /// </summary>
    class ProgramSettings
    {
        public bool noPercussion = false;
        /// <summary>
        /// When true, kept channel 10 events stay on channel 10 even though changeAllChannelsTo1 is
        /// set.
        /// </summary>
        public bool doNotChangeChannel10 = true;
        public bool keepOnlyPianoSounds = false;
        public bool changeAllChannelsTo1 = true;        
        public bool changeKeptPatchesTo1 = true;
        public bool keepAllChannels = false;
        /// <summary>
        /// Indexed by channel minus one, so index 9 is channel 10; a true entry stops that channel
        /// being added to any track's kept set.
        /// </summary>
        public bool[] excludeChannels = new bool[16] { false, false, false, false, false, false, false, false, false, false, false, false, false, false, false, false };
        /// <summary>
        /// Groups are tested as patch &lt;= 8, then 9 to 16, and so on, against the program number
        /// 1 to 128, which is NAudio's zero-based patch plus one.
        /// </summary>
        public bool remapPrograms1_8 = true;
        public bool remapPrograms9_16 = false;
        public bool remapPrograms17_24 = true;
        public bool remapPrograms25_32 = true;
        public bool remapPrograms33_40 = true;
        public bool remapPrograms41_48 = true;
        public bool remapPrograms49_56 = false;
        public bool remapPrograms57_64 = true;
        public bool remapPrograms65_72 = true;
        public bool remapPrograms73_80 = true;
        public bool remapPrograms81_88 = true;
        public bool remapPrograms89_96 = false;
        public bool remapPrograms97_104 = false;
        public bool remapPrograms105_112 = false;        
        public bool remapPrograms113_120 = false;
        public bool remapPrograms121_128 = false;
        /// <summary>
        /// Sets every Main Volume controller value to 100, both while remapping and in the volume
        /// passes.
        /// </summary>
        public bool volSetChanVol100 = true;
        /// <summary>
        /// Scales nonzero non-drum note-on velocities 1 to 127 onto 30 to 90 in VolAdjustMIDIEvents
        /// and in the preview counts of VolAdjustMIDITracks.
        /// </summary>
        public bool volNormalize30_90 = false;
    }

    class Remapper
    {
        /// <summary>
        /// Static, so every Remapper instance and the rest of the program share one set of options.
        /// </summary>
        public static ProgramSettings programSettings = new ProgramSettings();
        public static string remappedFileSuffix = "_SoloPiano";
        /// <summary>
        /// Histogram of non-drum note-on velocities filled by CreateVolumeMap; slot i counts
        /// velocity i + 1, and velocity 0 is never counted.
        /// </summary>
        public static int[] volumeDistribution = new int[127];
        /// <summary>
        /// Same layout as volumeDistribution but counts velocities after optional scaling; cleared
        /// at the start of each volume pass.
        /// </summary>
        public static int[] volumeDistributionModified = new int[127];
        /// <summary>
        /// Highest and lowest nonzero velocity from the last CreateVolumeMap; a song with no
        /// counted notes leaves volumeMax at 0 and volumeMin at 127.
        /// </summary>
        public static int volumeMax = 0;
        public static int volumeMin = 0;

        private TextBox outBox;
        delegate void SetTextCallback(string text);     // Used to call SetText() on the UI thread       
        private TrackInfo[] trackInfo = null;           // Store track info in this array
        public bool quiet = false;        

        /// <summary>
        /// Stores the box that receives progress lines and zeroes the velocity histogram; because
        /// the array is static, creating a new Remapper wipes counts gathered through any earlier
        /// instance.
        /// </summary>
        public Remapper(TextBox outBox)
        {
            this.outBox = outBox;                        
            for(int i = 0; i < volumeDistribution.Length; i++)
                volumeDistribution[i] = 0;            
        }

        /// <summary>
        /// Returns NAudio's text rendering of the whole file, or an empty string when the name is
        /// empty or the file cannot be read; the false argument opens it without strict checking.
        /// </summary>
        public static string DumpMIDIFile(string filename)
        {
            if (filename == "") return "";
            MidiFile mfile;
            try
            {
                mfile = new MidiFile(filename, false);
            }
            catch
            {
                return "";
            }            
            return string.Format("{0}", mfile);
        }                

        /// <summary>
        /// Adds a channel to a track's set when any patch change on it falls in an enabled group,
        /// unless it is channel 10 with percussion off or the channel is excluded. A channel with
        /// no patch change in a track is never added here, so its events survive only through the
        /// other keep conditions in RemapMIDIFile.
        /// </summary>
        public void FindChannelsToKeep(MidiFile mfile)
        {
            int midiEvents = 0;      // Counter for the total # of events

            // Maintain a list of channels per track
            trackInfo = new TrackInfo[mfile.Tracks];

            for (int i = 0; i < mfile.Tracks; i++)
            {
                trackInfo[i] = new TrackInfo();

                IList<MidiEvent> events = mfile.Events.GetTrackEvents(i);
                foreach (MidiEvent me in events)
                {
                    midiEvents++;

                    // Only patch changes decide membership; note and controller events are passed
                    // over in this pass.
                    if (me.GetType() == typeof(PatchChangeEvent))
                    {
                        int patch = ((PatchChangeEvent)me).Patch + 1;

                        // Set to false for "all un-checked" scenario, where they specifically choose the patches to remap
                        bool keepSettings = false;

                        // Each check is independent, so a patch matching any enabled group sets
                        // the flag; for example patch 30 keeps its channel whenever
                        // remapPrograms25_32 is true.
                        if (programSettings.remapPrograms1_8 && (patch <= 8))
                            keepSettings = true;
                        if (programSettings.remapPrograms9_16 && ((patch >= 9) && patch <= 16))
                            keepSettings = true;
                        if (programSettings.remapPrograms17_24 && ((patch >= 17) && patch <= 24))
                            keepSettings = true;
                        if (programSettings.remapPrograms25_32 && ((patch >= 25) && patch <= 32))
                            keepSettings = true;
                        if (programSettings.remapPrograms33_40 && ((patch >= 33) && patch <= 40))
                            keepSettings = true;
                        if (programSettings.remapPrograms41_48 && ((patch >= 41) && patch <= 48))
                            keepSettings = true;
                        if (programSettings.remapPrograms49_56 && ((patch >= 49) && patch <= 56))
                            keepSettings = true;
                        if (programSettings.remapPrograms57_64 && ((patch >= 57) && patch <= 64))
                            keepSettings = true;
                        if (programSettings.remapPrograms65_72 && ((patch >= 65) && patch <= 72))
                            keepSettings = true;
                        if (programSettings.remapPrograms73_80 && ((patch >= 73) && patch <= 80))
                            keepSettings = true;
                        if (programSettings.remapPrograms81_88 && ((patch >= 81) && patch <= 88))
                            keepSettings = true;
                        if (programSettings.remapPrograms89_96 && ((patch >= 89) && patch <= 96))
                            keepSettings = true;
                        if (programSettings.remapPrograms97_104 && ((patch >= 97) && patch <= 104))
                            keepSettings = true;
                        if (programSettings.remapPrograms105_112 && ((patch >= 105) && patch <= 112))
                            keepSettings = true;
                        if (programSettings.remapPrograms113_120 && ((patch >= 113) && patch <= 120))
                            keepSettings = true;
                        if (programSettings.remapPrograms121_128 && ((patch >= 121) && patch <= 128))
                            keepSettings = true;
                        // Percussion removal overrides any group match for the drum channel.
                        if (me.Channel == 10 & programSettings.noPercussion)
                            keepSettings = false;

                        // NAudio channels run 1 to 16, so subtracting one gives the
                        // excludeChannels index; the HashSet ignores repeated adds from several
                        // patch changes on one channel.
                        if (keepSettings && !programSettings.excludeChannels[me.Channel - 1])
                        {
                            trackInfo[i].channelsToKeep.Add(me.Channel);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads the file, decides kept channels per track, copies wanted events while rewriting
        /// patches, channels and volume, scales velocities and writes the result; a file that fails
        /// to load is reported and skipped with nothing written.
        /// </summary>
        public void RemapMIDIFile(string filename, bool quietOutput)
        {
            quiet = quietOutput;
            bool trackHasEvents;

            MidiFile mfile;
            try
            {
                mfile = new MidiFile(filename, false);
            }
            catch
            {
                Output("* Error opening MIDI file, skipping " + filename + " *");
                return;                
            }

            // The output is always MIDI type 1 with the source's ticks per quarter note, so copied
            // delta times keep their meaning.
            MidiEventCollection newEvents = new MidiEventCollection(1, mfile.DeltaTicksPerQuarterNote);
            
            // Must run before the loop below, which indexes trackInfo by the same track numbers.
            FindChannelsToKeep(mfile);

            // Iterate over the tracks in the file
            for (int track = 0; track < mfile.Tracks; track++)
            {
                // Get all the events in this track
                IList<MidiEvent> events = mfile.Events.GetTrackEvents(track);

                // Store any events we want to keep in this list
                List<MidiEvent> midiEvents = new List<MidiEvent>();

                // Reset per track so a track left with no events can be dropped after the loop.
                trackHasEvents = false;

                // Iterate over all the events in this track, remapping patches and moving kept events to channel 1.
                // Remove any events on channels we don't keep.
                foreach (MidiEvent me in events)
                {
                    if (me.GetType() == typeof(PatchChangeEvent))
                    {
                        // Drum patch changes are neither rewritten nor reported, though they are
                        // still copied when channel 10 is kept.
                        if (me.Channel != 10)       // Skip over any drum channel code, let's not mess with that
                        {
                            int patch = ((PatchChangeEvent)me).Patch + 1;

                            // Set to false for "all not checked" scenario, where they specifically choose the patches to remap
                            bool remapPatch = false;

                            // Repeats the group tests from FindChannelsToKeep; changing one list
                            // without the other makes kept channels and remapped patches disagree.
                            if (programSettings.remapPrograms1_8 && (patch <= 8))
                                remapPatch = true;
                            if (programSettings.remapPrograms9_16 && ((patch >= 9) && patch <= 16))
                                remapPatch = true;
                            if (programSettings.remapPrograms17_24 && ((patch >= 17) && patch <= 24))
                                remapPatch = true;
                            if (programSettings.remapPrograms25_32 && ((patch >= 25) && patch <= 32))
                                remapPatch = true;
                            if (programSettings.remapPrograms33_40 && ((patch >= 33) && patch <= 40))
                                remapPatch = true;
                            if (programSettings.remapPrograms41_48 && ((patch >= 41) && patch <= 48))
                                remapPatch = true;
                            if (programSettings.remapPrograms49_56 && ((patch >= 49) && patch <= 56))
                                remapPatch = true;
                            if (programSettings.remapPrograms57_64 && ((patch >= 57) && patch <= 64))
                                remapPatch = true;
                            if (programSettings.remapPrograms65_72 && ((patch >= 65) && patch <= 72))
                                remapPatch = true;
                            if (programSettings.remapPrograms73_80 && ((patch >= 73) && patch <= 80))
                                remapPatch = true;
                            if (programSettings.remapPrograms81_88 && ((patch >= 81) && patch <= 88))
                                remapPatch = true;
                            if (programSettings.remapPrograms89_96 && ((patch >= 89) && patch <= 96))
                                remapPatch = true;
                            if (programSettings.remapPrograms97_104 && ((patch >= 97) && patch <= 104))
                                remapPatch = true;
                            if (programSettings.remapPrograms105_112 && ((patch >= 105) && patch <= 112))
                                remapPatch = true;
                            if (programSettings.remapPrograms113_120 && ((patch >= 113) && patch <= 120))
                                remapPatch = true;
                            if (programSettings.remapPrograms121_128 && ((patch >= 121) && patch <= 128))
                                remapPatch = true;

                            // The event is changed in place, and patch holds the program number
                            // read earlier, so the report shows the original NAudio number and name.
                            if (remapPatch && programSettings.changeKeptPatchesTo1)
                            {
                                ((PatchChangeEvent)me).Patch = 0;
                                Output(string.Format("Patch {0} {1} on channel {2} changed to Patch 1 Acoustic Piano", patch - 1, PatchChangeEvent.GetPatchName(patch - 1), me.Channel));
                            }
                            else
                            {
                                Output(string.Format("Patch {0} {1} on channel {2} left unchanged", patch - 1, PatchChangeEvent.GetPatchName(patch - 1), me.Channel));
                            }
                        }
                    }

                    // An event is kept when all channels are kept, its channel is in this track's
                    // set, it is on channel 10 with percussion allowed and not excluded, its
                    // command code is 0xFF, or it is on channel 1; every other event, notes
                    // included, is dropped.
                    System.Type eventType = me.GetType();
                    // Check the channels list to see if we should export event for this channel:
                    // Export events that are on our channel list.  Also keep meta events
                    if ( (programSettings.keepAllChannels || trackInfo[track].channelsToKeep.Contains(me.Channel) || (me.Channel == 10 && !programSettings.noPercussion && !programSettings.excludeChannels[9]) || me.CommandCode == MidiCommandCode.MetaEvent) ||  me.Channel == 1)
                    {
                        // The else belongs to the inner if, so channel 10 moves to channel 1 only
                        // when doNotChangeChannel10 is false, while every other kept channel
                        // always moves.
                        if (programSettings.changeAllChannelsTo1)
                            if (me.Channel != 10)
                                me.Channel = 1;
                            else if (me.Channel == 10 && programSettings.doNotChangeChannel10 == false)
                                me.Channel = 1;
                        
                        // Set each channel volume event to 100, if checked in the options
                        if (programSettings.volSetChanVol100 && eventType == typeof(ControlChangeEvent))
                        {
                            // Main Volume is MIDI controller 7; other controllers such as
                            // expression pass through unchanged.
                            if (((ControlChangeEvent)me).Controller == MidiController.MainVolume)
                            {
                                // Change the controller value to 100
                                ((ControlChangeEvent)me).ControllerValue = 100;
                            }
                        }                        

                        // The original event object is added, so the edits above are also visible
                        // in mfile.
                        midiEvents.Add(me);
                        trackHasEvents = true;
                    }
                }

                // Track 0 is always written even when nothing survives in it; other tracks with no
                // kept events are dropped, which renumbers the tracks after them.
                if ((track == 0) | trackHasEvents == true)
                {
                    newEvents.AddTrack(midiEvents);
                }
            }

            // Runs after every track is assembled, so scaling sees only kept events; its
            // volume-100 step repeats the one above and changes nothing further.
            VolAdjustMIDIEvents(newEvents);

            // A file tune.mid is written as tune_SoloPiano.mid in its own folder.
            MidiFile.Export(Path.GetDirectoryName(filename) + @"\" + Path.GetFileNameWithoutExtension(filename) + Remapper.remappedFileSuffix + ".mid", newEvents);
        }

        /// <summary>
        /// Loads a file and runs VolAdjustMIDITracks on it to fill volumeDistributionModified as a
        /// preview; the loaded copy changes in memory only and is never exported.
        /// </summary>
        public void VolAdjustMIDIFile(string filename)
        {
            MidiFile mfile;
            try
            {
                mfile = new MidiFile(filename, false);
            }
            catch
            {
                Output("* Error opening MIDI file, skipping " + filename + " *");
                return;
            }
            VolAdjustMIDITracks(mfile);            
        }

        /// <summary>
        /// Rewrites the collection in place: Main Volume controllers go to 100 and, with
        /// normalising on, each non-drum note-on velocity is replaced by its scaled value, which is
        /// also tallied into volumeDistributionModified.
        /// </summary>
        public void VolAdjustMIDIEvents(MidiEventCollection eventsForFile)
        {
            // Cleared first so the tally covers only this collection.
            for (int i = 0; i < volumeDistributionModified.Length; i++)
                volumeDistributionModified[i] = 0;
            
            foreach (IList<MidiEvent> track in eventsForFile)
            {
                foreach (MidiEvent me in track)
                {
                    // Set each channel volume event to 100, if checked in the options
                    System.Type eventType = me.GetType();
                    if ( programSettings.volSetChanVol100 && eventType == typeof(ControlChangeEvent))
                    {
                        if (((ControlChangeEvent)me).Controller == MidiController.MainVolume)
                        {
                            // Change the controller value to 100
                            Output(string.Format("FOUND VOLUME: {0} Event type: {1}  Command Code: {2} ", me.Channel, eventType, me.CommandCode));
                            ((ControlChangeEvent)me).ControllerValue = 100;
                        }
                    }                    

                    // We'll scale any note velocities that are NOT on the drum channel
                    if (me.Channel != 10 && programSettings.volNormalize30_90 && me.CommandCode == MidiCommandCode.NoteOn)
                    {
                        // In integer arithmetic 1 gives 30, 100 gives 77 and 127 gives 90; 0 stays
                        // 0, so a note-off stays one.
                        int velocity = ((NoteEvent)me).Velocity;
                        int velocityScaled = velocity == 0 ? 0 : 30 + velocity * 60 / 127;
                        // Scaled values top out at 90, so the length test passes for every nonzero
                        // result; zero is skipped because slot 0 holds velocity 1.
                        if (velocityScaled < volumeDistribution.Length && velocityScaled != 0)
                            volumeDistributionModified[velocityScaled - 1]++;

                        ((NoteEvent)me).Velocity = velocityScaled;
                    }
                }
            }
        }

        /// <summary>
        /// Walks every track of a loaded file, setting Main Volume to 100 and tallying non-drum
        /// note-on velocities into volumeDistributionModified, either as scaling would leave them
        /// or unchanged, for comparison with volumeDistribution; velocities themselves are never
        /// written back.
        /// </summary>
        public void VolAdjustMIDITracks(MidiFile mfile)
        {
            for (int i = 0; i < volumeDistributionModified.Length; i++)
                volumeDistributionModified[i] = 0;

            // Iterate over the tracks in the file
            for (int track = 0; track < mfile.Tracks; track++)
            {
                // Get all the events in this track
                IList<MidiEvent> events = mfile.Events.GetTrackEvents(track);

                foreach (MidiEvent me in events)
                {
                    // Set each channel volume event to 100, if checked in the options
                    Type eventType = me.GetType();
                    if (programSettings.volSetChanVol100 && eventType == typeof(ControlChangeEvent))
                    {
                        if (((ControlChangeEvent)me).Controller == MidiController.MainVolume)
                        {
                            // Change the controller value to 100
                            Output(string.Format("FOUND VOLUME: {0} Event type: {1}  Command Code: {2} ", me.Channel, eventType, me.CommandCode));
                            ((ControlChangeEvent)me).ControllerValue = 100;
                        }
                    }
                    
                    // We'll scale any note velocities that are NOT on the drum channel
                    if (me.Channel != 10 && me.CommandCode == MidiCommandCode.NoteOn)
                    {
                        int velocity = ((NoteEvent)me).Velocity;

                        // Uses the same formula as VolAdjustMIDIEvents, so the preview matches
                        // what remapping would produce.
                        if (programSettings.volNormalize30_90)
                        {
                            int velocityScaled = velocity == 0 ? 0 : 30 + velocity * 60 / 127;
                            if (velocityScaled < volumeDistribution.Length && velocityScaled != 0)
                                volumeDistributionModified[velocityScaled - 1]++;
                        }
                        else
                        {
                            // Velocity 0 acts as a note-off and is not counted; velocity 127 lands
                            // in the last slot, index 126.
                            if (velocity != 0)
                                volumeDistributionModified[velocity - 1]++; // Just track velocities, no change
                        }
                    }
                }
            }
        }

        /*
         * A Note On event for a key with velocity 0 is treated as a Note Off event. So, MIDI files with Note On events
         * for release velocity 0 are common, since those are more economical in terms of filesize because the storage of 
         * velocity can be omitted when Running Status applies. Therefore, excluding 0 from our velocity calculations.
         */
        public void CreateVolumeMapFromFile(string midiFilename)
        {
            // Fills volumeDistribution, volumeMin and volumeMax from the file's original
            // velocities; on a load failure the previous values stay as they were.
            MidiFile mfile;
            try
            {
                mfile = new MidiFile(midiFilename, false);
            }
            catch
            {
                Output("* Error opening MIDI file, skipping " + midiFilename + " *");
                return;
            }
            CreateVolumeMap(mfile.Events);
        }

        /// <summary>
        /// Resets the histogram and bounds, then scans every non-drum note-on; zero velocities
        /// affect neither the histogram nor volumeMin.
        /// </summary>
        private void CreateVolumeMap(MidiEventCollection midiTracks)
        {            
            for (int i = 0; i < volumeDistribution.Length; i++)
                volumeDistribution[i] = 0;

            // Starting max at 0 and min at 127 lets the first counted note set both; for example
            // notes at 40 and 100 give volumeMin 40 and volumeMax 100.
            volumeMax = 0;
            volumeMin = 127;
            foreach (IList<MidiEvent> track in midiTracks)
            {
                foreach (MidiEvent me in track)
                {
                    if (me.Channel == 10)   // Skip drum channel
                        continue;
                    if (me.CommandCode == MidiCommandCode.NoteOn)
                    {
                        int velocity = ((NoteEvent)me).Velocity;                        
                        if (velocity <= volumeDistribution.Length && velocity != 0)
                            volumeDistribution[velocity - 1]++;
                        if (velocity > volumeMax)
                            volumeMax = velocity;
                        if (velocity != 0 && velocity < volumeMin)
                            volumeMin = velocity;
                    }
                }
            }
        }

        /// <summary>
        /// Lists every non-drum patch change track by track, writing straight to the given box with
        /// AppendText rather than SetText, so it must be called on the UI thread; an empty name
        /// does nothing.
        /// </summary>
        public static void DisplayMidiPatches(string filename, TextBox outBox)
        {
            if (filename == "") return;
            MidiFile mfile;
            try
            {
                mfile = new MidiFile(filename, false);
            }
            catch
            {
                outBox.AppendText("* Error opening MIDI file " + filename + " *" + Environment.NewLine);
                return;
            }

            outBox.AppendText("Displaying patch information for file " + filename + Environment.NewLine);

            // Iterate over the tracks in the file
            for (int track = 0; track < mfile.Tracks; track++)
            {
                // Get all the events in this track
                IList<MidiEvent> events = mfile.Events.GetTrackEvents(track);

                // Iterate over all the events in this track
                foreach (MidiEvent me in events)
                {
                    if (me.GetType() == typeof(PatchChangeEvent))
                    {
                        if (me.Channel != 10)
                        {
                            int patch = ((PatchChangeEvent)me).Patch;

                            outBox.AppendText(string.Format("Patch {0} {1} on channel {2}{3}", patch, PatchChangeEvent.GetPatchName(patch), me.Channel, Environment.NewLine));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clears the box directly, without the thread check that SetText makes.
        /// </summary>
        private void Output()
        {
            outBox.Clear();
        }

        private void Output(string text)
        {            
            SetText(text);
        }

        /// <summary>
        /// Off the UI thread, Invoke blocks until the UI thread runs SetText again with the same
        /// text; on that second call InvokeRequired is false and the line is appended.
        /// </summary>
        private void SetText(string text)
        {
            // When called from a different thread, we need to run the UI text updates on the UI thread.            
            if (outBox.InvokeRequired)
            {
                SetTextCallback d = new SetTextCallback(SetText);
                outBox.Invoke(d, new object[] { text });
            }
            else
            {
                outBox.AppendText(text + Environment.NewLine);                
            }
        }
    }
}
