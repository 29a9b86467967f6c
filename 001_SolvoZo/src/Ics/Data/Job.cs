/*
 * Describes a download request identified by a Guid, carrying serial and model numbers and a list
 * of type strings, with subclasses that add either a start/end time or integer Id and sub-Id
 * lists. Equals and GetHashCode use only Id, while CompareDownload compares request content and
 * ignores Id. Each override of CompareDownload accepts only a job of its own subclass, then defers
 * to the base for the shared fields.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;


namespace SolvoZo.Ics.Data
{
    public class DownloadJob
    {
        public Guid Id { get; set; }

        public String SerialNumber { get; set; }

        public String ModelNumber { get; set; }

        public IList<string> Types { get; set; }

        /// <summary>
        /// Kept out of JSON because it is derived: for SerialNumber "S1", ModelNumber "M:2/3" and
        /// Id g it yields "S1-M23_g.mtp", with colons and slashes stripped from the model only.
        /// </summary>
        [JsonIgnore]
        public virtual string ResultBlobName
        {
            get
            {
                StringBuilder blobname = new StringBuilder();
                blobname.Append(SerialNumber);
                blobname.Append("-");
                blobname.Append(ModelNumber.Replace(":", "").Replace("/", ""));
                blobname.Append("_");
                blobname.Append(Id.ToString());
                blobname.Append(".mtp");
                return blobname.ToString();
            }
        }

        public override bool Equals(object obj)
        {
            // The exact runtime type must match, so a DownloadJob never equals a TimedDownloadJob,
            // even if both have the same Id.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            return Equals((DownloadJob)obj);
        }

        /// <summary>
        /// Only Id decides equality, which matches GetHashCode, so jobs with different content but
        /// one Id count as the same in sets and dictionaries.
        /// </summary>
        public bool Equals(DownloadJob obj)
        {
            return this.Id.Equals(obj.Id);
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        internal virtual bool CompareDownload(DownloadJob job)
        {
            if (!(SerialNumber == job.SerialNumber &&
                 ModelNumber == job.ModelNumber))
            {
                return false;
            }

            // Lists are compared element by element in order; a null list matches only another
            // null list, so null and empty differ.
            if (this.Types != null && job.Types != null)
            {
                return this.Types.SequenceEqual(job.Types);
            }
            else
            {
                return this.Types == job.Types;
            }
        }
    }


    public class TimedDownloadJob : DownloadJob
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        internal override bool CompareDownload(DownloadJob job)
        {
            if (job is TimedDownloadJob)
            {
                TimedDownloadJob timedjob = (TimedDownloadJob)job;

                // Both times must match exactly before the shared fields are checked.
                return StartTime == timedjob.StartTime && EndTime == timedjob.EndTime && base.CompareDownload(job);
            }
            return false;
        }
    }

    public class LimitedDownloadJob : DownloadJob
    {
        public IList<int> IdList { get; set; }
        public IList<int> SubIdList { get; set; }

        internal override bool CompareDownload(DownloadJob job)
        {
            if (job is LimitedDownloadJob)
            {
                if (!base.CompareDownload(job))
                {
                    return false;
                }
                LimitedDownloadJob limitjob = (LimitedDownloadJob)job;

                // Uses the same null-versus-list rule as Types, applied in turn to IdList and
                // SubIdList.
                if (this.IdList != null && limitjob.IdList != null)
                {

                    if (!this.IdList.SequenceEqual(limitjob.IdList))
                    {
                        return false;
                    }
                }
                else if (this.IdList != limitjob.IdList)
                {
                    return false;
                }

                if(this.SubIdList != null && limitjob.SubIdList != null)
                {
                    return this.SubIdList.SequenceEqual(limitjob.SubIdList);
                }

                return this.SubIdList == limitjob.SubIdList;

            }
            return false;
        }
    }

}
