/*
 * Defines the contract that a concrete logger implements and that Logger forwards to. It has a
 * Start/Stop lifecycle, a category-only Exception entry, and Critical, Error, Warning and
 * Information methods, each with and without an exception.
 */
using System;

namespace SolvoZo.SMS.Error
{
    public abstract class LoggerBase
    {
        public abstract void Start(string productName, string applicationName);

        public abstract void Stop();

        public abstract void Exception(Exception ex, string category);

        /// <summary>
        /// The description has no default here; Logger passes null when its caller omits it.
        /// </summary>
        public abstract void Critical(string category, string caption, string description);

        public abstract void Critical(Exception ex, string category, string caption, string description);

        public abstract void Error(string category, string caption, string description);

        public abstract void Error(Exception ex, string category, string caption, string description);

        public abstract void Warning(string category, string caption, string description);

        public abstract void Warning(Exception ex, string category, string caption, string description);

        public abstract void Information(string category, string caption, string description);

        public abstract void Information(Exception ex, string category, string caption, string description);
    }
}
