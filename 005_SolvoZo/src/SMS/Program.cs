/*
 * Main picks a mode from the command-line arguments. With one argument, it runs or test-runs the
 * service, or installs or uninstalls it through the runtime's InstallUtil and then exits. With two
 * arguments, the first is a verb and the second a software GUID: the update is handed to the
 * service through a task client, installed directly before the service is restarted, or installed
 * on a worker thread while a progress form shows its status. Any other argument count opens the
 * main window. The Windows Forms paths start the logger and register an ApplicationExit handler
 * that stops it.
 */
using SolvoZo.SMS.Data;
using SolvoZo.SMS.Error;
using SolvoZo.SMS.Update;
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;

namespace SolvoZo.SMS {
  static class Program {
    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
      // A single argument that matches none of the four switches falls through every branch, so
      // Main returns without doing anything.
      if (args.Length == 1) {
        if (args[0] == "/service") {
          Service.Run();
        }
        else if (args[0] == "/testservice") {
          Service.TestRun();
        }
        else if (args[0] == "/installservice") {
          // InstallUtil comes from the running framework's directory and runs in the executable's
          // folder, so the bare assembly name resolves there.
          ProcessStartInfo psi = new ProcessStartInfo {
            FileName = RuntimeEnvironment.GetRuntimeDirectory() + "InstallUtil.exe",
            Arguments = "QuanoVia.exe",
            WorkingDirectory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location)
          };
          using (var p = Process.Start(psi)) {
            p.WaitForExit();
            // The install log and state files are deleted only when InstallUtil exits with 0, but
            // the firewall rules below are added whatever the exit code.
            if (p.ExitCode == 0) {
              File.Delete(Const.SMS_PATH + @"QuanoVia.InstallLog");
              File.Delete(Const.SMS_PATH + @"QuanoVia.InstallState");
              File.Delete(Const.SMS_PATH + @"InstallUtil.InstallLog");
            }
          }
          NetworkHelper.AddFirewallServiceRule("QuanoVia", Const.SMS_PATH + @"QuanoVia.exe", Const.SERVICE_NAME, false);
          NetworkHelper.AddFirewallApplicationRule("QuanoVia", Const.SMS_PATH + @"QuanoVia.exe", false);
          Environment.Exit(0);
        }
        else if (args[0] == "/uninstallservice") {
          ProcessStartInfo psi = new ProcessStartInfo {
            FileName = RuntimeEnvironment.GetRuntimeDirectory() + "InstallUtil.exe",
            Arguments = "/u QuanoVia.exe",
            WorkingDirectory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location)
          };
          using (var p = Process.Start(psi)) {
            p.WaitForExit();
          }
          Environment.Exit(0);
        }
      }
      else if (args.Length == 2) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.ApplicationExit += Application_ApplicationExit;
        Logger.LoggerClass = new LoupeLogger();
        Logger.Start("QuanoVia", "Application");
        // This load happens before any branch's GetSoftwareInfo lookup, including for an unknown
        // verb.
        SMSManager.LoadSMSInfo();
        if (args[0] == "Update") {
          SoftwareInfo sw = SMSManager.GetSoftwareInfo(Guid.Parse(args[1]));
          using (SMSTaskClient tc = new SMSTaskClient()) {
            // If Connect or Install returns false, no form is shown and the process reaches
            // Environment.Exit(0) below.
            if (tc.Connect()) {
              // Handlers are attached before Install, which starts listening for the service's
              // events, so none is missed.
              UpdateProgress up = new UpdateProgress(sw);
              tc.InstallComplete += (x, y) => {
                  up.Finished(y.Successful);
                  if (y.Successful) {
                    if (y.RestartRequired) {
                      MessageBox.Show(SolvoZo.AutoUpdate.Languages.AutoUpdate.RestartRequired, SolvoZo.AutoUpdate.Languages.AutoUpdate.NewTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else {
                      try {
                        using (Process p = new Process()) {
                          p.StartInfo.WorkingDirectory = sw.InstallPath;
                          p.StartInfo.FileName = sw.Executable;
                          p.Start();
                        }
                      }
                      catch (Exception) {
                      }
                    }
                  }
                };
                tc.StatusChanged += (x, y) => {
                  up.SetStatus(y.Status);
                };
              if (tc.Install(sw)) {
                // Run blocks until the progress form closes. The task client is disposed only
                // after that.
                Application.Run(up);
              }
            }
          }
        }
        else if (args[0] == "Service") {
          SoftwareInfo sw = SMSManager.GetSoftwareInfo(Guid.Parse(args[1]));
          // The install runs synchronously with no UI. The last-updated time is recorded only when
          // DoInstall returns true.
          using (UpdaterV2 u = new UpdaterV2(sw)) {
            Logger.Information(Const.LOGGER_CATEGORY, "Installing update", null);
            if (u.DoInstall()) {
              SMSManager.SetLastUpdated(sw, DateTime.Now);
            }
            // The service is started even after a failed install, unless it is already running or
            // starting. An InvalidOperationException, such as for a service that doesn't exist, is
            // ignored.
            using (ServiceController c = new ServiceController(sw.ServiceName)) {
              try {
                if (c.Status != ServiceControllerStatus.Running && c.Status != ServiceControllerStatus.StartPending) {
                  Logger.Information(Const.LOGGER_CATEGORY, "Restarting service", sw.ServiceName);
                  c.Start();
                }
              }
              catch (InvalidOperationException) {
              }
            }
          }
        }
        else if (args[0] == "Install") {
          SoftwareInfo sw = SMSManager.GetSoftwareInfo(Guid.Parse(args[1]));
          UpdateProgress up = new UpdateProgress(sw);
          // The install runs on a pool thread so the UI thread is free to run the form. SetStatus
          // and Finished are called from that worker thread.
          ThreadPool.QueueUserWorkItem(x => {
            using (UpdaterV2 u = new UpdaterV2(sw)) {
              u.StatusChanged += (a, b) => {
                up.SetStatus(b.Status);
              };
              bool result = u.DoInstall();
              if (result) {
                SMSManager.SetLastUpdated(sw, DateTime.Now);
              }
              up.Finished(result);
            }
          });
          Application.Run(up);
        }
        // Every two-argument path ends here, including one with an unrecognised verb.
        Environment.Exit(0);
      }
      else {
        // Reached with zero arguments or with three or more.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.ApplicationExit += Application_ApplicationExit;
        Logger.LoggerClass = new LoupeLogger();
        Logger.Start("QuanoVia", "Application");
        Application.Run(new MainWindow());
      }
    }

    /// <summary>
    /// Registered only on the Windows Forms paths, so the service modes never run it.
    /// </summary>
    static void Application_ApplicationExit(object sender, EventArgs e) {
      Logger.Stop();
    }
  }
}
