/*
 * Shows a WPF panel where the user enters a host name or IP address and a port, and turns that
 * input into a ConnectionInfo. The two-argument constructor builds the controls, stores the
 * connection and core, sets translated labels and fills in default values, and Create makes such a
 * panel. ConnectionInformation reads the text boxes when read and fills them when assigned.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using SolvoZo.Betta.Extra;
using SolvoZo.Squid.Languages;
using System.Windows.Controls.Primitives;
using System.IO.Ports;


namespace SolvoZo.Betta.Communication
{
	/// <summary>
	/// Interaction logic for TCPIPSettings.xaml
	/// </summary>
	[DesignTimeVisible(false)]
    public partial class TCPIPSettings : UserControl, IConnectionSettings
    {
        SolvoZo.Betta.Core core;
        Connection conn;

        /// <summary>
        /// Does not call InitializeComponent, so the text boxes are not created here; Create
        /// returns a panel built by the two-argument constructor instead.
        /// </summary>
        public TCPIPSettings()
        {
        }

        public TCPIPSettings(Connection conn, SolvoZo.Betta.Core core)
        {
            InitializeComponent();
            this.core = core;
            this.conn = conn;

            lblNameIP.Text = SolvoZo.Squid.Languages.Language.NameOrIPAddress;
            lblPort.Content = SolvoZo.Squid.Languages.Language.PortNumber;

            txtIPAddress.Text = "127.0.0.1"; // default (TCPIP default)
            txtPort.Text = "22850";
		}

		public bool ShowAdvanced
		{
			get; set;
		}
        public IConnectionSettings Create(Connection conn, SolvoZo.Betta.Core core)
        {
            return new TCPIPSettings(conn, core);
        }

        public string Type
        {
            get { return "TCP/IP"; }
        }

        public ConnectionInfo ConnectionInformation
        {
            get 
            {
                // Both checks run before anything is returned, so an empty host, a bad port, or
                // both each give the same single null result.
                bool invalid = false;
                int port = 0;

                if(txtIPAddress.Text.Length == 0)
                {
                    invalid = true;
                }

                // For example, " 8080 " trims to 8080, "80a" throws FormatException and
                // "99999999999" throws OverflowException, and both of those end in null.
                try
                {
                    // FormatException and OverflowException are caught. Negative or out-of-range
                    // ports are not rejected here.
                    port = int.Parse(txtPort.Text.Trim());
                }
                catch(System.FormatException)
                {
                    invalid = true;
                }
                catch(System.OverflowException)
                {
                    invalid = true;
                }
                
                if (invalid)
                {
                    return null;
                }
                else
                {
                    return new ConnectionInfo(txtIPAddress.Text.Trim(), port);
                }
            }
            set
            {
                // A null value keeps the current text, such as the defaults set in the
                // constructor.
                if (value == null)
                    return;

                txtIPAddress.Text = value.IPAddress;
                txtPort.Text = value.PortNumber.ToString();
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

        }
    }
}
