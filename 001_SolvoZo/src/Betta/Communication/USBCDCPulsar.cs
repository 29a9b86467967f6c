/*
 * USBCDC variant that only swaps the vendor and product IDs, so the inherited ListDevices reads
 * that device's registry key, and that makes Create return this type.
 */
using SolvoZo.Betta.Communication;

namespace SolvoZo.Betta.Communication
{
    internal class USBCDCPulsar : USBCDC
    {
        protected override ushort VendorId
        {
            get { return 0x2C20; }
        }

        protected override ushort ProductId
        {
            get { return 0x1563; }
        }

        #region Connection Implementation
        public USBCDCPulsar()
        {
            type = "USB-CDCPulsar";

            EOL = 0x0D;
        }
        public USBCDCPulsar(ConnectionInfo info)
            : base(info)
        {
            type = "USB-CDCPulsar";

            EOL = 0x0D;
        }


        /// <summary>
        /// Overridden so connections created from this instance keep this subtype and its IDs.
        /// </summary>
        public override Connection Create(ConnectionInfo connInfo)
        {
            return ( new USBCDCPulsar(connInfo));
        }
        #endregion

        public override string ToString()
        {
            return "USB";
        }
    }

}
