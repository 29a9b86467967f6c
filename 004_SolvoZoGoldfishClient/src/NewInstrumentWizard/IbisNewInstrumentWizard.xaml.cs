/*
 * Runs a first-time setup wizard for a chassis of instruments. A static entry point keeps at most
 * one window open; the window draws the chassis with each slot's instrument and builds one badge
 * page per first-run instrument between a thank-you page and a finish page. The window and its
 * pages share one WizardData: pages write each slot's description and integrator into it, and
 * SaveClose later writes those values to the instruments on a background worker. On load the frame
 * walks once through every page to fill its journal, then returns to the start. After that,
 * Previous, Next and clicks on slot images move through that journal.
 */
using SolvoZo.Betta.Communication;
using SolvoZo.Betta.Extra;
using SolvoZo.Betta.Instrument;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.Squid.Languages;
using SolvoZo.Goldfish.Client.Firmware;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using xLanguage = SolvoZo.Goldfish.Languages.Language;


namespace SolvoZo.Goldfish.Client.NewInstrumentWizard
{
	public partial class IbisNewInstrumentWizard: Window
	{
		/// <summary>
		/// Edit state shared by reference between the window and its pages. Both dictionaries are
		/// keyed by slot number and hold the values to write on save; defaultIntegrator comes from
		/// the stored form state.
		/// </summary>
		public class WizardData
		{
			public Dictionary<int, string> integrators;
			public Dictionary<int, string> descriptions;
			public string defaultIntegrator;
		}

		/// <summary>
		/// Thank-you page first, finish page last, badge pages inserted just before the finish
		/// page.
		/// </summary>
		List<Page> pages;
		/// <summary>
		/// Index of the page being preloaded during the automatic walk through all pages; -1 once
		/// the walk is done and the user is browsing.
		/// </summary>
		int loadPage;
		/// <summary>
		/// Lets Update add a slot's badge page once and remove it again when the slot is no longer
		/// first-run or stops answering.
		/// </summary>
		Dictionary<int, Page> badgePages;
		WizardData data;
		InstrumentContainer container;
		FormStateStore fss;
		/// <summary>
		/// -1 means no slot is selected.
		/// </summary>
		int selectedSlot = -1;

		/// <summary>
		/// Set by the constructor and cleared on Closing, so ShowWizard knows whether a wizard is
		/// open and which container it shows.
		/// </summary>
		private static InstrumentContainer currentContainer;

		public InstrumentContainer Container
		{
			get
			{
				return container;
			}
		}

		private static IbisNewInstrumentWizard instance;

		internal static void ShowWizard(InstrumentContainer container)
		{
			if (instance != null)
			{
				// An open wizard is only refreshed for the same container; a different container
				// is ignored until that wizard closes.
				if (container == currentContainer)
				{
					instance.Update();
				}
				return;
			}

			if (UpdateFirmwareIbis.UpdateInProgress || container.UsedSlotCount == 0)
				return;

			bool hasFirstRunInstruments = false;
			foreach (InstrumentBase inst in container.Instruments)
			{
				SLM slm = inst as SLM;
				if (slm.FirstRun)
				{
					hasFirstRunInstruments = true;
					break;
				}
			}

			// The window opens only if at least one instrument is flagged first-run.
			if (hasFirstRunInstruments)
			{
				// Show throws InvalidOperationException on a window that Update already closed in
				// the constructor because no slot was first-run; that case is swallowed.
				try
				{
					IbisNewInstrumentWizard niw = new IbisNewInstrumentWizard(container);
					niw.Show();
				}
				catch(InvalidOperationException)
				{

				}
			}
			
			
		}

		public IbisNewInstrumentWizard(InstrumentContainer container)
		{
			InitializeComponent();

			this.container = container;
			data = new WizardData();
			data.descriptions = new Dictionary<int, string>();
			data.integrators = new Dictionary<int, string>();
			instance = this;
			currentContainer = container;
			badgePages = new Dictionary<int, Page>();
			pages = new List<Page>();
			pages.Add(new IbisNewInstrumentWizardPageThankYou(data));
			pages.Add(new IbisNewInstrumentWizardPageFinish(data, this));
			fraPages.Navigated += fraPages_Navigated;

			// Reads the integrator saved by the last SaveClose, so badge pages can preselect it.
			fss = new FormStateStore("IbisNIW", GoldfishCore.MAIN_PATH);
			fss.Load();
			if(fss.State.ContainsKey("DefaultIntegrator"))
			{
				data.defaultIntegrator = fss.State["DefaultIntegrator"];
			}

			// Fills pages and data; may close the window when no slot is first-run.
			Update();
			Title = xLanguage.NewInstrumentWizard;
			
			Icon = BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));

			btnPrevious.Content = SolvoZo.Squid.Languages.Language.Previous;
			btnNext.Content = SolvoZo.Squid.Languages.Language.Next;
			btnCancel.Content = SolvoZo.Squid.Languages.Language.Skip;
		}

		/// <summary>
		/// Rebuilds the canvas and brings pages and data in line with the container. A first-run
		/// slot gets a badge page, a clickable image, a NEW label and seeded values. Any other
		/// slot, or one that throws CommunicationException, loses its page and data.
		/// </summary>
		private void Update()
		{
			canImages.Children.Clear();
			canImages.Width = container.ImageSize.X;
			canImages.Height = container.ImageSize.Y;

			// Added first so the slot images added later are drawn on top of it.
			Image chassis = new Image();
			chassis.Source = new BitmapImage(new Uri(ImageManager.GetPath(container.Image)));
			chassis.SetValue(Canvas.LeftProperty, 0.0);
			chassis.SetValue(Canvas.TopProperty, 0.0);
			chassis.Width = container.ImageSize.X;
			chassis.Height = container.ImageSize.Y;
			canImages.Children.Add(chassis);

			bool badgeFound = false;
			for (int slot = 1; slot <= container.MaxSlotCount; slot++)
			{
				try
				{
					if (container.Slots.Contains(slot))
					{
						InstrumentBase inst = container.GetInstrument(slot);
						InstrumentContainer.SlotMetaData slotData = container.GetMetaData(slot);

						Image img = new Image();
						img.Source = new BitmapImage(new Uri(ImageManager.GetPath(slotData.ImageName)));
						img.SetValue(Canvas.LeftProperty, (double)slotData.ImagePosSize.X);
						img.SetValue(Canvas.TopProperty, (double)slotData.ImagePosSize.Y);
						img.Width = slotData.ImagePosSize.W;
						img.Height = slotData.ImagePosSize.H;
						// The slot number travels in Tag; SelectedSlot and the click handler read
						// it back.
						img.Tag = slot;
						canImages.Children.Add(img);

						ContentControl nameControl = new ContentControl();
						nameControl.ContentTemplate = (DataTemplate)this.Resources["nameTemplate"];
						nameControl.Content = inst.Name;
						nameControl.Tag = slot;
						nameControl.SetValue(Canvas.LeftProperty, (double)slotData.NamePosSize.X);
						nameControl.SetValue(Canvas.TopProperty, (double)slotData.NamePosSize.Y);
						nameControl.Width = slotData.NamePosSize.W;
						nameControl.Height = slotData.NamePosSize.H;
						canImages.Children.Add(nameControl);

						if ((inst as SLM).FirstRun)
						{
							if (!badgePages.ContainsKey(slot))
							{
								IbisNewInstrumentWizardPageBadge niwpb = new IbisNewInstrumentWizardPageBadge(data, slot, inst);
								// Count - 1 keeps the finish page last, e.g. [ThankYou, Finish]
								// becomes [ThankYou, Badge, Finish].
								pages.Insert(pages.Count - 1, niwpb);
								badgePages.Add(slot, niwpb);
							}

							img.ToolTip = xLanguage.ClickToConfigure;
							img.MouseLeftButtonUp += ImgBadge_MouseLeftButtonUp;

							ContentControl actionControl = new ContentControl();
							actionControl.ContentTemplate = (DataTemplate)this.Resources["nameTemplate"];
							actionControl.Content = xLanguage.NEW_;
							actionControl.Tag = slot;
							actionControl.SetValue(Canvas.LeftProperty, (double)slotData.ActionPosSize.X);
							actionControl.SetValue(Canvas.TopProperty, (double)slotData.ActionPosSize.Y);
							actionControl.Width = slotData.ActionPosSize.W;
							actionControl.Height = slotData.ActionPosSize.H;
							canImages.Children.Add(actionControl);

							// Seeded from the instrument only once, so a value edited on the badge
							// page survives later Update calls.
							if (!data.descriptions.ContainsKey(slot))
							{
								string currentDescription = inst.GetSettings("Description");
								data.descriptions.Add(slot, currentDescription);
							}

							if(!data.integrators.ContainsKey(slot))
							{
								string currentQuickSetting = inst.GetSettings("IntegratorQuickSetting");
								data.integrators.Add(slot, currentQuickSetting);
							}


							badgeFound = true;
						}
						else
						{
							img.Opacity = 0.7;
							nameControl.Opacity = 0.7;
							img.ToolTip = xLanguage.AlreadyConfigured;

							if (badgePages.ContainsKey(slot))
							{
								pages.Remove(badgePages[slot]);
								badgePages.Remove(slot);
							}
							data.descriptions.Remove(slot);
							data.integrators.Remove(slot);
						}
					}
					else
					{
						if (badgePages.ContainsKey(slot))
						{
							pages.Remove(badgePages[slot]);
							badgePages.Remove(slot);
						}

						if (data.descriptions.ContainsKey(slot))
						{
							data.descriptions.Remove(slot);
						}

						if(data.integrators.ContainsKey(slot))
						{
							data.integrators.Remove(slot);
						}
					}
				}
				catch (CommunicationException)
				{
					if (badgePages.ContainsKey(slot))
					{
						pages.Remove(badgePages[slot]);
						badgePages.Remove(slot);
					}

					if (data.descriptions.ContainsKey(slot))
					{
						data.descriptions.Remove(slot);
					}

					if (data.integrators.ContainsKey(slot))
					{
						data.integrators.Remove(slot);
					}
				}
			}

			// No first-run instrument is left to configure, so the wizard closes instead of
			// showing.
			if(!badgeFound)
			{
				Close();
				return;
			}

			RefreshPages();
		}

		void RefreshPages()
		{
			// Index 0 starts the automatic walk carried on by fraPages_Navigated.
			loadPage = 0;
			fraPages.Navigate(pages[loadPage]);
		}

		public int SelectedSlot
		{
			get
			{
				return selectedSlot;
			}
			set
			{
				selectedSlot = value;

				foreach (object element in canImages.Children)
				{
					Image img = element as Image;
					// Only slot images carry an int Tag of type Image; the name and NEW labels are
					// ContentControls and are skipped.
					if (img != null && img.Tag != null)
					{
						if ((int)img.Tag == selectedSlot)
						{
							img.Effect = new DropShadowEffect()
							{
								Color = Colors.DodgerBlue,
								BlurRadius = 80,
								ShadowDepth = 0,
							};
						}
						else
						{
							img.Effect = null;
						}
					}
				}

				// Asks the chosen instrument to identify itself where supported; communication
				// errors are ignored so the selection still takes effect.
				try
				{
					InstrumentBase inst = container.GetInstrument(selectedSlot);
					if (inst != null && inst.IsIdentifySupported)
						inst.Identify();
				}
				catch (CommunicationException)
				{
				}

				// Only while browsing: moves the frame to the selected slot's badge page unless it
				// is already shown.
				if (loadPage == -1 && selectedSlot != -1)
				{
					int currentSlot = -1;

					IbisNewInstrumentWizardPageBadge ibpb = fraPages.Content as IbisNewInstrumentWizardPageBadge;
					if(ibpb != null)
					{
						currentSlot = ibpb.Slot;
					}
					if(currentSlot != selectedSlot)
					{
						foreach (Page page in pages)
						{
							IbisNewInstrumentWizardPageBadge ibpb2 = page as IbisNewInstrumentWizardPageBadge;
							if (ibpb2 != null && ibpb2.Slot == selectedSlot)
							{
								int stepsBack = 0;
								int position = 0;
								// Entries are matched by Title, which is the instrument name.
								// Position counts entries from the start of the back stack up to
								// the match, and the frame goes back that many times; the forward
								// stack is searched the same way.
								foreach (JournalEntry je in fraPages.BackStack)
								{
									position++;
									if (je.Name == ibpb2.Title)
									{
										stepsBack = position;
										break;
									}
								}
								if(stepsBack > 0)
								{
									for (int i = 0; i < stepsBack; i++)
									{
										if (fraPages.CanGoBack)
											fraPages.GoBack();
										else
											return;
									}
									break;
								}

								int stepsForward = 0;
								position = 0;
								foreach (JournalEntry je in fraPages.ForwardStack)
								{
									position++;
									if (je.Name == ibpb2.Title)
									{
										stepsForward = position;
										break;
									}
								}
								if (stepsForward > 0)
								{
									for (int i = 0; i < stepsForward; i++)
									{
										if (fraPages.CanGoForward)
											fraPages.GoForward();
										else
											return;
									}
									break;
								}
							}
						}
					}

				}


			}
		}

		/// <summary>
		/// Only images of first-run slots have this handler attached.
		/// </summary>
		private void ImgBadge_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			Image img = sender as Image;
			if (img != null)
			{
				SelectedSlot = (int)img.Tag;
			}
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			loadPage = 0;
			fraPages.Navigate(pages[loadPage]);
		}

		/// <summary>
		/// While loadPage &gt;= 0 each Navigated event navigates to the next page, so the journal
		/// ends up holding every page. Example with [ThankYou, Badge 2, Badge 3, Finish]: at 0
		/// older back entries are cleared, then 1, 2 and 3 follow. At 3 (Count - 1) loadPage
		/// becomes -1, and the frame goes back to ThankYou, leaving the rest on the forward stack.
		/// </summary>
		void fraPages_Navigated(object sender, NavigationEventArgs e)
		{
			if (loadPage >= (pages.Count - 1))
			{
				loadPage = -1;

				while(fraPages.CanGoBack)
				{
					fraPages.GoBack();
				}
			}
			else
			{
				if (loadPage >= 0)
				{
					if (loadPage == 0)
					{
						// Drops back entries from an earlier walk so the journal holds only the
						// current page list.
						JournalEntry removedEntry = fraPages.RemoveBackEntry();
						while (removedEntry != null)
						{
							removedEntry = fraPages.RemoveBackEntry();
						}

					}

					loadPage++;
					fraPages.Navigate(pages[loadPage]);
				}       
			}

			// While browsing, the finish page rebuilds its summary, and the image highlight
			// follows the badge page shown or is cleared on other pages.
			if (loadPage == -1)
			{
				if (fraPages.Content is IbisNewInstrumentWizardPageFinish)
				{
					((IbisNewInstrumentWizardPageFinish)fraPages.Content).Refresh();
				}

				IbisNewInstrumentWizardPageBadge ibpb = fraPages.Content as IbisNewInstrumentWizardPageBadge;
				if(ibpb != null)
				{
					SelectedSlot = ibpb.Slot;
				}
				else
				{
					SelectedSlot = -1;
				}
			}
			btnPrevious.IsEnabled = fraPages.CanGoBack;
			btnNext.IsEnabled = fraPages.CanGoForward;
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
			if(fraPages.CanGoForward)
			{
				fraPages.GoForward();
			}
		}

		/// <summary>
		/// Skip clears FirstRun on each first-run instrument without writing a description or
		/// integrator, so those instruments no longer count as first-run for ShowWizard; slots that
		/// fail to answer are left unchanged.
		/// </summary>
		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			for (int slot = 1; slot <= container.MaxSlotCount; slot++)
			{
				try
				{
					if (container.Slots.Contains(slot))
					{
						InstrumentBase inst = container.GetInstrument(slot);
						SLM slm = inst as SLM;
						if (slm.FirstRun)
						{
							inst.SetSettings("FirstRun", "False");
						}
					}
				}
				catch (CommunicationException)
				{

				}
			}
			Close();
		}

		/// <summary>
		/// Called from the finish page. A progress overlay shows and Skip and Previous are disabled
		/// while the worker saves; the window closes when the worker completes.
		/// </summary>
		public void SaveClose()
		{
			lblProgress.Content = SolvoZo.Squid.Languages.Language.SavingChanges;
			bdrProgress.Visibility = Visibility.Visible;
			btnCancel.IsEnabled = false;
			btnPrevious.IsEnabled = false;

			BackgroundWorker bw = new BackgroundWorker();
			bw.DoWork += Bw_DoWork;
			bw.RunWorkerCompleted += Bw_RunWorkerCompleted;
			bw.RunWorkerAsync();
		}

		private void Bw_DoWork(object sender, DoWorkEventArgs e)
		{
			// One task per used slot with pending data, so instruments are written in parallel. A
			// CommunicationException ends that slot's task quietly and leaves FirstRun set if it
			// came before the last write.
			List<System.Threading.Tasks.Task> tasks = new List<System.Threading.Tasks.Task>();

			for (int slot = 1; slot <= container.MaxSlotCount; slot++)
			{
				if (container.Slots.Contains(slot))
				{
					if (data.descriptions.ContainsKey(slot) || data.integrators.ContainsKey(slot))
					{
						InstrumentBase inst = container.GetInstrument(slot);
						// Copied because the lambda would otherwise capture the for loop's single
						// shared slot variable and could read a later value.
						int slotLocal = slot;
						tasks.Add(System.Threading.Tasks.Task.Run(() =>
						{
							try
							{
								inst.StopMeasurement();
								System.Threading.Thread.Sleep(1000);
								inst.ClearMemory();
								System.Threading.Thread.Sleep(1000);

								if (data.descriptions.ContainsKey(slotLocal))
								{
									inst.SetSettings("Description", data.descriptions[slotLocal]);
								}

								if (data.integrators.ContainsKey(slotLocal))
								{
									inst.SetSettings("IntegratorQuickSetting", data.integrators[slotLocal]);
								}

								inst.SetSettings("FirstRun", "False");
							}
							catch(CommunicationException)
							{
							}
							
						}));
					}
				}
			}

			// Most frequent non-Custom integrator: groups sorted by ascending count, last
			// non-Custom group taken. Example: {1: OSHA, 2: OSHA, 3: Custom, 4: MSHA HC/PEL}
			// orders Custom(1), MSHA(1), OSHA(2) and yields OSHA. Nothing is saved when the only
			// values are Custom or there are none.
			var mostCommonIntegrator = data.integrators.GroupBy(x => x.Value).OrderBy(x => x.Count()).LastOrDefault(x => x.Key != xLanguage.Custom);
			if(mostCommonIntegrator != null)
			{
				fss.State["DefaultIntegrator"] = mostCommonIntegrator.Key;
				fss.Save();
			}

			// Waits for the slot tasks so the completed event, and Close, come after the writes.
			System.Threading.Tasks.Task.WaitAll(tasks.ToArray());
		}

		void Bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			Close();
		}

		/// <summary>
		/// Frees the statics so the next ShowWizard call can open a new window.
		/// </summary>
		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			instance = null;
			currentContainer = null;
		}


    }
}
