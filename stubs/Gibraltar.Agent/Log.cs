// Stand-in for Gibraltar.Agent.Log of the Gibraltar (Loupe) logging agent, which no registry serves.
// Written from its callers (SolvoZo.SMS.Error.LoupeLogger, the Goldfish program's window and button
// tracing): each message is appended as one line to a plain log file.
using System;
using System.IO;
using System.Text;

namespace Gibraltar.Agent
{
    /// <summary>
    /// Writes log messages to the file of the current session,
    /// &lt;LocalApplicationData&gt;/Logs/&lt;product&gt;/&lt;application&gt;.log.
    /// </summary>
    public static class Log
    {
        private static readonly object sync = new object();
        private static string logFile;

        /// <summary>
        /// The file that messages are written to; set by StartSession, else named after the entry
        /// assembly on the first message.
        /// </summary>
        internal static string LogFile
        {
            get
            {
                lock (sync)
                {
                    if (logFile == null)
                    {
                        string name = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name ?? "Application";
                        logFile = MakePath(name, name);
                    }
                    return logFile;
                }
            }
        }

        public static void StartSession(string product, string application)
        {
            lock (sync)
            {
                logFile = MakePath(product, application);
            }
            Write("Information", "Session", "Session started", product + " " + application, null);
        }

        public static void EndSession()
        {
            Write("Information", "Session", "Session ended", null, null);
        }

        public static void Critical(string category, string caption, string description)
        {
            Write("Critical", category, caption, description, null);
        }

        public static void Critical(Exception exception, string category, string caption, string description)
        {
            Write("Critical", category, caption, description, exception);
        }

        public static void Error(string category, string caption, string description)
        {
            Write("Error", category, caption, description, null);
        }

        public static void Error(Exception exception, string category, string caption, string description)
        {
            Write("Error", category, caption, description, exception);
        }

        public static void Warning(string category, string caption, string description)
        {
            Write("Warning", category, caption, description, null);
        }

        public static void Warning(Exception exception, string category, string caption, string description)
        {
            Write("Warning", category, caption, description, exception);
        }

        public static void Information(string category, string caption, string description)
        {
            Write("Information", category, caption, description, null);
        }

        public static void Information(Exception exception, string category, string caption, string description)
        {
            Write("Information", category, caption, description, exception);
        }

        public static void Verbose(string category, string caption, string description)
        {
            Write("Verbose", category, caption, description, null);
        }

        private static string MakePath(string product, string application)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Logs", product);
            return Path.Combine(folder, application + ".log");
        }

        private static void Write(string severity, string category, string caption, string description, Exception exception)
        {
            StringBuilder line = new StringBuilder();
            line.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append('\t').Append(severity).Append('\t')
                .Append(category).Append('\t').Append(caption);
            if (!string.IsNullOrEmpty(description))
                line.Append('\t').Append(description);
            if (exception != null)
                line.Append(Environment.NewLine).Append(exception);
            line.Append(Environment.NewLine);

            string file = LogFile;
            lock (sync)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.AppendAllText(file, line.ToString());
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }
}
