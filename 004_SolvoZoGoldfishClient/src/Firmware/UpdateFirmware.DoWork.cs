using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using SolvoZo.Betta.GFData;
using SolvoZo.Betta.Instrument;
using SolvoZo.Localisation;
using SolvoZo.SMS.Error;

namespace SolvoZo.Goldfish.Client.Firmware
{
    public partial class UpdateFirmware
    {
        /// <summary>
        /// Runs the pack's stages (update.xml) in order on the worker: each reports its stage and
        /// progress, and the first that fails ends the update with failed set. Commands go to the
        /// instrument through its Connection; restart and format go through the settings file on
        /// its drive.
        /// </summary>
        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            currentState = new UpdateState();
            startTime = DateTime.Now;
            // DeviceName is joined with no separator, so a device name of E:\ gives E:\setting.
            string settingsFile = instrument.Connection.ConnectionInfo.DeviceName + "setting";

            try
            {
                for (int i = 0; i < updateStages.ItemsElementName.Length; i++)
                {
                    // Read again for every stage, because restart and runcheck stages can replace
                    // instrument through WaitForInstrument.
                    connection = instrument.Connection;
                    ItemsChoiceType type = updateStages.ItemsElementName[i];

                    // Stages are reported from 1, and after the last one Length + 1 marks the end.
                    // With three stages the reports are 1, 2, 3, then 4.
                    currentState.stage = i + 1;
                    currentState.Progress = -1;
                    currentState.ProgressText = "";
                    bw.ReportProgress(0, currentState);

                    // Only the kinds below are acted on. Command, Run, Upload, Wait and Reboot
                    // match no case, so such a stage is reported and then passed over.
                    switch (type)
                    {
                        case ItemsChoiceType.transfer:
                            updateStagesCommand command = (updateStagesCommand)updateStages.Items[i];
                            currentState.ProgressText = StringManager.GetString(command.message);
                            bw.ReportProgress(0, currentState);

                            instrument.StopCommunication();
                            // If Send or the wait throws, StartCommunication below is not reached
                            // and the catch ends the update.
                            connection.Send(command.Value + '\r');
                            if (!String.IsNullOrEmpty(command.response))
                            {
                                WaitForResponse(command.response, INSTRUMENT_WAIT_TIME);
                            }
                            else
                            {
                                // When no response is set, the stage only pauses 5 s before going
                                // on.
                                Thread.Sleep(5000);
                            }
                            instrument.StartCommunication();
                            break;

                        case ItemsChoiceType.ClearMemory:
                            currentState.ProgressText = SolvoZo.Goldfish.Languages.Language.ClearingMemory;
                            bw.ReportProgress(0, currentState);

                            bool cleared = false;
                            // Up to 5 tries, with a 5 s pause after each failure. That is at most
                            // 25 s of pauses before the update fails.
                            for (int attempt = 0; !cleared && attempt < 5; attempt++)
                            {
                                cleared = instrument.ClearMemory();
                                if (!cleared)
                                {
                                    Thread.Sleep(5000);
                                }
                            }
                            if (!cleared)
                            {
                                failed = true;
                                return;
                            }
                            break;

                        case ItemsChoiceType.restart:
                            currentState.ProgressText = SolvoZo.Goldfish.Languages.Language.RestartingInstrument;
                            bw.ReportProgress(0, currentState);

                            instrument.StopCommunication();
                            SettingsStream.Command(settingsFile, CMD_RESOURCE_RESTART);
                            // Waits 15 s before polling for the instrument and 5 s after it is
                            // found. The instrument found is used from the next stage on.
                            Thread.Sleep(15000);
                            instrument = WaitForInstrument(INSTRUMENT_WAIT_TIME, INSTRUMENT_WAIT_COUNT);
                            Thread.Sleep(5000);
                            break;

                        case ItemsChoiceType.runcheck:
                            updateStagesRun run = (updateStagesRun)updateStages.Items[i];
                            currentState.ProgressText = StringManager.GetString(run.message);
                            bw.ReportProgress(0, currentState);

                            // firmwarePath is joined with no separator. When that file does not
                            // exist, the name is looked up in the application folder instead.
                            string program = File.Exists(firmwarePath + run.Value) ? firmwarePath + run.Value
                                : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, run.Value);
                            // The device name and current version are appended with spaces
                            // between. A null arguments attribute leaves a leading space. For
                            // example, -c with E:\ and 1.2 gives -c E:\ 1.2.
                            string arguments = (run.arguments ?? "") + " " + instrument.Connection.ConnectionInfo.DeviceName + " " + currentVersion;

                            // UseShellExecute must stay false for the redirection to work. Both
                            // streams are read asynchronously, so neither pipe fills up and blocks
                            // the program.
                            Process p = Process.Start(new ProcessStartInfo(program, arguments)
                            {
                                WindowStyle = ProcessWindowStyle.Hidden,
                                RedirectStandardError = true,
                                RedirectStandardOutput = true,
                                UseShellExecute = false,
                                CreateNoWindow = true
                            });
                            p.ErrorDataReceived += p_ErrorDataReceived;
                            p.OutputDataReceived += p_OutputDataReceived;
                            p.BeginErrorReadLine();
                            p.BeginOutputReadLine();
                            // WaitForExit without a timeout also waits until the redirected output
                            // has been read to its end.
                            p.WaitForExit();

                            // 0: done; 2: done, the instrument reconnects; anything else: failed
                            if (p.ExitCode == 2)
                            {
                                instrument = WaitForInstrument(INSTRUMENT_WAIT_TIME, INSTRUMENT_WAIT_COUNT);
                                Thread.Sleep(5000);
                            }
                            else if (p.ExitCode != 0)
                            {
                                failed = true;
                                return;
                            }
                            break;

                        case ItemsChoiceType.upload:
                            updateStagesUpload upload = (updateStagesUpload)updateStages.Items[i];
                            if (!DoUpload(currentState, upload.target, upload.Value, settingsFile))
                            {
                                failed = true;
                                return;
                            }
                            break;

                        case ItemsChoiceType.format:
                            currentState.ProgressText = SolvoZo.Goldfish.Languages.Language.OptimiseStorage;
                            bw.ReportProgress(0, currentState);
                            if (!Format(settingsFile))
                            {
                                failed = true;
                                return;
                            }
                            break;

                        case ItemsChoiceType.wait:
                            currentState.ProgressText = SolvoZo.Goldfish.Languages.Language.PleaseWait;
                            bw.ReportProgress(0, currentState);
                            // delay is in seconds, so 30 gives 30 000 ms. A negative delay makes
                            // Thread.Sleep throw, which the catch turns into a failed update.
                            // Above 2 147 483 the product overflows int.
                            Thread.Sleep(((updateStagesWait)updateStages.Items[i]).delay * 1000);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, LOGGER_CATEGORY_INFO, "Exception during firmware update: " + ex.Message, "");
                failed = true;
                return;
            }

            // Every failure path returns earlier, so this final report is sent only when all
            // stages succeeded.
            currentState.stage = updateStages.ItemsElementName.Length + 1;
            currentState.Progress = -1;
            currentState.ProgressText = "";
            bw.ReportProgress(0, currentState);
        }
    }
}
