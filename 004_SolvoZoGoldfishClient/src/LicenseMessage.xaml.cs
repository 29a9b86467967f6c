/*
 * A panel that shows localized maps-license text and, when its button is clicked, tries to get a
 * maps license for the core's cloud account. If the core has no account, it prompts a login first.
 * A new login is saved to the settings database and then set on the core. RequestMapLicense
 * returns true once it has shown a message for the outcome; otherwise the click handler shows a
 * failure message.
 */
using System.Windows;
using System.Windows.Controls;
using SolvoZo.Betta;
using SolvoZo.Betta.Database;
using SolvoZo.Betta.Cloud;
using SolvoZo.Betta.GUI;
using SolvoZo.Goldfish.Languages;
using MessageBox = System.Windows.Forms.MessageBox;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;

namespace SolvoZo.Goldfish.Client
{
	/// <summary>
	/// Interaction logic for LicenseMessage.xaml
	/// </summary>
	public partial class LicenseMessage : UserControl
	{
		private GoldfishCore core;

		public LicenseMessage(GoldfishCore core)
		{
			InitializeComponent();

			this.core = core;

			textBlock1.Text = SolvoZo.Goldfish.Languages.Language.MapsLicenseMessage1;
			textBlock2.Text = SolvoZo.Goldfish.Languages.Language.MapsLicenseMessage2;
			button1.Content = SolvoZo.Goldfish.Languages.Language.RequestLicense;
		}

		private void button1_Click(object sender, RoutedEventArgs e)
		{
			// An account the core already holds is used directly, with no login prompt.
			if (core.CloudAccount != null)
			{
				if (RequestMapLicense(core.CloudAccount))
				{
					return;
				}
			}
			else
			{
				MessageBox.Show(SolvoZo.Goldfish.Languages.Language.MapsLicenseRequestMessage, SolvoZo.Goldfish.Languages.Language.NoiseTools, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);

				OptimusCloudLogin login = new OptimusCloudLogin();

				// A login counts only if the dialog returns true and produces an account.
				if (login.ShowDialog() == true && login.Account != null)
				{
					DBConnection conn = core.SettingsDatabase;

					try
					{
						conn.Open();

						// The old row is deleted before the insert, so at most one CloudAccount
						// row is left.
						DBCommand command = new DBCommand("DELETE FROM Settings WHERE Name = 'CloudAccount'");
						conn.Execute(command);

						command = new DBCommand("INSERT INTO Settings (Name, Value) VALUES ('CloudAccount', @CloudAccount)");
						command.AddParameter("@CloudAccount", login.Account.Encode());
						conn.Execute(command);
					}
					catch (DBException)
					{ }
					finally
					{
						// The connection is closed and disposed whether or not the statements
						// succeed.
						conn.Close();
						conn.Dispose();
					}

					// Database errors are caught and ignored, so the account is used for this
					// session even if it was not saved.
					core.CloudAccount = login.Account;

					if (RequestMapLicense(core.CloudAccount))
					{
						return;
					}
				}
			}

			// Reached if the login is cancelled or RequestMapLicense returns false.
			MessageBox.Show(SolvoZo.Goldfish.Languages.Language.MapsLicenseFailed, SolvoZo.Goldfish.Languages.Language.NoiseTools, MessageBoxButtons.OK, MessageBoxIcon.Error);
		}

		private bool RequestMapLicense(OptimusCloudAccount account)
		{
			if (account.HasMaps)
			{
				MessageBox.Show(SolvoZo.Goldfish.Languages.Language.MapsLicenseApproved, SolvoZo.Goldfish.Languages.Language.NoiseTools, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				return true;
			}

			// Personal accounts are not sent to the license request; the not-active message is
			// shown and true is returned, so no failure message follows.
			if (account.AccountType == OptimusCloudAccount.Type.Personal)
			{
				MessageBox.Show(SolvoZo.Goldfish.Languages.Language.CloudAccountNotActive, SolvoZo.Goldfish.Languages.Language.NoiseTools, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				return true;
			}

			if (OptimusCloud.RequestMapsLicense(account))
			{
				MessageBox.Show(SolvoZo.Goldfish.Languages.Language.MapsLicenseApproved, SolvoZo.Goldfish.Languages.Language.NoiseTools, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				return true;
			}

			// False makes the click handler show the license-failed message.
			return false;
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{

		}
	}
}
