/*
 * Lets the user choose an output size, an optional title and marker options, then asks for a file
 * path and hands everything to graph.Export. The constructors only store the graph, title and two
 * mode flags, and Window_Loaded builds the labels, size choices and marker panel from those flags.
 * The size combo's index decides which text boxes are enabled and which width and height
 * button1_Click uses; the result is clamped to 100–5000 pixels. The folder of each saved file is
 * kept in ExportHelper.LastExportDirectory and used as the start folder next time.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Forms;
using System.IO;
using SolvoZo.Goldfish.Languages;
using SolvoZo.Squid.Languages;
using SolvoZo.GUILibrary;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.Betta.Drawing;

namespace SolvoZo.Betta.GUI
{
    public partial class SaveGraphToImage : Window
    {
        private Graph graph;
        /// <summary>
        /// Checked before isNoiseHub in both Window_Loaded and button1_Click, so NoiseTools mode
        /// wins when both flags are true.
        /// </summary>
        bool isNoiseTools;
        bool isNoiseHub;
        string title;

        /// <summary>
        /// This constructor leaves both flags false, so the marker panel is collapsed and Export
        /// gets false for every marker option.
        /// </summary>
        public SaveGraphToImage(Graph graph, string title)
        {
            InitializeComponent();
            this.graph = graph;
            this.title = title;       
        }

        public SaveGraphToImage(Graph graph, string title, bool isNoiseTools, bool isNoiseHub)
            : this(graph, title)
        {
            this.isNoiseTools = isNoiseTools;
            this.isNoiseHub = isNoiseHub;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Title = Squid.Languages.Language.SaveImage;
            Icon = BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));
            lblTitle.Content = Goldfish.Languages.Language.ShowTitleOnImage;

            // A null or empty title falls back to the localized default caption before it is
            // shown.
            if (string.IsNullOrEmpty(title)) title = Goldfish.Languages.Language.TimeHistoryGraph;
            txtTitle.Text = title;

            label1.Content = Goldfish.Languages.Language.ImageSize;
            // The order of these four items is what indices 0–3 mean in comboBox1_SelectionChanged
            // and in the switch of button1_Click.
            comboBox1.Items.Add(Goldfish.Languages.Language.OnScreen);
            comboBox1.Items.Add(Goldfish.Languages.Language.Large + " (1400 x 800)");
            comboBox1.Items.Add(Goldfish.Languages.Language.Small + " (600 x 400)");
            comboBox1.Items.Add(Goldfish.Languages.Language.CustomImage);
            // Selecting the first item fires SelectionChanged, which disables the custom width and
            // height boxes.
            comboBox1.SelectedIndex = 0;
            label2.Content = Squid.Languages.Language.Width;
            label3.Content = Squid.Languages.Language.Height;

            if (isNoiseTools)
            { 
                pnlMarkers.Visibility = Visibility.Visible;
                checkBox1.Content = Squid.Languages.Language.ShowTriggerMarkers; 
                checkBox2.Content = Squid.Languages.Language.ShowUserMarkers;
                checkBox3.Content = Squid.Languages.Language.ShowAudioMarkers;
                // Only in NoiseTools mode are audio markers forced off at start; the other check
                // boxes keep whatever state they already have.
                checkBox3.IsChecked = false;
            }
            else if (isNoiseHub)
            {
                pnlMarkers.Visibility = Visibility.Visible;
                checkBox1.Content = Squid.Languages.Language.ShowEventMarkers; 
                checkBox2.Content = Squid.Languages.Language.ShowUserMarkers;
                checkBox3.Content = Squid.Languages.Language.ShowFlightMarkers;
            }
            else
            {
                pnlMarkers.Visibility = Visibility.Collapsed;
            }

            chkOpen.Content = Goldfish.Languages.Language.OpenAfterSaving;
            button1.Content = Squid.Languages.Language.Save;
            button2.Content = Squid.Languages.Language.Cancel;

            // The title is off by default, and txtTitle is enabled again only through
            // chkTitle_Checked.
            chkTitle.IsChecked = false;
            txtTitle.IsEnabled = false;
        }

        private void comboBox1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A NullReferenceException is swallowed, so if the handler runs before a control is
            // available nothing is changed.
            try
            {
                // Index 3 is the custom size entry, the only one that reads the two text boxes.
                if (comboBox1.SelectedIndex == 3)
                {
                    textBox1.IsEnabled = true;
                    textBox2.IsEnabled = true;
                    label2.IsEnabled = true;
                    label3.IsEnabled = true;
                }
                else
                {
                    textBox1.IsEnabled = false;
                    textBox2.IsEnabled = false;
                    label2.IsEnabled = false;
                    label3.IsEnabled = false;
                }
            }
            catch (NullReferenceException)
            {
            }
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            int width = 0;
            int height = 0;

            // Both sizes start at 0, and a failed parse keeps what was set so far: width "800"
            // with height "abc" gives 800 by 0, clamped to 800 by 100; if width fails first,
            // height is never parsed and both become 100.
            switch (comboBox1.SelectedIndex)
            {
                case 0:
                    width = graph.Width;
                    height = graph.Height;
                    break;
                case 1:
                    width = 1400;
                    height = 800;
                    break;
                case 2:
                    width = 600;
                    height = 400;
                    break;
                case 3:
                    try
                    {
                        width = int.Parse(textBox1.Text);
                        height = int.Parse(textBox2.Text);
                    }
                    catch (FormatException) { }
                    catch (OverflowException) { }
                    break;
            }

            // Clamps each side to 100–5000, e.g. 50 becomes 100, 9000 becomes 5000, and a negative
            // entry becomes 100.
            width = Math.Max(width, 100);
            height = Math.Max(height, 100);

            width = Math.Min(width, 5000);
            height = Math.Min(height, 5000);

            try
            {
                Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
                dlg.InitialDirectory = ExportHelper.LastExportDirectory;

                dlg.AddExtension = true;
                dlg.DefaultExt = ".png";
                dlg.Filter = Squid.Languages.Language.SaveImageFilter;

                // On cancel nothing is exported, but the window still closes at the end of the
                // method.
                if (dlg.ShowDialog().Value == true)
                {
                    string chartTitle = null;

                    // A null chartTitle is passed to Export when the title check box is off.
                    if(chkTitle.IsChecked.Value) chartTitle = txtTitle.Text;

                    // Export's five flags are filled differently per mode: NoiseTools puts
                    // checkBox1, checkBox3 and checkBox2 in the last three slots, NoiseHub puts
                    // checkBox1 and checkBox3 in the first two and checkBox2 in the last.
                    if(isNoiseTools) graph.Export(dlg.FileName, width, height, chartTitle, false, false, checkBox1.IsChecked.Value, checkBox3.IsChecked.Value, checkBox2.IsChecked.Value);
                    else if (isNoiseHub) graph.Export(dlg.FileName, width, height, chartTitle, checkBox1.IsChecked.Value, checkBox3.IsChecked.Value, false, false, checkBox2.IsChecked.Value);
                    else graph.Export(dlg.FileName, width, height, chartTitle, false, false, false, false, false);

                    // Saved so the next save dialog opens in this folder.
                    ExportHelper.LastExportDirectory = System.IO.Path.GetDirectoryName(dlg.FileName);

                    if (chkOpen.IsChecked.Value)
                    {
                        try
                        {
                            // Opens the file with its default program; a failure here is ignored
                            // rather than reported.
                            System.Diagnostics.Process.Start(dlg.FileName);
                        }
                        catch (Exception) { }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // Closes whether the user saved, cancelled or hit an exception. An error is shown to
            // the user before the window closes.
            Close();
        }

        private void button2_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Reads IsChecked instead of assuming true, so the same handler can keep the text box in
        /// step for both states.
        /// </summary>
        private void chkTitle_Checked(object sender, RoutedEventArgs e)
        {
            txtTitle.IsEnabled = chkTitle.IsChecked.Value;
        }
    }
}
