/*
 * A modal dialog that collects one text value through the IP property, which reads and writes the
 * txtName box, and reports the choice through DialogResult: button1 (OK) sets true and button2
 * (Cancel) sets false, then each closes the window. A caller may preset IP before ShowDialog and
 * read it back after a true result.
 */
using SolvoZo.GUILibrary.Helper;
using SolvoZo.Squid.Languages;
using System.Windows;

namespace SolvoZo.Goldfish.Client
{
	/// <summary>
	/// Interaction logic for AddInstrument.xaml
	/// </summary>
	public partial class AddInstrument : Window
	{
		public AddInstrument()
		{
			InitializeComponent();

			button1.Content = Squid.Languages.Language.OK;
			button2.Content = Squid.Languages.Language.Cancel;
		}

		public string IP
		{
			get
			{
				return txtName.Text;
			}
			set
			{
				txtName.Text = value;
			}
		}

		private void button1_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = true;
			this.Close();
		}

		private void button2_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
			this.Close();
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{

		}
	}
}
