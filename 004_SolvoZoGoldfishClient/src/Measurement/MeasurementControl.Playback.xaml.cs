/*
 * Drives audio playback of a measurement's recorded snippets and keeps three snippet graphs, the
 * main time history and the octave and 3D views in step with it. Playback time is a wall-clock
 * offset: `position` is derived from `startPlayTime` and `DateTime.Now`, and every jump, resume or
 * stop rewrites both together. A position timer calls Jump and UpdateAudioPlaying on each tick and
 * reschedules itself, while a separate UI timer scrolls whichever octave or 3D tab is on screen.
 * The `audioStop` and `audioPaused` flags decide whether a play click restarts from a snippet,
 * resumes, or keeps the timers alive. The remaining handlers cover volume, panning, voice-tag
 * speech recognition with browsable alternatives, and small menu actions.
 */
using SolvoZo.Betta;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.GUI.Drawing;
using SolvoZo.Betta.GFData;
using SolvoZo.Goldfish.Data;
using SolvoZo.Goldfish.Languages;
using static SolvoZo.Goldfish.Settings;
using SolvoZo.SMS.Error;
using Microsoft.AspNetCore.SignalR.Client;
using NAudio.Wave;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using GF = SolvoZo.Goldfish.Data;
using SolvoZo.Betta.Database;
using SolvoZo.Goldfish.Client.Settings;

namespace SolvoZo.Goldfish.Client.Measurement
{
    public partial class MeasurementControl : System.Windows.Controls.UserControl
    {
        #region graph functions

        /// <summary>
        /// Consumes one pending jump request from the first of the three snippet graphs whose
        /// JumpTime is not the default DateTime, moves the play clock there, and either selects the
        /// preceding snippet (jump fell in a gap) or starts playing the containing snippet from the
        /// matching offset.
        /// </summary>
        private void Jump()
        {
            // The default DateTime is the "no jump requested" value that each graph's JumpTime is
            // compared against and reset to.
            var jump = new DateTime();
            var index = -1;

            try
            {
                if (this.graphAudioSnippets.JumpTime != jump)
                {
                    jump = this.graphAudioSnippets.JumpTime;

                    // Snippet bounds are exclusive, so a jump exactly on a StartTime or EndTime
                    // finds no containing snippet and leaves index at -1.
                    for (int i = 0; i < this.snippets.Count(); i++)
                    {
                        if ((jump > this.snippets[i].StartTime) && jump < this.snippets[i].EndTime)
                        {
                            index = i;
                            break;
                        }
                    }
                    // Resetting JumpTime consumes the request so the next timer tick does not jump
                    // again to the same point.
                    this.graphAudioSnippets.JumpTime = new DateTime();
                }
                else if (this.graphAudioSnippets2.JumpTime != jump)
                {
                    jump = this.graphAudioSnippets2.JumpTime;
                    for (int i = 0; i < this.snippets.Count(); i++)
                    {
                        if ((jump > this.snippets[i].StartTime) && jump < this.snippets[i].EndTime)
                        {
                            index = i;
                            break;
                        }
                    }
                    this.graphAudioSnippets2.JumpTime = new DateTime();
                }
                else if (this.graphAudioSnippets3.JumpTime != jump)
                {
                    jump = this.graphAudioSnippets3.JumpTime;
                    for (int i = 0; i < this.snippets.Count(); i++)
                    {
                        if ((jump > this.snippets[i].StartTime) && jump < this.snippets[i].EndTime)
                        {
                            index = i;
                            break;
                        }
                    }
                    this.graphAudioSnippets3.JumpTime = new DateTime();
                }
                else
                {
                    // No graph has a pending jump, so the clock and playback are left untouched.
                    return;
                }
            }
            catch (NullReferenceException ex)
            {
                return;
            }

            // Rebasing startPlayTime by the new position keeps the later `DateTime.Now -
            // startPlayTime` calculation equal to the jump point.
            this.position = jump.Subtract(this.measurement.StartTime);
            this.startPlayTime = DateTime.Now.Subtract(this.position);
            this.audioPlayback.Stop();

            // Example: snippets 10:00:00–10:00:05 and 10:00:20–10:00:25 with a jump at 10:00:10
            // matches the gap at i = 1, so snippet 0 (the one before the gap) becomes selected.
            if (index == -1) //no snippet selected
            {
                for (int i = 1; i < this.snippets.Count(); i++)
                {
                    if ((jump < this.snippets[i].StartTime) && jump > this.snippets.ElementAt(i - 1).EndTime)
                    {
                        this.graphAudioSnippets.SelectedSnippetIndex = i - 1;
                        this.graphAudioSnippets2.SelectedSnippetIndex = i - 1;
                        this.graphAudioSnippets3.SelectedSnippetIndex = i - 1;
                        return;
                    }
                }

                // Reached when the jump lies before the first snippet (selection cleared) or after
                // the last one or on a snippet boundary (last snippet selected).
                if (jump < this.snippets[0].StartTime)
                {
                    this.graphAudioSnippets.SelectedSnippetIndex = -1;
                    this.graphAudioSnippets2.SelectedSnippetIndex = -1;
                    this.graphAudioSnippets3.SelectedSnippetIndex = -1;
                }
                else
                {
                    this.graphAudioSnippets.SelectedSnippetIndex = this.snippets.Count() - 1;
                    this.graphAudioSnippets2.SelectedSnippetIndex = this.snippets.Count() - 1;
                    this.graphAudioSnippets3.SelectedSnippetIndex = this.snippets.Count() - 1;
                }
            }
            else
            {
                //a snippet has been selected, either by a click or when jumping to an index, so playback should continue from the time clicked
                //work out where in the snippet the click occurred
                var distfromstart = jump.Subtract(this.snippets[index].StartTime);
                // Percentage of the snippet already elapsed; e.g. 1000 ms into a 4000 ms snippet
                // gives 100 / 4000 × 1000 = 25.
                var percentjump = 100.0 / this.snippets[index].Duration.TotalMilliseconds;
                percentjump *= distfromstart.TotalMilliseconds;

                // PlayAudio must run first so that audioPlayback holds this snippet's stream and
                // its Length before the offset is applied.
                PlayAudio(index);

                //the 'percentjump' percentage of the way into the snippet
                var p = this.audioPlayback.Length / 100.0;
                // With percentjump 25, p becomes a quarter of the stream length, and both Position
                // and StartPosition are set to it.
                p = p * percentjump;

                audioPlayback.Position = p;
                audioPlayback.StartPosition = p;
            }
        }

        /// <summary>
        /// Loads and starts a snippet only when playback is currently stopped; a playing or paused
        /// stream is left alone, so callers stop it first to switch snippets.
        /// </summary>
        private void PlayAudio(int index)
        {
            audioPaused = false;
            if (this.snippets.Count() >= 0)
            {
                if (this.audioPlayback.AudioState() == PlaybackState.Stopped)
                {
                    if (this.lastSelectedSnippet == null)
                    {
                        // With no previous snippet and no index, playback begins at the first
                        // snippet and each graph advances its playing counter.
                        if (index < 0)
                        {
                            this.lastSelectedSnippet = this.snippets[0];
                            this.graphAudioSnippets.IncrementSnippetPlaying();
                            this.graphAudioSnippets2.IncrementSnippetPlaying();
                            this.graphAudioSnippets3.IncrementSnippetPlaying();
                        }
                        else
                        {
                            this.lastSelectedSnippet = this.snippets[index];
                        }
                    }
                    else if (index < 0)
                    {
                        this.lastSelectedSnippet = this.snippets[0];
                    }
                    else if (this.snippets[index] != this.lastSelectedSnippet)
                    {
                        this.lastSelectedSnippet = this.snippets[index];
                    }

                    // The audio manager is opened before the existence check and stream lookup
                    // below; StopAudio closes it again.
                    this.audioManager.Open();

                    // Snippets not yet downloaded, or absent from the audio manager, are skipped
                    // silently and nothing plays.
                    if (this.lastSelectedSnippet.IsDownloaded && this.audioManager.Exists(this.lastSelectedSnippet))
                    {
                        try
                        {
                            this.audioPlayback.SetDetails(this.audioManager.GetStream<GFWaveStream>(this.lastSelectedSnippet, true)); //set the audio
                            // Volume is taken from the first snippet graph;
                            // graphAudioSnippets_VolChanged keeps all three graphs at the same
                            // value.
                            this.audioPlayback.Volume = this.graphAudioSnippets.GetVol();

                            // The play-clock position is turned back into an absolute time so the
                            // start offset inside the snippet can be worked out as in Jump.
                            var tmpDate = this.measurement.StartTime.Add(this.position);

                            var distfromstart = tmpDate.Subtract(this.snippets[index].StartTime);
                            var percentjump = 100.0 / this.snippets[index].Duration.TotalMilliseconds;
                            percentjump *= distfromstart.TotalMilliseconds;

                            //The 'percentjump' percentage of the way into the snippet
                            var p = this.audioPlayback.Length / 100.0;
                            p = p * percentjump;

                            audioPlayback.Position = p;
                            audioPlayback.StartPosition = p;

                            // A failed Play resets everything through StopAudio rather than
                            // leaving the timers running with no sound.
                            if (audioPlayback.Play() == false)
                            {
                                this.StopAudio();
                            }

                        }
                        catch (IOException ex)
                        {
                            // A stream read failure is only logged; playback stays stopped and the
                            // next timer tick may try again.
                            Logger.Warning(ex, LOGGER_CATEGORY_ERROR, "Error reading audio stream");
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Handles the play button for three states: already running (ignored), fully stopped
        /// (restart from the selected snippet or from the beginning) and paused (resume from the
        /// current position).
        /// </summary>
        private void graphAudioSnippets_PlayAudioClicked()
        {
            try
            {
                //We have to re-click play if we've previously clicked so just make sure
                audioPaused = false;
                // A running position timer means playback is already under way, so a repeated
                // click has no effect.
                if (audioPlayTimer.Enabled)
                    return;

                if (audioStop)
                {
                    if (this.graphAudioSnippets.SelectedSnippetIndex == -1)
                    {
                        startPlayTime = DateTime.Now;
                        position = new TimeSpan(0); // start from beginning if no snippet selected
                    }
                    else
                    {
                        // Starting from a selected snippet puts the play clock at that snippet's
                        // start, measured from the measurement start.
                        this.position = this.Snippets[this.graphAudioSnippets.SelectedSnippetIndex].StartTime.Subtract(this.Measurement.StartTime);
                        this.startPlayTime = DateTime.Now.Subtract(this.position);
                    }
                }
                else
                {
                    // Resuming from pause: rebasing on the stored position makes the clock
                    // continue where it stopped rather than counting the paused time.
                    this.startPlayTime = DateTime.Now.Subtract(this.position);
                    this.audioPlayTimer.Start();
                    this.audioUiPlayTimer.Start();

                    if (audioPlayback.AudioState() == PlaybackState.Paused && (audioPlayback.Play() == false))
                    {
                        this.StopAudio();
                        return;
                    }
                }
                // Clearing audioStop here is what lets the timer handlers reschedule themselves.
                this.audioStop = false;

                // Stale jump requests are discarded so the first timer tick does not jump away
                // from the chosen start point.
                this.graphAudioSnippets.JumpTime = new DateTime();
                this.graphAudioSnippets2.JumpTime = new DateTime();
                this.graphAudioSnippets3.JumpTime = new DateTime();
                this.graphAudioSnippets.Running = true;
                this.graphAudioSnippets2.Running = true;
                this.graphAudioSnippets3.Running = true;

                // Stopping before starting restarts the position timer's interval so its first
                // tick comes a full interval after the click.
                this.audioPlayTimer.Stop();

                this.graphMainTimeHistory.SelectedSnippet = this.lastSelectedSnippet;
                this.audioPlayTimer.Start();
                this.audioUiPlayTimer.Start();
            }
            catch (NullReferenceException e)
            {
                return;
            }
        }

        /// <summary>
        /// Runs on a System.Timers thread; the timer is stopped on entry and restarted only at the
        /// end, so ticks never overlap and the loop ends once playback stops or is paused.
        /// </summary>
        private void audioPlayTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (audioPlayTimer == null)
                return;

            audioPlayTimer.Stop();
            if (this.audioPaused)
                return;
            

            // Octave scrolling is switched off on every tick; the UI timer switches it back on
            // when the octave or 3D tab is visible.
            this.octavePlayAudio = false;

            try
            {
                if (audioPlayback.AudioState() != PlaybackState.Paused)
                {
                    this.position = DateTime.Now.Subtract(this.startPlayTime);
                }

                // Jump reads and writes the graph controls, so it is marshalled to the UI thread;
                // position is recomputed afterwards because Jump may have rebased startPlayTime.
                this.Dispatcher.Invoke(() =>
                {
                    Jump();
                    this.position = DateTime.Now.Subtract(this.startPlayTime);
                });

                // A zero position puts all play markers at the measurement start.
                if (this.position == new TimeSpan(0))
                {
                    this.graphMainTimeHistory.PlayMarker = this.measurement.StartTime;
                    this.graphAudioSnippets.PlayMarker = this.measurement.StartTime;
                    this.graphAudioSnippets2.PlayMarker = this.measurement.StartTime;
                    this.graphAudioSnippets3.PlayMarker = this.measurement.StartTime;
                }
                else
                {
                    if (audioPlayback.AudioState() != PlaybackState.Paused)
                    {
                        // The main time history marker moves only once that graph's data has been
                        // loaded.
                        if (timeHistoryLoaded)
                            this.graphMainTimeHistory.PlayMarker = this.measurement.StartTime.AddSeconds(position.TotalSeconds);
                        this.graphAudioSnippets.PlayMarker = this.measurement.StartTime.AddSeconds(position.TotalSeconds);
                        this.graphAudioSnippets2.PlayMarker = this.measurement.StartTime.AddSeconds(position.TotalSeconds);
                        this.graphAudioSnippets3.PlayMarker = this.measurement.StartTime.AddSeconds(position.TotalSeconds);
                    }
                }

                this.Dispatcher.Invoke(() =>
                {
                    // UpdateAudioPlaying returns false once playback has reached the end or has no
                    // player, which ends the tick loop; audioStop also stops it after a stop
                    // click.
                    if (this.UpdateAudioPlaying() && !audioStop)
                        audioPlayTimer.Start();

                });

            }
            catch (NullReferenceException ex)
            {
                return;
            }
        }

        /// <summary>
        /// Keeps the visible octave or 3D tab scrolled to the play position; it stops itself on
        /// each tick and is restarted at the end unless playback was stopped, and it stays stopped
        /// while paused.
        /// </summary>
        private void UiUpdateTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (audioUiPlayTimer == null)
                return;

            try
            {
                audioUiPlayTimer.Stop();

                if (this.audioPaused)
                    return;
            

                object tab = null;

                //Get the current GUI tab the user is viewing
                this.Dispatcher.Invoke(() => { tab = this.tabMain.SelectedItem; });

                // Check the tab is the Octave graph, and that it has been loaded before
                if (tab == this.tabOctave)
                {
                    
                    if (this.octaveTHLoaded)
                    {
                        this.octavePlayAudio = true;
                        // Only the octave tab, and only once its time history has loaded, follows
                        // the play position, which is passed in seconds from the measurement
                        // start.
                        this.SetOctavePosition(this.position.TotalSeconds);

                    }
                }
                else if (tab == this.tab3D)
                {
                    if (this.ss3dLoaded)
                    {
                        this.octavePlayAudio = true;

                        var newTime = this.measurement.StartTime.AddSeconds(this.position.TotalSeconds);

                        // The 3D view is scrolled to a zero-width window, with start and end both
                        // at the current play time.
                        this.o3d.Scroll(newTime, newTime);
                    }
                }

                if (!audioStop)
                {
                    try
                    {
                        audioUiPlayTimer.Start();
                    }
                    catch(ObjectDisposedException dex)
                    {
                        // The timer may have been disposed between the stop check and the restart;
                        // in that case the loop simply ends.
                        return;
                    }
                    
                }
            }
            catch (NullReferenceException ex)
            {
                return;
            }
        }

        /// <summary>
        /// Returns false to end the position-timer loop (no player, or the clock has passed the
        /// measurement end, which also triggers StopAudio); otherwise returns true, and when
        /// nothing is playing it starts the downloaded snippet that strictly contains the current
        /// time.
        /// </summary>
        bool UpdateAudioPlaying()
        {
            if (audioPlayback == null)
            {
                return false;
            }

            if (audioPlayback.AudioState() == PlaybackState.Stopped)
            {
                //Check if audio is at the end.. so stop it
                if ((this.measurement.StartTime.AddSeconds(position.TotalSeconds).Ticks > this.measurement.EndTime.Ticks))
                {
                    this.StopAudio();
                    return false;
                }

                //Check if a snippet needs to be played
                for (int i = 0; i < this.snippets.Count(); i++)
                {
                    // Snippets not yet downloaded are skipped, so the clock keeps running silently
                    // through them as it does through gaps between snippets.
                    if ((this.snippets[i].StartTime.Ticks < this.measurement.StartTime.AddSeconds(position.TotalSeconds).Ticks)
                        && (this.snippets[i].EndTime.Ticks > this.measurement.StartTime.AddSeconds(position.TotalSeconds).Ticks)
                        && this.snippets[i].IsDownloaded)
                    {
                        this.graphAudioSnippets.SelectedSnippetIndex = i;
                        this.graphAudioSnippets2.SelectedSnippetIndex = i;
                        this.graphAudioSnippets3.SelectedSnippetIndex = i;
                        this.PlayAudio(this.graphAudioSnippets.SelectedSnippetIndex);
                        return true;
                    }
                }
            }

            // Returning true while stopped in a gap keeps the timer ticking until the clock
            // reaches the next snippet or the end.
            return true;
        }

        private void graphAudioSnippets_ZoomPanChanged(object sender, EventArgs e)
        {
            // Mirrors the first snippet graph's visible range onto the main time history graph.
            this.graphMainTimeHistory.Shift(this.graphAudioSnippets.ViewStartTime, this.graphAudioSnippets.ViewEndTime, false);
        }

        private void graphAudioSnippets2_ZoomPanChanged(object sender, EventArgs e)
        {
            // View times are converted to octave scrollbar units as seconds from the measurement
            // start times octaveSampleRate, truncated; e.g. 2.5 s with a rate of 8 gives 20.
            int start = (int)((this.graphAudioSnippets2.ViewStartTime.Subtract(this.measurement.StartTime).TotalSeconds) * this.octaveSampleRate);
            int end = (int)((this.graphAudioSnippets2.ViewEndTime.Subtract(this.measurement.StartTime).TotalSeconds) * this.octaveSampleRate);

            // SelectionStart is set to 0 before the end is assigned, so start never exceeds end
            // while the new range is being applied.
            this.scrlOctaveTime.SelectionStart = 0;
            this.scrlOctaveTime.SelectionEnd = end;
            this.scrlOctaveTime.SelectionStart   = start;

            
        }

        private void graphAudioSnippets3_ZoomPanChanged(object sender, EventArgs e)
        {
            // Scrolls the 3D view to the third snippet graph's visible range.
            this.o3d.Scroll(this.graphAudioSnippets3.ViewStartTime, this.graphAudioSnippets3.ViewEndTime);
        }
        #endregion

        /// <summary>
        /// Resets playback fully: timer, player and audio manager are shut down, markers and
        /// selections are cleared, and the flags are set so the next play click starts from the
        /// beginning.
        /// </summary>
        internal void StopAudio()
        {
            try
            {
                // Only the position timer is stopped here; the UI timer ends itself on its next
                // tick because audioStop is set below.
                this.audioPlayTimer.Stop();

                if (this.audioPlayback != null)
                    this.audioPlayback.Stop();

                // The player is disposed and the manager closed, so PlayAudio has to load the
                // stream again on the next play.
                this.audioPlayback?.Dispose();
                this.audioManager?.Close();
                this.graphAudioSnippets.PlayMarker = DateTime.MinValue;
                this.graphAudioSnippets2.PlayMarker = DateTime.MinValue;
                this.graphAudioSnippets3.PlayMarker = DateTime.MinValue;
                this.graphMainTimeHistory.PlayMarker = DateTime.MinValue;

                // Zeroing position and restoring the full measurement range on the snippet graphs
                // returns the views to their initial state.
                position = new TimeSpan(0);
                this.graphAudioSnippets.DataTimeSet(this.measurement.StartTime, this.measurement.EndTime);
                this.graphAudioSnippets2.DataTimeSet(this.measurement.StartTime, this.measurement.EndTime);
                this.graphAudioSnippets3.DataTimeSet(this.measurement.StartTime, this.measurement.EndTime);
                this.graphAudioSnippets.Running = false;
                this.graphAudioSnippets2.Running = false;
                this.graphAudioSnippets3.Running = false;

                if (octaveTHLoaded)
                {
                    try
                    {
                        // Redraws the octave time history for the current scrollbar selection;
                        // index and argument range errors from that redraw are ignored so the rest
                        // of the reset still happens.
                        this.RefreshOctaveTimeHistory((int)scrlOctaveTime.SelectionStart, (int)scrlOctaveTime.SelectionEnd, this.radOctave11.IsChecked.Value);
                    }
                    catch (IndexOutOfRangeException e)
                    {

                    }
                    catch (ArgumentOutOfRangeException e)
                    {

                    }
                    
                }
                else if (octaveLoaded)
                {
                    this.ReloadOctaveView();
                }



                // With audioStop true and every selection at -1,
                // graphAudioSnippets_PlayAudioClicked restarts from position zero.
                audioStop = true;
                audioPaused = false;

                this.graphAudioSnippets.SelectedSnippetIndex = -1;
                this.graphAudioSnippets2.SelectedSnippetIndex = -1;
                this.graphAudioSnippets3.SelectedSnippetIndex = -1;
            }
            catch (NullReferenceException e)
            {
                return;
            }
        }

        private void graphAudioSnippets_StopAudioClicked()
        {
            this.StopAudio();
        }

        /// <summary>
        /// Pauses the player and the position timer; audioPaused also makes the UI timer stop on
        /// its next tick, and a later play click resumes through the paused branch.
        /// </summary>
        private void graphAudioSnippets_PauseAudioClicked()
        {
            this.audioPlayback?.Pause();
            this.audioPlayTimer.Stop();
            this.audioPaused = true;

            // The octave view is redrawn at its current selection so it no longer follows the play
            // position.
            if (octaveTHLoaded)
            {
                try
                {
                    this.RefreshOctaveTimeHistory((int)scrlOctaveTime.SelectionStart, (int)scrlOctaveTime.SelectionEnd, this.radOctave11.IsChecked.Value);
                }
                catch (IndexOutOfRangeException e)
                {

                }

            }
            else if (octaveLoaded)
            {
                this.ReloadOctaveView();
            }
        }

        /// <summary>
        /// Applies the new volume to the player and mirrors it on all three graphs; with no player
        /// the null exception is swallowed and the graphs are not updated.
        /// </summary>
        private void graphAudioSnippets_VolChanged(int i)
        {
            try
            {
                this.audioPlayback.Volume = i;
                this.graphAudioSnippets.SetVol(i);
                this.graphAudioSnippets2.SetVol(i);
                this.graphAudioSnippets3.SetVol(i);
            }
            catch (NullReferenceException e)
            {
                return;
            }
        }

        /// <summary>
        /// Selects the clicked snippet on all three graphs using the first index whose entry
        /// compares equal with ==; an unknown snippet leaves the selection unchanged.
        /// </summary>
        private void graphAudioSnippets_SnippetClicked(AudioSnippet snippet)
        {
            for (var i = 0; i < this.snippets.Count(); i++)
            {
                if (this.snippets[i] == snippet)
                {
                    this.graphAudioSnippets.SelectedSnippetIndex = i;
                    this.graphAudioSnippets2.SelectedSnippetIndex = i;
                    this.graphAudioSnippets3.SelectedSnippetIndex = i;
                    break;
                }
            }
        }

        /// <summary>
        /// Copies the mouse-pan state to all three snippet graphs so they pan together.
        /// </summary>
        private void graphAudioSnippets_Pan(bool panning)
        {
            this.graphAudioSnippets.MousePan = panning;
            this.graphAudioSnippets2.MousePan = panning;
            this.graphAudioSnippets3.MousePan = panning;
        }

        private void mnuViewMeasInstrument_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.mainWindow.ShowInstrumentMeasurements(this.Measurement.Instrument);
        }

        /// <summary>
        /// Sends the measurement's voice tag for cloud speech recognition and fills the notes box
        /// with the first transcript, keeping the rest as alternatives for the arrow buttons.
        /// </summary>
        private async void mnuSpeechRecognition_Click(object sender, RoutedEventArgs e)
        {
            // Without a cloud account the settings dialog is shown modally; if the user still has
            // none afterwards, recognition is abandoned.
            if (this.core.CloudAccount == null)
            {
                OptimusCloudSettings o = new OptimusCloudSettings(this.core);
                o.ShowDialog();

                if (this.core.CloudAccount == null)
                    return;
            }

            if (this.measurement.HasVoiceTag)
            {
                if (await this.core.CloudAccount.CheckAndRefreshToken() == false)
                {
                    return;
                }

                this.btnSpeechRecognition.Visibility = Visibility.Hidden;

                this.radBusyIndicator.IsBusy = true;
                radBusyIndicator.BusyContent = SolvoZo.Goldfish.Languages.Language.Recognising;
                

                // The notes style is removed while recognition runs and restored once it finishes.
                var notesStyle = txtNotes.Style;
                txtNotes.Style = null;

                var byteData = this.measurement.LoadVoiceTag(connection, out string voiceTag);
                int sampleRate = 48000;

                // Audio is assumed to be 48000 Hz unless the tag name contains "VT16000", in which
                // case 16000 Hz is used.
                if (voiceTag!= null && voiceTag.Contains("VT16000"))
                    sampleRate = 16000;

                // Requests LINEAR16 audio in the current UI culture with up to five alternatives.
                RecognitionConfig config = new RecognitionConfig { Encoding = "LINEAR16", SampleRate = sampleRate, CultureInfo = CultureInfo.CurrentUICulture.Name, MaxAlternatives = 5 };
                SpeechResult speech = await SpeechClient.Recognise(config, byteData, this.core.CloudAccount.Id.ToString(), this.core.CloudAccount.Token.AccessToken);
                // Alternatives from every result are flattened into one list in order; a null
                // response or null results list leaves lstResults null.
                var lstResults = speech?.results?.SelectMany(r => r.alternatives).Select(a => new { Text = a.transcript }).ToList();
                if (lstResults != null)
                {
                    this.lstSpeechResults = new List<string>();
                    this.speechAlternative = 0;

                    foreach (var r in lstResults)
                    {
                        this.lstSpeechResults.Add(r.Text); 
                    }
                    // An empty alternatives list leaves the notes text unchanged.
                    if (lstSpeechResults.Count > 0)
                        this.txtNotes.Text = this.lstSpeechResults.ElementAt(speechAlternative);

                    
                    // The right arrow only appears when there is a second alternative to move to.
                    if (this.lstSpeechResults.Count > 1)
                        this.btnNotesRight.Visibility = Visibility.Visible;
                }
                else
                {
                    radBusyIndicator.BusyContent = SolvoZo.Goldfish.Languages.Language.NoSpeechDetected;
                    // The "no speech detected" message stays on the busy indicator for 2.5 seconds
                    // before it is hidden.
                    await Task.Delay(2500);
                }
                
                this.txtNotes.Style = notesStyle;
                this.radBusyIndicator.IsBusy = false;
            }
        }

        /// <summary>
        /// Moves to the next alternative and disables the right arrow on reaching the last one;
        /// e.g. with three alternatives, index 1 → 2 disables it.
        /// </summary>
        private void btnNotesRight_Click(object sender, RoutedEventArgs e)
        {
            if (this.speechAlternative < this.lstSpeechResults.Count - 1)
            {
                this.speechAlternative++;
                this.txtNotes.Text = this.lstSpeechResults.ElementAt(this.speechAlternative);
                this.btnNotesLeft.Visibility = Visibility.Visible;
                this.btnNotesRight.Visibility = Visibility.Visible;
                this.btnNotesRight.IsEnabled = true;
                this.btnNotesLeft.IsEnabled = true;

                if (this.speechAlternative == this.lstSpeechResults.Count - 1)
                    this.btnNotesRight.IsEnabled = false;
            }
            else
                this.btnNotesRight.IsEnabled = false;
            
        }

        /// <summary>
        /// Moves to the previous alternative and disables the left arrow on reaching index 0.
        /// </summary>
        private void btnNotesLeft_Click(object sender, RoutedEventArgs e)
        {
            if (this.speechAlternative > 0)
            {
                this.speechAlternative--;
                this.txtNotes.Text = this.lstSpeechResults.ElementAt(this.speechAlternative);
                this.btnNotesLeft.Visibility = Visibility.Visible;
                this.btnNotesRight.Visibility = Visibility.Visible;
                this.btnNotesRight.IsEnabled = true;
                this.btnNotesLeft.IsEnabled = true;

                if (this.speechAlternative == 0)
                    this.btnNotesLeft.IsEnabled = false;
            }
            else
                this.btnNotesLeft.IsEnabled = false;
        }

        /// <summary>
        /// Shows the arrows again on focus only when several alternatives exist, and only in a
        /// direction that still has one.
        /// </summary>
        private void txtNotes_GotFocus(object sender, RoutedEventArgs e)
        {
            if (this.lstSpeechResults == null)
                return;

            if (this.lstSpeechResults.Count > 1)
            {
                if (this.speechAlternative > 0)
                    this.btnNotesLeft.Visibility = Visibility.Visible;

                if (this.speechAlternative < this.lstSpeechResults.Count - 1)
                    this.btnNotesRight.Visibility = Visibility.Visible;
            }
        }

        private void mnuRemoveVoiceTag_Click(object sender, RoutedEventArgs e)
        {
            // The database connection is disposed as soon as the voice tag has been removed.
            using (var connection = this.core.MainDatabase)
                this.measurement.RemoveVoiceTag(connection);

            this.btnVoiceTag.Visibility = Visibility.Hidden;
        }

        private void txtTime_GotFocus(object sender, RoutedEventArgs e)
        {
            // Toggling IsEnabled off and on takes away the keyboard focus the box has just
            // received while leaving it enabled.
            txtTime.IsEnabled = false;
            txtTime.IsEnabled = true;
        }

        private void mnuHmlSnrCalc_Click(object sender, RoutedEventArgs e)
        {
            // Opens the calculator as a non-modal window for the current measurement.
            HmlSnrCalculator calc = new HmlSnrCalculator(this.measurement);
            calc.Show();
        }
    }
}
