/*
 * Loads an instrument's settings, lets the user walk through setup pages, and writes the edited
 * values back. The settings hex string is turned into a byte array and parsed as a SettingsStream
 * of chunks keyed by short names. Values from those chunks are copied into one WizardData object,
 * and every page receives that same object. The frame's Navigated handler loads each page in turn
 * to build the navigation history, then steps back to the first page. SaveClose copies WizardData
 * back into the chunks, flushes them into the same byte array and sends it to the instrument as
 * hex; Skip only clears the first-run flag before saving.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using SolvoZo.Betta.Audio;
using SolvoZo.Betta.Extra;
using SolvoZo.Betta.GFData;
using SolvoZo.Betta.Instrument;
using SolvoZo.Goldfish.Client.Firmware;
using SolvoZo.Goldfish.Languages;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.SMS.Error;
using SolvoZo.Squid.Languages;


namespace SolvoZo.Goldfish.Client.NewInstrumentWizard
{
	/// <summary>
	/// Interaction logic for NewInstrumentWizard.xaml
	/// </summary>
	public partial class NewInstrumentWizard : Window
	{
		/// <summary>
		/// Chosen in the constructor from the prefix of the sys chunk's type name; it picks the
		/// measurement-options page and decides whether that page is skipped.
		/// </summary>
		public enum OptimusType
		{
			Yellow,
			Red,
			Green,
			Trojan,
			Special,
			NoiseNuisanceRecorder
		}
		/// <summary>
		/// One shared instance is filled by the constructor, edited by every page and read back by
		/// SaveClose, so pages must write into it rather than into copies.
		/// </summary>
		public class WizardData
		{
			//Instrument Info
			public OptimusType type;
			/// <summary>
			/// The has* capability flags come from the cap chunk and stay false when that chunk is
			/// absent.
			/// </summary>
			public bool hasTimer;
			public bool hasStorage;
			public bool hasVoiceTag;
			public bool hasIntegrating;
			public bool hasTrojanPreTrigger;
			public bool hasTrojanPostTrigger;
			public bool hasTrojanMaxAudio;
			public bool isTrojanLite;
			//Culture Info
			public SolvoZo.Betta.GFData.InstrumentLanguage lang;
			public DateFormat date;
			public TimeFormat time;
			//Screen Options (Task 9852)
			public int level1;
			public int level2;
			public int screenBrightness;
			public int screenDim;
			//Meas Options
			public QuickSetting quickset;
			public float storage;
			public bool voiceTag;
			public uint trojanPreTrigger;
			public uint trojanPostTrigger;
			public uint trojanMaxAudio;
			public bool useTriggers;
			/// <summary>
			/// Set only when et1 holds exactly one rule and tgr's first rule is a
			/// LevelOverThreshold rule on FullLeqA10MS with direction Over or Out; SaveClose
			/// rewrites the trigger only when this is true.
			/// </summary>
			public bool hasDefaultTrigger;	//true, if the instrument's triggers look like simple triggers
			public float triggerLevel;
			/// <summary>
			/// Held in seconds: 300, 900, 1800 or 3600, or 0 for any other interval.
			/// </summary>
			public uint repeatTimer;
			//Description
			public string description;
		}

		List<Page> pages;
		/// <summary>
		/// Index of the page the Navigated handler loads next; -1 once every page has been loaded.
		/// </summary>
		int loadPage;
		WizardData data;

		SLM instrument;
		byte[] settingsData;
		SettingsStream settings;

		/// <summary>
		/// Instruments that currently have an open wizard; entries are added in ShowWizard and
		/// removed in Window_Closing.
		/// </summary>
		static List<SLM> openInstruments = new List<SLM>();

		public static void ShowWizard(SLM instrument)
		{
			// Does nothing while a firmware update runs or while a wizard is already open for this
			// instrument.
			if ((!UpdateFirmware.UpdateInProgress) && !openInstruments.Contains(instrument))
			{
				openInstruments.Add(instrument);
				NewInstrumentWizard wizard = new NewInstrumentWizard(instrument);
				wizard.Show();
			}
		}

		public NewInstrumentWizard(SLM instrument)
		{
			InitializeComponent();

			this.instrument= instrument;

			data = new WizardData();
			instrument.Disconnected += instrument_Disconnected;

			//load the instrument settings
			settingsData = Converter.HexToBytes(instrument.GetSettings("setting"));
			// The stream wraps settingsData itself, so changes reach the instrument only after a
			// flush writes them into that array and the array is converted back to hex.
			settings= new SettingsStream(new MemoryStream(settingsData));

			if (settings.Chunks.ContainsKey("rec"))
			{
				RecAChunk chunk = (RecAChunk)settings.Chunks["rec"];
				data.storage= chunk.StorageInterval;
			}
			if (settings.Chunks.ContainsKey("usr"))
			{
				UsrAChunk chunk= (UsrAChunk)settings.Chunks["usr"];
				data.voiceTag= chunk.VoiceTagOn;
			}

			// Each type test is separate, so a chunk that matches more than one test fills every
			// matching field.
			if (settings.Chunks.ContainsKey("Usr"))
			{
				if (settings.Chunks["Usr"] is UsrCChunk)
				{
					UsrCChunk chunk= (UsrCChunk)settings.Chunks["Usr"];
					data.trojanMaxAudio=chunk.maxAudioLength;
					data.hasTrojanMaxAudio=true;
				}
				if (settings.Chunks["Usr"] is UsrDChunk)
				{
					UsrDChunk chunk= (UsrDChunk)settings.Chunks["Usr"];
					data.trojanPreTrigger=chunk.preTriggerBufferSize;
					data.hasTrojanPreTrigger=true;
				}
				if (settings.Chunks["Usr"] is UsrEChunk)
				{
					UsrEChunk chunk= (UsrEChunk)settings.Chunks["Usr"];
					data.trojanPostTrigger=chunk.postTriggerBufferSize;
					data.hasTrojanPostTrigger=true;
				}
			}

			if (settings.Chunks.ContainsKey("gui"))
			{
				GuiAChunk chunk= (GuiAChunk)settings.Chunks["gui"];
				data.lang= chunk.language;
				data.date= chunk.dateFormat;
				data.time= chunk.timeFormat;
				data.screenBrightness= chunk.fullBrightness;
				data.level1= chunk.actionLevel1;
				data.level2= chunk.actionLevel2;
				data.screenDim= chunk.screenDimTime;
			}

			// Without a sys chunk, type keeps its default value, Yellow.
			if (settings.Chunks.ContainsKey("sys"))
			{
				SysAChunk chunk= (SysAChunk)settings.Chunks["sys"];
				data.description= chunk.description;
				if (chunk.typeName.StartsWith("CR:15"))
				{
					data.type= OptimusType.Yellow;
				}
				else if (chunk.typeName.StartsWith("CR:16"))
				{
					data.type= OptimusType.Red;
				}
				else if (chunk.typeName.StartsWith("CR:17"))
				{
					data.type= OptimusType.Green;
				}
				else if (chunk.typeName.StartsWith("CR:199"))
				{
					data.type= OptimusType.Trojan;
                }
                else if (chunk.typeName.StartsWith("NNR"))
                {
                    data.type = OptimusType.NoiseNuisanceRecorder;
                }
                else
				{
					data.type= OptimusType.Special;
				}
			}
			if (settings.Chunks.ContainsKey("iti"))
			{
				ItIAChunk chunk= (ItIAChunk)settings.Chunks["iti"];
				data.quickset= chunk.quickSetting;
			}
			// Maps the interval to seconds, for example FifteenMinutes gives 900.
			if (settings.Chunks.ContainsKey("tmr"))
			{
				TmrAChunk chunk= (TmrAChunk)settings.Chunks["tmr"];
				switch (chunk.Interval)
				{
				case TimerInterval.FiveMinutes:
					data.repeatTimer= 300;
					break;
				case TimerInterval.FifteenMinutes:
					data.repeatTimer= 900;
					break;
				case TimerInterval.ThirtyMinutes:
					data.repeatTimer= 1800;
					break;
				case TimerInterval.OneHour:
					data.repeatTimer= 3600;
					break;
				default:
					data.repeatTimer= 0;
					break;
				}
			}

			if (settings.Chunks.ContainsKey("et1") && settings.Chunks.ContainsKey("tgr"))
			{
				ETAChunk et1= (ETAChunk)settings.Chunks["et1"];
				if (et1.RuleCount==1)
				{
					TgRAChunk tgr= (TgRAChunk)settings.Chunks["tgr"];
					TriggerRule r= tgr[0];
					if (r.Type== RuleType.LevelOverThreshold && r.Data== RuleData.FullLeqA10MS)
					{
						float threshold;
						ThresholdCondition dir;
						r.GetThreshold1(out threshold, out dir);
						if (dir == ThresholdCondition.Over || dir == ThresholdCondition.Out)
						{
							data.useTriggers= et1.Enabled;
							data.triggerLevel = threshold;
							data.hasDefaultTrigger = true;
						}
					}
				}
			}
			
			// Runs after the trigger check, so the capability flags do not affect which settings
			// are read above.
			if (settings.Chunks.ContainsKey("cap"))
			{
				CapAChunk chunk= (CapAChunk)settings.Chunks["cap"];
				data.hasTimer= chunk.advanced.HasFlag(CapAdvancedModes.Timer);
				data.hasStorage= chunk.basic.HasFlag(CapBasicModes.Storage);
				data.hasVoiceTag= chunk.basic.HasFlag(CapBasicModes.VoiceTag);
				data.hasIntegrating= chunk.basic.HasFlag(CapBasicModes.Integrating);
				data.isTrojanLite = chunk.specialInstruments.HasFlag(CapSpecialInstruments.TrojanLite);
			}

			pages= new List<Page>();
			pages.Add(new NewInstrumentWizardPageThankYou(data, instrument.ModelNumber));
			pages.Add(new NewInstrumentWizardPageCulture(data));
			pages.Add(new NewInstrumentWizardPageUI(data));
			// Index 3 always holds the measurement-options page for this type, and index 4 holds
			// the description page; the Navigated handler depends on these positions.
			if (data.type== OptimusType.Green)
			{
				pages.Add(new NewInstrumentWizardPageMeasOptionsGreen(data));
			}
			else if (data.type == OptimusType.Trojan || data.type == OptimusType.NoiseNuisanceRecorder)
			{
				pages.Add(new NewInstrumentWizardPageMeasOptionsTrojan(data));
			}
			else
			{
				pages.Add(new NewInstrumentWizardPageMeasOptions(data));
			}
			pages.Add(new NewInstrumentWizardPageDescr(data, this));
			fraPages.Navigated+= fraPages_Navigated;

			Title= SolvoZo.Goldfish.Languages.Language.NewInstrumentWizard;
			Icon= BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));

			btnPrevious.Content= Squid.Languages.Language.Previous;
			btnNext.Content= SolvoZo.Squid.Languages.Language.Next;
			btnCancel.Content= SolvoZo.Squid.Languages.Language.Skip;
		}

		private void instrument_Disconnected(object sender, EventArgs e)
		{
			try
			{
				// The disconnect event is marshalled onto the window's dispatcher before Close;
				// any exception from that is ignored.
				this.Dispatcher.Invoke((Action)(() => { Close(); }));
			}
			catch (Exception)
			{ 
				//do nothing
			}
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			loadPage= 0;
			// Starts the loading chain; each Navigated event then loads the next page.
			fraPages.Navigate(pages[0]);
		}

		/// <summary>
		/// Each call moves the chain one step so every page enters the frame's history. After page
		/// 4 loads, loadPage becomes -1 and the frame steps back to page 0, leaving the remaining
		/// pages available through GoForward. After that, later navigations only update the
		/// buttons.
		/// </summary>
		void fraPages_Navigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
		{
			if (loadPage == 0)
			{
				loadPage= 1;
				fraPages.Navigate(pages[1]);
			}
			else if (loadPage == 1)
			{
				loadPage= 2;
				fraPages.Navigate(pages[2]);
			}
			else if (loadPage == 2)
			{
				loadPage= 3;
				// For Special instruments, or Yellow ones without voice tag, the handler calls
				// itself with loadPage already 3, which goes straight to page 4 and leaves page 3
				// out of the history. The handler does not use its arguments, so passing null is
				// harmless.
				if (data.type == OptimusType.Special || (data.type== OptimusType.Yellow && !data.hasVoiceTag))
				{
					//skip this one
					fraPages_Navigated(null, null);
				}
				else
				{
					fraPages.Navigate(pages[3]);
				}
			}
            else if (loadPage == 3)
            {
                loadPage = 4;
                fraPages.Navigate(pages[4]);
            }
            else if (loadPage == 4)
            {
                loadPage = -1;
                while (fraPages.CanGoBack)
                {
                    fraPages.GoBack();
                }
            }

			// Button states follow the frame history after every navigation.
			btnPrevious.IsEnabled= fraPages.CanGoBack;
			btnNext.IsEnabled= fraPages.CanGoForward;
		}

		private void btnPrevious_Click(object sender, RoutedEventArgs e)
		{
			if (fraPages.CanGoBack)
			{
				fraPages.GoBack();
			}
		}


		private void btnNext_Click(object sender, RoutedEventArgs e)
		{
			if (fraPages.CanGoForward)
			{
				fraPages.GoForward();
			}
		}


		/// <summary>
		/// Keeps the instrument's current settings and only clears the first-run flag before
		/// sending the data back.
		/// </summary>
		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			try
			{

				if (settings.Chunks.ContainsKey("gui") && (settings.Chunks["gui"] is GuiBChunk))
				{
					((GuiBChunk)settings.Chunks["gui"]).FirstRun= false;
				}
				// Flush must come before the hex conversion, because settingsData only holds the
				// edits once the flush has written them.
				settings.Flush();
				settings.Dispose();
				instrument.SetSettings("setting", Converter.BytesToHex(settingsData));
			}
			catch (IOException f)
			{
				// Only IO and access errors are logged; the window still closes.
				Logger.Information(f, "NIW.Info", "Unable to save settings");
			}
			catch (UnauthorizedAccessException f)
			{
				Logger.Information(f, "NIW.Info", "Unable to save settings");
			}
			Close();
		}

		/// <summary>
		/// Writes each value back only when its chunk exists and stores the chunk again under its
		/// key.
		/// </summary>
		public void SaveClose()
		{
			if (settings.Chunks.ContainsKey("rec"))
			{
				RecAChunk chunk= (RecAChunk)settings.Chunks["rec"];
				chunk.StorageInterval= data.storage;
				settings.Chunks["rec"]= chunk;
			}
			if (settings.Chunks.ContainsKey("usr"))
			{
				UsrAChunk chunk= (UsrAChunk)settings.Chunks["usr"];
				chunk.VoiceTagOn= data.voiceTag;
				settings.Chunks["usr"]= chunk;
			}
			if (settings.Chunks.ContainsKey("Usr"))
			{
				UsrAChunk chunk= (UsrAChunk)settings.Chunks["Usr"];
				if (chunk is UsrCChunk)
				{
					((UsrCChunk)chunk).maxAudioLength= data.trojanMaxAudio;
				}
				if (chunk is UsrDChunk)
				{
					((UsrDChunk)chunk).preTriggerBufferSize= data.trojanPreTrigger;
				}
				if (chunk is UsrEChunk)
				{
					((UsrEChunk)chunk).postTriggerBufferSize= data.trojanPostTrigger;
				}
				settings.Chunks["Usr"]= chunk;
			}
			if (settings.Chunks.ContainsKey("gui"))
			{
				GuiAChunk chunk= (GuiAChunk)settings.Chunks["gui"];
				chunk.language= data.lang;
				chunk.dateFormat= data.date;
				chunk.timeFormat= data.time;
				chunk.fullBrightness= (ushort)data.screenBrightness;
				chunk.actionLevel1= (ushort)data.level1;
				chunk.actionLevel2= (ushort)data.level2;
				chunk.screenDimTime= (ushort)data.screenDim;
				// The screen saver time is always set to the same value as the dim time.
				chunk.screenSaverTime= chunk.screenDimTime;
				settings.Chunks["gui"]= chunk;
			}
			if (settings.Chunks.ContainsKey("gui") && (settings.Chunks["gui"] is GuiBChunk))
			{
				((GuiBChunk)settings.Chunks["gui"]).FirstRun= false;
			}
			if (settings.Chunks.ContainsKey("clk"))
			{
				ClkAChunk chunk= (ClkAChunk)settings.Chunks["clk"];
				// Sets the instrument clock to the PC's local time at the moment of saving.
				chunk.CurrentTime= DateTime.Now;
				settings.Chunks["clk"]= chunk;
			}
			if (settings.Chunks.ContainsKey("sys"))
			{
				SysAChunk chunk= (SysAChunk)settings.Chunks["sys"];
				chunk.description= data.description;
				settings.Chunks["sys"]= chunk;
			}
			if (settings.Chunks.ContainsKey("iti"))
			{
				ItIAChunk chunk= (ItIAChunk)settings.Chunks["iti"];
				chunk.quickSetting= data.quickset;
				// Must run after quickSetting is assigned, because the integrators are derived
				// from it.
				ItIAChunk.IntegratorsFromQuickSetting(chunk);
				settings.Chunks["iti"]= chunk;
			}
			if (settings.Chunks.ContainsKey("tmr"))
			{
				TmrAChunk chunk= (TmrAChunk)settings.Chunks["tmr"];
				// Only 300, 900, 1800 and 3600 change the interval; 0 or any other value leaves
				// the instrument's interval as it was.
				switch (data.repeatTimer)
				{
				case 300:
					chunk.Interval= TimerInterval.FiveMinutes;
					break;
				case 900:
					chunk.Interval= TimerInterval.FifteenMinutes;
					break;
				case 1800:
					chunk.Interval= TimerInterval.ThirtyMinutes;
					break;
				case 3600:
					chunk.Interval= TimerInterval.OneHour;
					break;
				default:
					break;
				}
				settings.Chunks["tmr"]= chunk;
			}
			// Repeats the constructor's checks so the threshold is written only to a rule still
			// shaped as a simple trigger, and the rule keeps its original direction.
			if (settings.Chunks.ContainsKey("et1") && settings.Chunks.ContainsKey("tgr") && data.hasDefaultTrigger)
			{
				ETAChunk et1= (ETAChunk)settings.Chunks["et1"];
				if (et1.RuleCount==1)
				{
					TgRAChunk tgr= (TgRAChunk)settings.Chunks["tgr"];
					TriggerRule r= tgr[0];	
					if (r.Type== RuleType.LevelOverThreshold && r.Data== RuleData.FullLeqA10MS)
					{
						float threshold;
						ThresholdCondition dir;
						r.GetThreshold1(out threshold, out dir);
						if (dir == ThresholdCondition.Over || dir == ThresholdCondition.Out)
						{
							et1.Enabled = data.useTriggers;
							r.SetThreshold1(data.triggerLevel, dir);
							tgr[0]= r;
							settings.Chunks["et1"]= et1;
							settings.Chunks["tgr"]= tgr;
						}
					}
				}
			}

			try
			{
				if (settings.Chunks.ContainsKey("gui") && (settings.Chunks["gui"] is GuiBChunk))
				{
					((GuiBChunk)settings.Chunks["gui"]).FirstRun= false;
                }

                settings.Flush();
				settings.Close();
				instrument.SetSettings("setting", Converter.BytesToHex(settingsData));
            }
			catch (IOException f)
			{
				Logger.Information(f, "NIW.Info", "Unable to save settings");
			}
			catch (UnauthorizedAccessException f)
			{
				Logger.Information(f, "NIW.Info", "Unable to save settings");
			}

			Close();
		}

		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Allows ShowWizard to open a new wizard for this instrument later.
			openInstruments.Remove(instrument);
		}
	}
}
