/*
 * Gives the program one static entry point for logging, and forwards each call unchanged to the
 * LoggerBase instance stored in LoggerClass. Callers must assign LoggerClass before calling Start,
 * then log through the severity methods, then call Stop. Every logging method returns silently
 * while LoggerClass is null, so messages sent before setup are dropped instead of failing.
 */
using System;

namespace SolvoZo.SMS.Error
{
    public static class Logger
    {
        #region Properties

        /// <summary>
        /// All callers in the process share this instance. Assigning another instance redirects
        /// every later call, and setting it to null turns the logging methods into no-ops.
        /// </summary>
        public static LoggerBase LoggerClass { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Unlike the logging methods, this has no null check, so LoggerClass must be assigned
        /// first or this throws a NullReferenceException.
        /// </summary>
        public static void Start(string productName, string applicationName)
        {
            LoggerClass.Start(productName, applicationName);
        }

        /// <summary>
        /// Has the same precondition as Start: a null LoggerClass makes this throw.
        /// </summary>
        public static void Stop()
        {
            LoggerClass.Stop();
        }

        public static void Exception(Exception ex, string category)
        {
            if (LoggerClass == null)
                return;

            LoggerClass.Exception(ex, category);
        }

        /// <summary>
        /// When the caller omits the description, the implementation receives null, so LoggerBase
        /// subclasses must handle a null description.
        /// </summary>
        public static void Critical(string category, string caption, string description = null)
        {
            if (LoggerClass == null)
                return;

            LoggerClass.Critical(category, caption, description);
        }

        public static void Critical(Exception ex, string category, string caption, string description = null)
        {
            if (LoggerClass == null)
                return;

            LoggerClass.Critical(ex, category, caption, description);
        }

        public static void Error(string category, string caption, string description = null)
        {
            if (LoggerClass == null)
                return;

            LoggerClass.Error(category, caption, description);
        }

        public static void Error(Exception ex, string category, string caption, string description = null)
        {
            if (LoggerClass == null)
                return;

            LoggerClass.Error(ex, category, caption, description);
        }

        public static void Warning(string category, string caption, string description = null)
        {
            if (LoggerClass == null)
                return;

            LoggerClass.Warning(category, caption, description);
        }

        public static void Warning(Exception ex, string category, string caption, string description = null)
        {
            if (LoggerClass == null)
                return;

            LoggerClass.Warning(ex, category, caption, description);
        }

        public static void Information(string category, string caption, string description = null)
        {
            if (LoggerClass == null)
                return;

            LoggerClass.Information(category, caption, description);
        }

        public static void Information(Exception ex, string category, string caption, string description = null)
        {
            if (LoggerClass == null)
                return;

            LoggerClass.Information(ex, category, caption, description);
        }

        #endregion
    }
}
