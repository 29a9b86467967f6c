/*
 * Hooks the application's three global exception sources in the App constructor. These are
 * unhandled exceptions on any thread, uncaught exceptions on the WPF dispatcher, and faulted tasks
 * whose exceptions were never observed. Each handler logs the exception under the "Error.App"
 * category and then shows it through FatalErrorDisplay.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using SolvoZo.SMS.Error;


namespace SolvoZo.Goldfish.Client
{
    public partial class App : Application
    {
        private const string LOGGER_CATEGORY_ERROR = "Error.App";
        public const string PIPE_NAME = "SolvoZo_NoiseTools_Pipe";
        public Mutex mutex;
        public App()
        {
            // Turns on visual styles for any Windows Forms controls the application uses.
            System.Windows.Forms.Application.EnableVisualStyles();
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            // e.Handled is not set, so after logging and display WPF still treats the dispatcher
            // exception as unhandled.
            DispatcherUnhandledException += Current_DispatcherUnhandledException;
            // This event fires only when a faulted task whose exception nobody read is finalized,
            // so it may come long after the failure.
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
        }

        private void TaskScheduler_UnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            Logger.Exception(e.Exception, LOGGER_CATEGORY_ERROR);
            FatalErrorDisplay.Show(e.Exception);
        }

        private void Current_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Logger.Exception(e.Exception, LOGGER_CATEGORY_ERROR);
            FatalErrorDisplay.Show(e.Exception);
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Logger.Exception((Exception)e.ExceptionObject, LOGGER_CATEGORY_ERROR);
            FatalErrorDisplay.Show((Exception)e.ExceptionObject);
        }
    }
}
