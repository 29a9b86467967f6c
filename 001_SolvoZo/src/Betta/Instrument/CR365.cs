/*
 * Models a CR:365 as a CR247 with its own type tag, whose peripheral status reports power as
 * all-false and zero unless the instrument is on external power.
 */
using SolvoZo.Betta.Communication;

namespace SolvoZo.Betta.Instrument
{
    internal class CR365 : CR247
    {
        #region Constructors

        public CR365()
            : this(null, null)
        {
        }

        public CR365(Connection conn, Core core)
            : base(conn, core)
        {
            type = "CR:365";
        }

        #endregion

        public override InstrumentBase Create(Connection conn, Core core)
        {
            return new CR365(conn, core);
        }

        public override PeripheralStatus GetPeripheralStatus()
        {
            var status = base.GetPeripheralStatus();

            var power = status.Power;

            if (!power.IsOnExternalPower) // CR:365 does not even support non-USB powering
            {
                // Only the power part is swapped; memory, GPS, modem, WiFi, Ethernet, microphone
                // and case state are copied from the base status into a new PeripheralStatus.
                power = new PowerStatus(false, false, false, 0, 0);
            }

            return new PeripheralStatus(power, status.Memory, status.Gps, status.Modem, status.WiFi, status.Ethernet, status.Microphone, status.IsCaseOpen);
        }
    }
}
