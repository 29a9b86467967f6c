using System.Collections.Generic;
using System.IO;

namespace SolvoZo.Betta.Communication
{
    /// <summary>
    /// An instrument that shows itself as a USB mass-storage drive: the instruments read and write
    /// its files (the "setting" file and the data folders) under the drive's root, which
    /// ConnectionInfo.DeviceName holds, ending in a separator ("E:\"; on Linux the folder the drive
    /// is mounted on). A drive has no line for text commands: what is sent goes nowhere.
    /// </summary>
    internal class USBMSD : Connection
    {
        public USBMSD()
        {
            type = "USB-MSD";
        }

        public USBMSD(ConnectionInfo info)
            : base(info)
        {
            type = "USB-MSD";
        }

        public override Connection Create(ConnectionInfo connInfo)
        {
            return new USBMSD(connInfo);
        }

        /// <summary>
        /// The drives that are ready and hold an instrument's "setting" file at their root.
        /// </summary>
        public override IList<ConnectionInfo> ListDevices()
        {
            List<ConnectionInfo> list = new List<ConnectionInfo>();
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                if (!drive.IsReady)
                    continue;

                string root = drive.RootDirectory.FullName;
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    root += Path.DirectorySeparatorChar;
                if (File.Exists(root + "setting"))
                    list.Add(new ConnectionInfo { DeviceName = root });
            }
            return list;
        }

        /// <summary>
        /// Connected while the drive's root is there: it goes when the instrument is unplugged.
        /// </summary>
        public override bool IsConnected
        {
            get { return base.IsConnected && Directory.Exists(ConnectionInfo.DeviceName); }
        }

        public override int Send(byte[] data)
        {
            return 0;
        }

        protected override void Receive()
        {
        }

        public override bool SupportsAutoDetect
        {
            get { return true; }
        }

        public override int Priority
        {
            get { return 35; }
        }

        /// <summary>
        /// The local USB link on which the Download window offers time history, octaves and audio.
        /// </summary>
        public override ConnectionMethod Method
        {
            get { return ConnectionMethod.UsbHid; }
        }
    }
}
