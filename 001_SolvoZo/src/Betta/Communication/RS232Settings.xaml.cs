/*
 * WPF settings panel for a plain serial connection. The constructor fills the port list with
 * ConnectionInfo entries, from the core when one is given and from the connection otherwise, and
 * ConnectionInformation copies the selected entry with the chosen baud rate and handshake, or
 * selects the matching items for a given ConnectionInfo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.IO.Ports;
using SolvoZo.Betta.Extra;
using SolvoZo.Squid.Languages;
using System.ComponentModel;

namespace SolvoZo.Betta.Communication
{
    /// <summary>
    /// Interaction logic for RS232Settings.xaml
    /// </summary>
     [DesignTimeVisible(false)]
    public partial class RS232Settings : UserControl, IConnectionSettings
    {
        private Core core;
        private Connection conn;
        /// <summary>
        /// The same list is the port box's ItemsSource, which lets the setter map a port name back
        /// to its list entry.
        /// </summary>
        private IList<ConnectionInfo> connectionList;

        /// <summary>
        /// Builds no controls, since InitializeComponent is not called; Create makes usable
        /// instances.
        /// </summary>
        public RS232Settings()
        {

        }

        public RS232Settings(Connection conn, Core core)
        {
            InitializeComponent();
            this.core = core;
            this.conn = conn;

            groupBox1.Header = Squid.Languages.Language.Advanced;

            lblComPort.Content = Squid.Languages.Language.COMPort;
            lblBaudRate.Content = Squid.Languages.Language.BaudRate;
            lblHandshaking.Content = Squid.Languages.Language.Handshake;

            if (core != null)
            {
                connectionList = core.ConnectionListDevices(conn.Type);
            }
            else
            {
                connectionList = conn.ListDevices();
            }

            cmbComPort.ItemsSource = connectionList;
            if (connectionList.Count > 0)
            {
                cmbComPort.SelectedIndex = 0;
            }

            // Baud choices are strings so the setter can match BaudRate.ToString(); 19200 is
            // preselected.
            cmbBaudRate.ItemsSource = new string[] { "4800", "9600", "19200", "38400", "57600", "115200" };
            cmbBaudRate.SelectedItem = "19200";

            cmbHandshaking.ItemsSource = Enum.GetNames(typeof(Handshake));
            // Handshake defaults to None here, against RequestToSend in the modem panel.
            cmbHandshaking.SelectedItem = "None";

        }

        public bool ShowAdvanced
        {
            get
            {
                if (groupBox1.Visibility == Visibility.Visible)
                    return true;
                else
                    return false;
            }
            set
            {
                if (value == true)
                    groupBox1.Visibility = Visibility.Visible;
                else
                    groupBox1.Visibility = Visibility.Hidden;
            }
        }
        #region IConnectionSettings Members

        public IConnectionSettings Create(Connection conn, Core core)
        {
            return new RS232Settings(conn, core);
        }

        public string Type
        {
            get { return "RS232"; }
        }

        public ConnectionInfo ConnectionInformation
        {
            get
            {
                // Returns null when the port box text is empty or the handshake or baud selection
                // cannot be parsed.
                bool err = false;

                Handshake handshake = Handshake.None;
                int baud = 0;

                if (cmbComPort.Text.Length == 0)
                    err = true;

                try
                {
                    handshake = (Handshake)Enum.Parse(typeof(Handshake), (string)cmbHandshaking.SelectedItem);
                }
                catch (ArgumentException)
                {
                    err = true;
                }

                try
                {
                    baud = int.Parse((string)cmbBaudRate.SelectedItem);
                }
                catch (FormatException)
                {
                    err = true;
                }
                catch (ArgumentNullException)
                {
                    err = true;
                }

                if (err)
                    return null;

                // Starts from the selected list entry through the copying constructor and sets
                // baud and handshake from the panel, e.g. COM4 at 9600 with None.
                return new ConnectionInfo((ConnectionInfo)cmbComPort.SelectedItem)
                {
                    BaudRate = baud,
                    Handshake = handshake
                };
            }
            set
            {
                if (value == null)
                    return;

                cmbBaudRate.SelectedItem = value.BaudRate.ToString();
                // A port name not in the list gives null from FirstOrDefault, so no list entry
                // matches it.
                cmbComPort.SelectedItem = connectionList.FirstOrDefault(x => x.PortName == value.PortName);
                cmbHandshaking.SelectedItem = value.HandshakeString;
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

        }
        #endregion
    }


}
