using System;
using System.Linq;

using Gibraltar.Agent;

namespace SolvoZo.SMS.Error
{
	public static class SessionExtensions
	{
		/// <summary>
		/// Indicates if the session is new and recent
		/// </summary>
		/// <param name="session"></param>
		/// <returns>New and recent indicator</returns>
		public static bool IsNewAndRecent(this Gibraltar.Agent.SessionSummary session)
		{
			if (session.Status == SessionStatus.Running)
			{
				// never new for running sessions.
				return false;
			}
			bool isNew = true;
			try
			{
                // Reads a non-public field of the agent's summary by reflection; a renamed field
                // makes GetField return null and the call throws.
                object underlyingSummary = typeof(SessionSummary).GetField("m_WrappedISessionSummary", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(session);
                // The loaded type is only needed for its IsNew property; any failure here leaves
                // isNew true.
                isNew = (bool)System.Reflection.Assembly.GetAssembly(typeof(Gibraltar.Agent.SessionSummary)).GetType("Loupe.Extensibility.Data.ISessionSummary", true).GetProperty("IsNew", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public).GetValue(underlyingSummary, null);

                // If the call fails, we'll just default to true.
            }
			catch (Exception ex)
			{
				// A failed lookup is logged but not rethrown, so the session is still judged on
				// its end time alone.
				Logger.Warning(ex, "SessionExtensions", "Failed to get the IsNew flag from the session.");
			}

			//now, base off the time the session closed, and whether it was still new.
			if (isNew)
			{
				// A new session counts only if it ended within the last calendar month, measured
				// in local time.
				return session.EndDateTime > DateTime.Now.AddMonths(-1);
			}

			return false;
		}

		/// <summary>
		/// Determines if the session contains any critical messages or terminated abnormally
		/// </summary>
		public static bool IsCriticalOrCrashed(this SessionSummary session)
		{
			// Either condition alone is enough; a crash with no critical messages still returns
			// true.
			return (session.CriticalCount > 0) || (session.Status == SessionStatus.Crashed);
		}
	}
}
