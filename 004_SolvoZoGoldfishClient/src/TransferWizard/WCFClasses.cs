#region using

using System;
using System.Windows;
using System.Windows.Threading;
using System.IO;
using SolvoZo.Goldfish.Data;
using SolvoZo.Goldfish.Languages;
using System.ServiceModel;
using System.ServiceModel.Discovery;
using Microsoft.Win32;
using SolvoZo.Betta.Communication;
using System.Drawing;
using System.Drawing.Imaging;

#endregion

namespace SolvoZo.Goldfish.Client.TransferWizard
{
    #region TWComputerName
    /// <summary>
    /// Used to display Preferred databases and the connected databases.
    /// The computer name is separately stored as strings.
    /// </summary>
    public class TWComputerName
    {
        /// <summary>
        /// Name of the computer
        /// </summary>
        private string computerName;
        /// <summary>
        /// Connection flag.
        /// </summary>
        private bool connected;

        /// <summary>
        /// Creates the entry with the given computer name.
        /// </summary>
        public TWComputerName(string s)
	    {
            computerName = s;
	    }

        /// <summary>
        /// Gets and sets the name.
        /// </summary>
        public string Name
        {
            get { return this.computerName; }
            set { this.computerName = value; }
        }

        /// <summary>
        /// Gets and sets the connection status. 
        /// True is connected, False is not connected.
        /// </summary>
        public bool Connect
        {
            get { return connected; }
            set { this.connected = value; }
        }
    }
    #endregion

    #region TWDatabase
    /// <summary>
    /// This is the class to display the available databases.
    /// </summary>
    class TWDatabase
    {
        /// <summary>
        /// Name of the database.
        /// </summary>
        public string database;

        /// <summary>
        /// Size of the database.
        /// </summary>
        public string size;

        /// <summary>
        /// Location where the database is located.
        /// </summary>
        public string path;

        /// <summary>
        /// Gets and sets the name of the database.
        /// </summary>
        public string Database
        {
            get { return this.database; }
            set { this.database = value; }
        }

        /// <summary>
        /// Gets and sets the size of the database.
        /// </summary>
        public string Size
        {
            get { return this.size; }
            set { this.size = value; }
        }

        /// <summary>
        /// Gets and sets the path of the database.
        /// </summary>
        public string Path
        {
            get { return this.path; }
            set { this.path = value; }
        }
    }
    #endregion
    #region intcontract
    /// <summary>
    /// WCF message contract carrying only measurement ids as a header; MustUnderstand makes the
    /// receiver reject the message if it cannot process the header.
    /// </summary>
    [MessageContract]
    public class intAsContract
    {
        [MessageHeader(MustUnderstand = true)]
        public int[] measId;
    }
    #endregion intcontract

    #region FakeMeasurement
    /// <summary>
    /// Measurement summary sent entirely as headers; start time and duration are split into integer
    /// parts rather than date types.
    /// </summary>
    [MessageContract]
    public class FakeMeasurement
    {
        [MessageHeader(MustUnderstand = true)]
        public int measId;
        [MessageHeader(MustUnderstand = true)]
        public int StartTimeDay;
        [MessageHeader(MustUnderstand = true)]
        public int StartTimeMonth;
        [MessageHeader(MustUnderstand = true)]
        public int StartTimeYear;
        [MessageHeader(MustUnderstand = true)]
        public int StartTimeHour;
        [MessageHeader(MustUnderstand = true)]
        public int StartTimeMinute;
        [MessageHeader(MustUnderstand = true)]
        public int StartTimeSecond;
        [MessageHeader(MustUnderstand = true)]
        public int DurationDay;
        [MessageHeader(MustUnderstand = true)]
        public int DurationHour;
        [MessageHeader(MustUnderstand = true)]
        public int DurationMinute;
        [MessageHeader(MustUnderstand = true)]
        public int DurationSecond;
        [MessageHeader(MustUnderstand = true)]
        public string Name;
        [MessageHeader(MustUnderstand = true)]
        public string Instrument;
        [MessageHeader(MustUnderstand = true)]
        public string Person;
        [MessageHeader(MustUnderstand = true)]
        public string Place;
        [MessageHeader(MustUnderstand = true)]
        public string Project;
    }
    #endregion

    #region remote transfer

    /// <summary>
    /// Streamed file transfer: name and length travel as headers, and the stream must be the only
    /// body member for WCF streaming.
    /// </summary>
    [MessageContract]
    public class RemoteTransfer : IDisposable
    {
        [MessageHeader(MustUnderstand = true)]
        public string FileName;

        [MessageHeader(MustUnderstand = true)]
        public long Length;

        [MessageBodyMember(Order = 1)]
        public Stream FileByteStream;

        /// <summary>
        /// Clearing the field after disposing makes repeated Dispose calls harmless.
        /// </summary>
        public void Dispose()
        {
            if (FileByteStream != null)
            {
                FileByteStream.Dispose();
                FileByteStream = null;
            }
        }
    }
    #endregion remote transfer

    #region messageBox
    public partial class MessageBoxAllowAccess : Window
    {
        bool yes = false;
        bool clicked = false;

        public MessageBoxAllowAccess(string name)
        {
            this.InitializeComponent();
            this.Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("window")));
            // Kept topmost, and put back on top whenever it loses focus, so the access request is
            // not hidden behind other windows.
            this.Topmost = true;
            this.Deactivated += new EventHandler(Window_Deactivated);
            this.message.Text = string.Format(Goldfish.Languages.Language.AllowAccessToComputer, name);
            this.Title = Squid.Languages.Language.Connecting;
            this.btnNo.Content = Goldfish.Languages.Language.No;
            this.btnYes.Content = Goldfish.Languages.Language.Yes;


            this.Closing += new System.ComponentModel.CancelEventHandler(MessageBoxAllowAccess_Closing);
        }

        /// <summary>
        /// Closing without a button counts as a refusal, since yes stays false; the short pause
        /// gives a waiting thread time to see the flag.
        /// </summary>
        void MessageBoxAllowAccess_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!clicked)
            {
                clicked = true;
                System.Threading.Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Polls every 100 ms until a button or closing sets clicked; calling it on the UI thread
        /// would block the buttons it waits for.
        /// </summary>
        public bool WaitForResopnce()
        {
            while (!clicked)
            {
                System.Threading.Thread.Sleep(100);
            }
            return yes;
        }

        /// <summary>
        /// Yes sets the answer before the flag, so a waiting thread that sees clicked also sees the
        /// answer.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            yes = true;
            clicked = true;
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            clicked = true;
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
            (sender as Window).Topmost = true;
        }
    }
    #endregion
}
