/*
 * Wraps a calendar slot as a scheduler appointment whose Subject is a multi-line text built from
 * its time range, its measurement setting and the on/off state of each named trigger. The caller
 * sets Item and TriggerNames, and trigger names are matched to the slot's flags by position.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Language = SolvoZo.Goldfish.Languages.Language;
using Telerik.Windows.Controls.ScheduleView;
using SolvoZo.Goldfish.Languages;

namespace SolvoZo.Betta.GUI.Data
{
    public class CalendarDayItem : Appointment
    {
        private GFData.CalendarSlot item;

        /// <summary>
        /// Starts empty, so Subject lists no triggers until names are supplied.
        /// </summary>
        private IList<string> triggerNames = new string[0];
        
        public CalendarDayItem() : base()
        {
            
        }

        public IList<string> TriggerNames
        {
            get
            {
                return triggerNames;
            }
            set
            {
                triggerNames = value;
            }
        }

        public GFData.CalendarSlot Item
        {
            get
            {
                return item;
            }
            set
            {
                this.item = value;
            }
        }

        public override string Subject
        {
            get
            {
                StringBuilder rtn = new StringBuilder();
                rtn.Append(this.Start.ToShortTimeString());
                rtn.Append(" - ");
                rtn.AppendLine(this.End.ToShortTimeString());

                // Item must be set before Subject is read. A zero duration and TimeSpan.MaxValue
                // act as markers for not measuring and for a single measurement; any other value
                // is shown as a repeat interval.
                if (this.Item.MeasurementDuration == TimeSpan.Zero)
                    rtn.AppendLine(SolvoZo.Squid.Languages.Language.NotMeasuring);
                else if (this.Item.MeasurementDuration == TimeSpan.MaxValue)
                    rtn.AppendLine(SolvoZo.Squid.Languages.Language.SingleMeasurement);
                else
                {
                    rtn.Append(SolvoZo.Goldfish.Languages.Language.Repeat);
                    rtn.Append(": ");
                    // The h specifier gives only the hours component, so 1 hour 30 minutes shows
                    // as 1:30 and any day part is left out.
                    rtn.AppendLine(item.MeasurementDuration.ToString("h\\:mm"));
                }
                for (int x = 0; x < triggerNames.Count; x++)
                {
                    rtn.AppendLine();
                    rtn.Append(triggerNames[x]);
                    rtn.Append(": ");
                    // Name x is paired with the slot's indexed flag x, so the slot must answer for
                    // every index below the number of names.
                    if (this.Item[x])
                        rtn.Append(SolvoZo.Goldfish.Languages.Language.On);
                    else
                        rtn.Append(SolvoZo.Goldfish.Languages.Language.Off);
                }
                return rtn.ToString();
            }
            set
            {
                // do nothing
            }
        }

        /// <summary>
        /// Shorter than Subject: only the start and end times, on one line.
        /// </summary>
        public override string ToString()
        {
            StringBuilder rtn = new StringBuilder();
            rtn.Append(this.Start.ToShortTimeString());
            rtn.Append(" - ");
            rtn.Append(this.End.ToShortTimeString());
            return rtn.ToString();
        }

    }
}
