using System;
using Gibraltar.Agent;

namespace SolvoZo.SMS.Error
{
    /// <summary>
    /// Logger backend that hands every entry to the Gibraltar agent's Log (stubs/Gibraltar.Agent
    /// writes them to the session's log file).
    /// </summary>
    public class LoupeLogger : LoggerBase
    {
        public override void Start(string productName, string applicationName)
        {
            Log.StartSession(productName, applicationName);
        }

        public override void Stop()
        {
            Log.EndSession();
        }

        public override void Exception(Exception ex, string category)
        {
            Log.Error(ex, category, ex.Message, null);
        }

        public override void Critical(string category, string caption, string description)
        {
            Log.Critical(category, caption, description);
        }

        public override void Critical(Exception ex, string category, string caption, string description)
        {
            Log.Critical(ex, category, caption, description);
        }

        public override void Error(string category, string caption, string description)
        {
            Log.Error(category, caption, description);
        }

        public override void Error(Exception ex, string category, string caption, string description)
        {
            Log.Error(ex, category, caption, description);
        }

        public override void Warning(string category, string caption, string description)
        {
            Log.Warning(category, caption, description);
        }

        public override void Warning(Exception ex, string category, string caption, string description)
        {
            Log.Warning(ex, category, caption, description);
        }

        public override void Information(string category, string caption, string description)
        {
            Log.Information(category, caption, description);
        }

        public override void Information(Exception ex, string category, string caption, string description)
        {
            Log.Information(ex, category, caption, description);
        }

        /// <summary>
        /// Registers the embedded database engine's messages with the log. That engine cannot be
        /// had (SQLite stands in its place and sends nothing to the log),
        /// so there is nothing to register.
        /// </summary>
        public static void RegisterVistaDB()
        {
        }
    }
}
