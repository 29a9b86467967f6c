/*
 * A page that lets the user choose which values go on the time-history graph, whether an audio
 * preview is shown, and whether octave or third-octave frequency data is shown. Every choice is
 * written straight into data.measData on the CustomSummaryViewHolder passed in, so the holder sees
 * changes immediately. On load the page localises its labels and sets the controls from the
 * current flags. It then rebuilds the grouped checkbox lists, where each checkbox adds or removes
 * one named entry in graphValues.
 */
using SolvoZo.Goldfish.Languages;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace SolvoZo.Goldfish.Client.CustomSummaryView
{
    /// <summary>
    /// Interaction logic for CustomSummaryViewGraph.xaml
    /// </summary>
    public partial class CustomSummaryViewGraph : Page
    {
        private CustomSummaryViewHolder data;

        /// <summary>
        /// Fixed value names for each group. Each name becomes one checkbox inside an expander
        /// whose header is the group's name.
        /// </summary>
        static string[] Leq = new string[] { "LAeq", "LCeq", "LZeq", "LAeqI" };
        static string[] Peak = new string[] { "LAPeak", "LCPeak", "LZPeak", "LLinPeak" };
        static string[] Spl = new string[] { "LAFMax", "LCFMax", "LASMax", "LCSMax", "LAIMax", "LCIMax" };
        static string[] Dose = new string[] { "Lavg" };

        public CustomSummaryViewGraph(CustomSummaryViewHolder data)
        {
            InitializeComponent();
            this.data=data;

            Loaded += CustomSummaryViewMeasurementPage2_Loaded;
        }

        private void CustomSummaryViewMeasurementPage2_Loaded(object sender, RoutedEventArgs e)
        {
            txtPageDescription.Text = Goldfish.Languages.Language.CustomSummarySelectGraph;
            txtTh.Text = Goldfish.Languages.Language.TimeHistoryGraph;
            txtAudio.Text = Goldfish.Languages.Language.ShowAudioPreview;
            txtOctave.Text = Goldfish.Languages.Language.ShowFrequency;

            rbNone.Content = SolvoZo.Squid.Languages.Language.None;
            rbOct.Content = Goldfish.Languages.Language.Octave;
            rbThird.Content = SolvoZo.Squid.Languages.Language.ThirdOctave;

            cbAudio.IsChecked = data.measData.audio;

            // Third-octave wins: if both thirdOctave and octave are true, only rbThird is checked.
            if (data.measData.thirdOctave ==true)
            {
                rbThird.IsChecked = true;
            }
            else if (data.measData.octave==true)
            {
                rbOct.IsChecked = true;
            }
            else
            {
                rbNone.IsChecked = true;
            }

            OrganiseLists();
        }

        private void OrganiseLists()
        {
            // Clearing first stops a repeated Loaded event, which WPF can raise more than once,
            // from adding a second copy of every group.
            lstOverals.Children.Clear();;
            CheckAndAddExpander("Leq", Leq);
            CheckAndAddExpander("Peak", Peak);
            CheckAndAddExpander("SPL", Spl);
            CheckAndAddExpander("Dose", Dose);
        }

        private Expander CreateExpander(string header)
        {
            Expander exp = new Expander();
            exp.Header = header;
            exp.IsExpanded = true;
            exp.Margin = new Thickness(5);
            return exp;
        }

        private void CheckAndAddExpander(string name, string[] array)
        {
            Expander exp = CreateExpander(name);
            StackPanel sp = new StackPanel();

            foreach (string str in array)
            {
                CheckBox cb = new CheckBox();
                cb.Content = str;
                // Matching uses the name in Item1 only, so an existing entry checks its box
                // whatever its display type in Item2.
                foreach (GraphType tq in data.measData.graphValues)
                {
                    if (tq.Item1 == str)
                    {
                        cb.IsChecked = true;
                        break;
                    }
                }
                
                // The handlers are attached only after IsChecked is set, so pre-checking a value
                // already in graphValues does not add it again.
                cb.Checked += cb_Checked;
                cb.Unchecked += cb_Unchecked;
                sp.Children.Add(cb);
                
            }
            // An expander is added only if it holds at least one checkbox; with the four non-empty
            // arrays above, every group is added.
            if (sp.Children.Count > 0)
            {
                exp.Content = sp;
                sp.Margin = new Thickness(10, 0, 0, 0);
                lstOverals.Children.Add(exp);
            }
        }

        private void cb_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckBox cb = (CheckBox)sender;
            // Removes every entry with this name, including duplicates and entries whose display
            // type is not "Line".
            data.measData.graphValues.RemoveAll(x=>x.Item1==(string)cb.Content);
        }

        private void cb_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox cb = (CheckBox)sender;
            // A newly ticked value is always given the "Line" display type.
            data.measData.graphValues.Add(new GraphType((string)cb.Content,"Line"));
        }

        private void cbAdusio_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox cb = (CheckBox)sender;
            data.measData.audio = cb.IsChecked.Value;
        }

        /// <summary>
        /// Each radio handler sets both flags, so at most one of octave and thirdOctave is true
        /// after any of them runs.
        /// </summary>
        private void none_Checked(object sender, RoutedEventArgs e)
        {
            data.measData.octave = false;
            data.measData.thirdOctave = false;
        }

        private void oct_Checked(object sender, RoutedEventArgs e)
        {
            data.measData.octave = true;
            data.measData.thirdOctave = false;
        }

        private void third_Checked(object sender, RoutedEventArgs e)
        {
            data.measData.octave = false;
            data.measData.thirdOctave = true;
        }
    }
}
