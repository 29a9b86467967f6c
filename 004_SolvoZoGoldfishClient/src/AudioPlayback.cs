/*
 * Plays a GFWaveStream through an NAudio WaveOut player. The player is kept for the output device,
 * and each fresh start wraps the wave in a new AmplifyPlaybackStream. The constructors and
 * SetDetails store the wave and work out its length in seconds from byte length over byte rate.
 * SetDetails also disposes the old wave and player and builds a new player. Play resumes a paused
 * player or builds a new gain stage, whose scale factor comes from core.SpeakerCalibration when
 * set and from the Volume decibel value otherwise. A start position of at least one second, set
 * beforehand, is applied on the next fresh start and then cleared.
 */
using System;
using SolvoZo.Betta.Audio;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.GFData;
using NAudio.Wave;
using SolvoZo.SMS.Error;
using SolvoZo.Goldfish.Data;

namespace SolvoZo.Goldfish.Client
{
    /// <summary>
    /// Owns the current wave, the player and the gain stream, and disposes all three through Stop,
    /// CleanUpCurrent and Dispose.
    /// </summary>
    class AudioPlayback : IDisposable
    {
        private const string LOGGER_CATEGORY_ERROR = "Error.AudioPlayback";

        private GoldfishCore core;
        private IWavePlayer wavePlayer;
        private GFWaveStream wave;
        private NAudio.Wave.WaveStream stream;

        private int bitsPerSample;
        private int sampleRate;
        private double lengthSeconds;

        private int volume;

        /// <summary>
        /// A value of -1 means no start position is pending for the next Play.
        /// </summary>
        private double startPos = -1;

        /// <summary>
        /// Builds a WaveOut that uses a window callback and 500 ms latency, on core.AudioDevice
        /// when one is set. If creation throws, the error is logged and a message is shown, and
        /// wavePlayer stays null.
        /// </summary>
        public AudioPlayback(GoldfishCore core)
        {
            this.core = core;
            try
            {
                WaveOut waveOut = new WaveOut(WaveCallbackInfo.NewWindow());
                if (core.AudioDevice.HasValue)
                    waveOut.DeviceNumber = core.AudioDevice.Value;
                waveOut.DesiredLatency = 500;
                wavePlayer = waveOut;
                wavePlayer.PlaybackStopped += wavePlayer_PlaybackStopped;
            }
            catch (Exception err)
            {
                Logger.Warning(err, LOGGER_CATEGORY_ERROR, "Audio create error", "");
                try
                {
                    System.Windows.Forms.MessageBox.Show("Audio playback not supported by your sound card.");
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Length is derived as bytes over byte rate, e.g. 882000 bytes at 88200 bytes per second
        /// gives 10.0 seconds.
        /// </summary>
        public AudioPlayback(GFWaveStream audio, GoldfishCore core) : this(core)
        {
            this.wave = audio;

            bitsPerSample = wave.BitsPerSample;
            sampleRate = wave.SampleRate;
            lengthSeconds = (double)wave.Length / wave.ByteRate;
        }

        public void SetDetails(GFWaveStream audio)
        {
            // Stopping and rebuilding the player first means the next Play starts from stopped and
            // wraps the new wave, rather than resuming the old one.
            CleanUpCurrent();

            this.wave = audio;

            bitsPerSample = wave.BitsPerSample;
            sampleRate = wave.SampleRate;
            lengthSeconds = (double)wave.Length / wave.ByteRate;
        }

        private void CleanUpCurrent()
        {
            Stop();
            if (wave != null)
            {
                wave.Dispose();
            }
            try
            {
                if (wavePlayer != null)
                    wavePlayer.Dispose();
            }
            catch (Exception) { }

            // Rebuilds the player with the same settings as the constructor; a failure here is
            // only logged, with no message to the user.
            try
            {
                WaveOut waveOut = new WaveOut(WaveCallbackInfo.NewWindow());
                if (core.AudioDevice.HasValue)
                    waveOut.DeviceNumber = core.AudioDevice.Value;
                waveOut.DesiredLatency = 500;
                wavePlayer = waveOut;
                wavePlayer.PlaybackStopped += wavePlayer_PlaybackStopped;
            }
            catch (Exception err)
            {
                Logger.Warning(err, LOGGER_CATEGORY_ERROR, "Audio create error", "");
            }
        }

        /// <summary>
        /// Volume is in decibels and is turned into a linear factor of 10^(dB/20), e.g. 20 gives 10
        /// and 6 gives about 2.0. It changes a running gain stream at once, and otherwise waits for
        /// the next Play.
        /// </summary>
        public int Volume
        {
            get
            {
                return volume;
            }
            set
            {
                volume = value;
                if (wave != null)
                {
                    if (stream is AmplifyPlaybackStream)
                        ((AmplifyPlaybackStream)stream).ScaleFactor = (float)Math.Pow(10d, volume / 20f);
                }
            }
        }

        /// <summary>
        /// Disposes the gain stream whenever the player stops, whether it reached the end or Stop
        /// was called.
        /// </summary>
        private void wavePlayer_PlaybackStopped(object sender, StoppedEventArgs e)
        {
            stream.Dispose();
        }

        /// <summary>
        /// Returns true when already playing, when resumed from pause, or after a fresh start. It
        /// returns false only after an exception, which is logged and shown to the user.
        /// </summary>
        public bool Play()
        {
            try
            {
                if (wavePlayer.PlaybackState == PlaybackState.Playing)
                {
                    return true;
                }
                else if (wavePlayer.PlaybackState == PlaybackState.Paused)
                {
                    wavePlayer.Play();
                    return true;
                }
                else
                {
                    // Stop disposes any earlier gain stream before a new one replaces it.
                    Stop();
                    this.stream = new AmplifyPlaybackStream(wave);

                    if (core.SpeakerCalibration != null)
                    {
                        double levelAtDevice = 74.2 + 59.05 + wave.Calibration.micSensitivity - (2.0 * (10.0 * Math.Log10(wave.Calibration.calGain)));
                        double levelAtDevicePa = Math.Pow(10, levelAtDevice / 20.0);

                        double fullScaleSPL;
                        // For 32-bit audio full scale is that linear level itself; for other
                        // depths it is 1/128 of it.
                        if (wave.BitsPerSample == 32)
                        {
                            fullScaleSPL = levelAtDevicePa;
                        }
                        else
                        {
                            fullScaleSPL = levelAtDevicePa * (1.0 / 128.0);
                        }

                        double amplifyFactor = 1.0;

                        // The factor is the largest sample value (int.MaxValue for 32-bit,
                        // short.MaxValue otherwise) times the speaker calibration, over full
                        // scale. On this path Volume is ignored.
                        if (wave.BitsPerSample == 32)
                        {
                            amplifyFactor = (float)int.MaxValue * core.SpeakerCalibration.Value / fullScaleSPL;
                        }
                        else
                        {
                            amplifyFactor = (float)short.MaxValue * core.SpeakerCalibration.Value / fullScaleSPL;
                        }

                        ((AmplifyPlaybackStream)stream).ScaleFactor = (float)amplifyFactor;
                    }
                    else
                    {
                        ((AmplifyPlaybackStream)stream).ScaleFactor = (float)Math.Pow(10d, volume / 20f);
                    }

                    // The pending start is cut to whole seconds and moved one second earlier, e.g.
                    // 12.7 starts at 11 s. A value between 0 and 1 is not applied and stays
                    // pending.
                    if (startPos != -1)
                    {
                        if (startPos >= 1)
                        {                            
                            stream.CurrentTime = TimeSpan.FromSeconds((int)startPos - 1);
                            startPos = -1;
                        }
                    }
                    
                    // The player must be initialised with the new stream before Play.
                    wavePlayer.Init(stream);
                    wavePlayer.Play();
                }
            }
            catch (Exception err)
            {
                Logger.Warning(err, LOGGER_CATEGORY_ERROR, "Audio playback error", "");
                try
                {
                    System.Windows.Forms.MessageBox.Show("Audio playback not supported by your sound card.");
                }
                catch (Exception) { }
                return false;
            }
            return true;
        }

        public void Pause()
        {
            wavePlayer.Pause();
        }

        public void Stop()
        {
            if (wavePlayer != null)
                wavePlayer.Stop();
            if (stream != null)
                stream.Dispose();
        }

        /// <summary>
        /// Reads -1 while stopped. The setter ignores zero, negative and infinite values, and seeks
        /// to whole seconds rounded away from zero, e.g. 2.5 seeks to 3 s.
        /// </summary>
        public double Position
        {
            get
            {
                if (wavePlayer.PlaybackState != PlaybackState.Stopped)
                {
                    return stream.CurrentTime.TotalSeconds;
                }
                return -1;
            }
            set
            {
                if (wavePlayer.PlaybackState != PlaybackState.Stopped && value > 0 && !double.IsInfinity(value) && value != double.NaN)
                {
                    stream.CurrentTime = new TimeSpan(0, 0, (int)Math.Round(value, 0, MidpointRounding.AwayFromZero));
                }
            }
        }

        /// <summary>
        /// Write-only; it is used only by the next fresh start in Play.
        /// </summary>
        public double StartPosition
        {
            set
            {
                startPos = value;
            }
        }

        /// <summary>
        /// Unlike Position, this reads the gain stream even after playback has stopped, and returns
        /// -1 only if no stream has been created yet.
        /// </summary>
        public double LastPosition
        {
            get
            {
                if (stream == null)
                {
                    return -1;
                }
                else
                {
                    return stream.CurrentTime.TotalSeconds;
                }
            }
        }

        public double Length
        {
            get
            {
                return lengthSeconds;
            }
        }

        public void Dispose()
        {
            Stop();
            if (wave != null)
            {
                wave.Dispose();
            }
            try
            {
                if (wavePlayer != null)
                    wavePlayer.Dispose();
            }
            catch (Exception err)
            {
                Logger.Warning(err, LOGGER_CATEGORY_ERROR, "Audio dispose error", "");
            }
        }

        /// <summary>
        /// Reports Stopped when no player could be created.
        /// </summary>
        public PlaybackState AudioState()
        {
            if (wavePlayer != null)
            {
                return wavePlayer.PlaybackState;
            }
            else
            {
                return PlaybackState.Stopped;
            }
        }

        public static int GetMaxVolume(GFWaveStream audio)
        {
            // we dont get sub 0dBFS content so reduce the range of options so less chance of clipping
            if (audio.BitsPerSample == 32)
            {
                return 30;
            }
            else
            {
                return 10;
            }            
        }

        /// <summary>
        /// Same depth rule as the GFWaveStream overload, applied to an AudioSnippet.
        /// </summary>
        public static int GetMaxVolume(AudioSnippet audio)
        {
            // we dont get sub 0dBFS content so reduce the range of options so less chance of clipping
            if (audio.BitsPerSample == 32)
            {
                return 30;
            }
            else
            {
                return 10;
            }
        }
    }
}
