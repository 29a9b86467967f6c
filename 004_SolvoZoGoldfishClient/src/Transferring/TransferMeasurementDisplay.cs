/*
 * Display record for one measurement: name, type, instrument, start and end times, last factory
 * calibration and id, with properties over some fields and a derived Duration.
 */
using System;

namespace SolvoZo.Goldfish.Client.Transferring
{
    public class TransferMeasurementDisplay
    {
        public string name;
        public string type;
        public DateTime startDate;
        public DateTime endDate;
        public DateTime lastFactoryCal;
        public int id;
        public string Instrument;

        public TimeSpan Duration
        {
            get
            {
                // End minus start: 10:00 to 10:30 gives 30 minutes, and an end before the start
                // gives a negative span.
                return endDate - startDate;
            }
        }

        public string Name
        {
            get
            {
                return name;
            }

            set
            {
                name = value;
            }
        }

        public DateTime Start
        {
            get
            {
                return startDate;
            }
            set
            {
                startDate = value;
            }
        }

        /// <summary>
        /// Lower-case property over the Instrument field, so both names reach the same value.
        /// </summary>
        public string instrument
        {
            set
            {
                Instrument = value;
            }
            get
            {
                return Instrument;
            }
        }

        public TransferMeasurementDisplay(string pName, string pType, DateTime pstart, DateTime pend, int pid, DateTime last, string instru)
        {
            name = pName;
            type = pType;
            Instrument = instru;
            startDate = pstart;
            endDate = pend;
            lastFactoryCal = last;
            id = pid;
        }

        /// <summary>
        /// Name and type with three spaces between, for example "Run1   Sound".
        /// </summary>
        public override String ToString()
        {
            return name + "   " + type;
        }
    }
}
