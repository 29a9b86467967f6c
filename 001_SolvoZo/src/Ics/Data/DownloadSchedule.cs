/*
 * Decides from configured times of day whether a scheduled download is due since the last one, and
 * which of the configured data types to fetch. Both methods read the Types and Times lists, which
 * the constructor creates empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvoZo.Ics.Data
{
    public class DownloadSchedule
    {
        public bool AutoDownloadNew { get; set; }
        public List<String> Types { get; private set; }
        public List<TimeSpan> Times { get; private set; }

        public DownloadSchedule()
        {
            Types = new List<string>();
            Times = new List<TimeSpan>();
        }

        public static readonly DownloadSchedule DEFAULT = new DownloadSchedule();

        public bool ShouldDownloadNow(DateTime lastDownload, DateTime current)
        {
            TimeSpan lastTime;
            // A last download on an earlier day counts as midnight today, so times already passed
            // today still trigger.
            if (lastDownload.Date < current.Date)
            {
                lastTime = TimeSpan.Zero;
            }
            else
            {
                lastTime = lastDownload.TimeOfDay;
            }

            TimeSpan currentTime = current.TimeOfDay;
            // Example: last 08:00, now 13:00, times 06:00 and 12:00 gives true through 12:00
            // alone; an empty Times list always gives false.
            return Times.Any(x => lastTime < x && x <= currentTime);
        }

        internal IList<string> GetTypes(IList<string> pending = null)
        {
            List<String> list = new List<string>();
            // With no pending types every configured type is returned; otherwise TimeHistory and
            // ThirdOctave are added only alongside Measurement.
            if (pending == null || pending.Count == 0)
            {
                list.AddRange(Types);
            }
            else
            {
                if (pending.Contains("Measurement") && Types.Contains("Measurement"))
                {
                    list.Add("Measurement");

                    if (Types.Contains("TimeHistory"))
                    {
                        list.Add("TimeHistory");
                    }

                    if (Types.Contains("ThirdOctave"))
                    {
                        list.Add("ThirdOctave");
                    }
                }

                if (pending.Contains("Event") && Types.Contains("Event"))
                {
                    list.Add("Event");
                }
            }

            return list;
        }
    }
}
