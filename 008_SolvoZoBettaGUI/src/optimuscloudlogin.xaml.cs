/*
 * Shows a dialog that logs in to or registers an Optimus Cloud account, depending on which of two
 * expanders is open. The constructor fills the labels from the two language classes and opens the
 * login expander, and the two Expanded handlers close the other expander. okay_Click reads
 * whichever expander is open. Input is checked locally against an e-mail pattern and an
 * eight-character password minimum before OptimusCloud.Login or Register is called. A login can
 * first answer that a two-factor code is needed, which reveals the code field so the user presses
 * OK a second time. A valid account sets DialogResult to true and stays in Account for the caller.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Language_Goldfish = SolvoZo.Goldfish.Languages.Language;
using SolvoZo.GUILibrary.Resources;
using Language_Squid = SolvoZo.Squid.Languages.Language;
using SolvoZo.Betta.Cloud;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace SolvoZo.Betta.GUI {
	/// <summary>
	/// Interaction logic for OptimusCloudLogin.xaml
	/// </summary>
	public partial class OptimusCloudLogin : Window {
		public OptimusCloudLogin() {
			this.InitializeComponent();
			this.Title = "Optimus Cloud";
			this.Icon = BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));
			textBlock1.Text = Language_Goldfish.CloudLoginRegister;
			expLogin.Header = Language_Goldfish.CloudLogin;
			label1.Content = Language_Squid.Email;
			label2.Content = Language_Squid.Password;
			txtForgotNormal.Text = txtForgotTwoFactor.Text = Language_Goldfish.ForgotPassword;
			expRegister.Header = Language_Goldfish.CloudRegister;
			label3.Content = Language_Squid.Email;
			label4.Content = Language_Squid.Name;
			label5.Content = Language_Squid.Password;
			label6.Content = Language_Goldfish.ConfirmPassword;
			btnOK.Content = Language_Squid.OK;
			btnCancel.Content = Language_Squid.Cancel;
			expLogin.IsExpanded = true;
		}

		/// <summary>
		/// Holds the result of the last Login or Register call; the closing check treats null or
		/// not valid as failure, so the caller should read it only after the dialog returns true.
		/// </summary>
		public OptimusCloudAccount Account { get; set; }

		private const string EMAIL_REGEX = "[a-zA-Z0-9._%+-]+@[a-zA-Z0-9.-]+\\.[a-zA-Z]{2,4}";

		private void cancel_Click(object sender, RoutedEventArgs e) {
			this.Close();
		}

		private void okay_Click(object sender, RoutedEventArgs e) {
			// The open expander picks the branch; if neither is open, Account is checked as it
			// stands.
			if (expLogin.IsExpanded) {
				// login
				string email = txtLoginEmail.Text;
				string password = txtLoginPassword.Password;

				bool valid =
					email != null && Regex.IsMatch(email, EMAIL_REGEX) &&
					password != null && password.Length >= 8;
					
				if (!valid) {
					System.Windows.Forms.MessageBox.Show(
						Language_Goldfish.EnterValidEmailPassword,
						Language_Goldfish.NoiseTools,
						MessageBoxButtons.OK,
						MessageBoxIcon.Warning
					);
					return;
				}

				OptimusCloud.TwoFactorState twoFactorState;
				// When the two-factor field is disabled or empty, "-1" is passed in place of a
				// code.
				if (txtLoginTwoFactor.IsEnabled && txtLoginTwoFactor.Text != "") {
					Account = OptimusCloud.Login(email, password, out twoFactorState, txtLoginTwoFactor.Text);
				} else {
					Account = OptimusCloud.Login(email, password, out twoFactorState, "-1");
				}

				// False hides the two-factor controls and continues to the account check. True
				// reveals them and returns so the user can type the code and press OK again.
				// InvalidTwoFactorCode keeps them shown and reports failure. A state matching no
				// case also reaches the account check.
				switch (twoFactorState) {
					case OptimusCloud.TwoFactorState.False:
						txtLoginTwoFactor.Visibility =
						labelTwoFactor.Visibility = Visibility.Collapsed;
						txtLoginTwoFactor.IsEnabled = false;
						txtForgotNormal.Visibility = Visibility.Visible;
						txtForgotTwoFactor.Visibility = Visibility.Collapsed;
						break;
					case OptimusCloud.TwoFactorState.True:
						txtLoginTwoFactor.Visibility =
						labelTwoFactor.Visibility = Visibility.Visible;
						txtLoginTwoFactor.IsEnabled = true;
						txtForgotNormal.Visibility = Visibility.Collapsed;
						txtForgotTwoFactor.Visibility = Visibility.Visible;
						return;
					case OptimusCloud.TwoFactorState.InvalidTwoFactorCode:
						txtLoginTwoFactor.Visibility =
						labelTwoFactor.Visibility = Visibility.Visible;
						txtLoginTwoFactor.IsEnabled = true;
						txtForgotNormal.Visibility = Visibility.Collapsed;
						txtForgotTwoFactor.Visibility = Visibility.Visible;
						System.Windows.Forms.MessageBox.Show(
							Language_Goldfish.CloudLoginRegisterFailed,
							Language_Goldfish.OptimusCloud,
							MessageBoxButtons.OK,
							MessageBoxIcon.Error
						);
						return;
				}
			} else if (expRegister.IsExpanded) {
				// register
				string email = txtRegisterEmail.Text;
				string name = txtRegisterName.Text;
				string password = txtRegisterPassword.Password;
				string password2 = txtRegisterPassword2.Password;

				// Same rules as login, plus both password boxes must match exactly.
				bool valid =
					email != null && Regex.IsMatch(email, EMAIL_REGEX) &&
					password != null && password.Length >= 8 &&
					password == password2;

				if (!valid) {
					System.Windows.Forms.MessageBox.Show(
						Language_Goldfish.EnterValidEmailPassword,
						Language_Goldfish.NoiseTools,
						MessageBoxButtons.OK,
						MessageBoxIcon.Warning
					);
					return;
				}

				try {
					Account = OptimusCloud.Register(email, name, password);
				} catch (Exception ex) {
					if (ex.Message == "BANNED") {
						System.Windows.Forms.MessageBox.Show(
							Language_Goldfish.PasswordDisallowed_Banned,
							Language_Goldfish.NoiseTools,
							MessageBoxButtons.OK,
							MessageBoxIcon.Warning
						);
						return;
					} else if (ex.Message == "PWNED") {
						System.Windows.Forms.MessageBox.Show(
							Language_Goldfish.PasswordDisallowed_Pwned,
							Language_Goldfish.NoiseTools,
							MessageBoxButtons.OK,
							MessageBoxIcon.Warning
						);
						return;
					}
				}
			}

			// Closing with DialogResult true is the only success path; every other outcome of OK
			// leaves the dialog open.
			if (Account != null && Account.IsValid) {
				this.DialogResult = true;
				this.Close();
				return;
			} else {
				System.Windows.Forms.MessageBox.Show(
					Language_Goldfish.CloudLoginRegisterFailed,
					Language_Goldfish.OptimusCloud,
					MessageBoxButtons.OK,
					MessageBoxIcon.Error
				);
			}
		}

		/// <summary>
		/// Closing the other expander keeps the branch taken in okay_Click unambiguous.
		/// </summary>
		private void expLogin_Expanded(object sender, RoutedEventArgs e) {
			expRegister.IsExpanded = false;
		}

		private void expRegister_Expanded(object sender, RoutedEventArgs e) {
			expLogin.IsExpanded = false;
		}

		/// <summary>
		/// Both forgot-password links land here and use the login e-mail box; only emptiness is
		/// checked, not the e-mail pattern, and the reset request is sent before the confirmation
		/// is shown.
		/// </summary>
		private void forgot_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e) {
			string username = txtLoginEmail.Text;
			if (username != null && username.Length > 0) {
				OptimusCloud.ResetPassword(username);
				System.Windows.Forms.MessageBox.Show(
					Language_Goldfish.CloudPasswordReset,
					Language_Goldfish.OptimusCloud,
					MessageBoxButtons.OK,
					MessageBoxIcon.Information);
			} else {
				System.Windows.Forms.MessageBox.Show(
					Language_Goldfish.EnterEmailAddress,
					Language_Goldfish.OptimusCloud,
					MessageBoxButtons.OK,
					MessageBoxIcon.Question);
			}
		}

		private void Window_Loaded(object sender, RoutedEventArgs e) {
			
		}
	}
}
