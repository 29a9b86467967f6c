// Stand-in for Gibraltar.Agent.SessionSummary and SessionStatus of the Gibraltar (Loupe) logging agent,
// which no registry serves. Written from its caller (SolvoZo.SMS.Error.SessionExtensions): the summary
// of one logged session.
using System;

namespace Gibraltar.Agent
{
    public enum SessionStatus
    {
        Running,
        Normal,
        Crashed
    }

    public class SessionSummary
    {
        public SessionSummary(SessionStatus status, DateTime endDateTime, int criticalCount)
        {
            Status = status;
            EndDateTime = endDateTime;
            CriticalCount = criticalCount;
        }

        public SessionStatus Status { get; }

        public DateTime EndDateTime { get; }

        public int CriticalCount { get; }
    }
}
