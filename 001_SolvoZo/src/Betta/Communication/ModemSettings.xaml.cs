/*
 * WPF settings panel for a modem connection: the constructor sets the labels and fills the port,
 * baud-rate and handshake lists, and ConnectionInformation turns the current selections into a
 * ConnectionInfo or loads one back into the controls. Port entries are plain port-name strings,
 * taken from the core when one is given and from the connection otherwise.
 */
using System;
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
    /// Interaction logic for ModemSettings.xaml
    /// </summary>
     [DesignTimeVisible(false)]
    public partial class ModemSettings : UserControl, IConnectionSettings
    {
        private Core core;
        private Connection conn;

        /// <summary>
        /// Builds no controls, since InitializeComponent is not called; Create returns an instance
        /// made through the other constructor.
        /// </summary>
        public ModemSettings()
        {

        }

        public ModemSettings(Connection conn, Core core)
        {
            InitializeComponent();
            this.core = core;
            this.conn = conn;

            groupBox1.Header = Squid.Languages.Language.Advanced;

            lblComPort.Content = Squid.Languages.Language.COMPort;
            lblBaudRate.Content = Squid.Languages.Language.BaudRate;
            lblHandshaking.Content = Squid.Languages.Language.Handshake;
            lblPhone.Content = Squid.Languages.Language.PhoneNumber;

            this.conn = conn;

            if (core != null)
            {
                // ConnectionInfo entries are reduced to their PortName strings, so SelectedItem is
                // a string here and ConnectionInformation casts it as one.
                cmbComPort.ItemsSource = core.ConnectionListDevices(conn.Type).Select(x => x.PortName).ToList();
            }
            else
            {
                cmbComPort.ItemsSource = conn.ListDevices().Select(x => x.PortName).ToList();
            }
            // With no ports found nothing is selected, and ConnectionInformation then returns
            // null.
            if (cmbComPort.Items.Count != 0)
            {
                cmbComPort.SelectedIndex = 0;
            }

            cmbBaudRate.ItemsSource = new string[] { "4800", "9600", "19200", "38400", "57600", "115200" };
            cmbBaudRate.SelectedItem = "19200";

            // Items are the Handshake enum names, so a selected name parses straight back with
            // Enum.Parse.
            cmbHandshaking.ItemsSource = Enum.GetNames(typeof(Handshake));
            cmbHandshaking.SelectedItem = "RequestToSend";

            txtPhone.Text = "000000";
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
            // Hidden keeps the group's layout space while invisible; the getter reports true only
            // for Visible.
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
            return new ModemSettings(conn, core);            
        }

        public string Type
        {
            get { return "Modem"; }
        }

        public ConnectionInfo ConnectionInformation
        {
            get
            {
                // Returns null instead of throwing when the phone number or port is empty or a
                // list has no usable selection. Enum.Parse on a null selection throws
                // ArgumentNullException, which the ArgumentException handler also catches.
                bool err = false;
                Handshake handshake = Handshake.None;
                int baud = 0;

                if (txtPhone.Text.Length == 0)
                    err = true;

                if (cmbComPort.SelectedItem == null || ((string)cmbComPort.SelectedItem).Length == 0)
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

                // E.g. COM3, 19200, RequestToSend and phone 000000 give a ConnectionInfo with
                // those four values.
                return new ConnectionInfo((string)cmbComPort.SelectedItem, baud, handshake, txtPhone.Text.Trim());
            }
            set
            {
                // A null value leaves the controls as they are. Matching is by string, so BaudRate
                // 19200 selects the item "19200".
                if (value == null)
                    return;

                cmbBaudRate.SelectedItem = value.BaudRate.ToString();
                cmbComPort.SelectedItem = value.PortName;
                cmbHandshaking.SelectedItem = value.HandshakeString;
                txtPhone.Text = value.TelephoneNumber;
            }
        }
        #endregion

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

        }
    }

}
