using System.Collections.Generic;
using System.Linq;
using SolvoZo.Betta.Instrument;
using SolvoZo.GUILibrary;

namespace SolvoZo.Goldfish.Client
{
    /// <summary>
    /// The jobs that the command line (Program, then ProcessCommandLineArguments), the common tasks
    /// and the cloud links hand to the main window, which its other parts call and no part holds.
    /// </summary>
    public partial class Main
    {
        /// <summary>
        /// Imports the measurements of a transfer package (/import, a bare .mtp file, a shared cloud
        /// file, the sample data) through the import window. deleteAfterImport removes the file
        /// once imported (a downloaded copy); recentDisplayNameOverride names the import in the
        /// recently imported tree.
        /// </summary>
        internal void DoMTPImport(string file, bool deleteAfterImport, string recentDisplayNameOverride = null)
        {
            DoMTPImport(new List<string> { file }, deleteAfterImport, recentDisplayNameOverride);
        }

        internal void DoMTPImport(IList<string> files, bool deleteAfterImport, string recentDisplayNameOverride = null)
        {
            Import import = new Import(core, files, deleteAfterImport, recentDisplayNameOverride);
            import.Owner = this;
            import.ShowDialog();
            PopulateTrees();
        }

        /// <summary>
        /// Opens the given database file (/open, a bare database file, or the database of a .crnta
        /// audio store) in place of the current one and fills the trees from it.
        /// </summary>
        private void OpenDatabaseFile(string file)
        {
            core.Reload(file, null);
            PopulateTrees();
        }

        /// <summary>
        /// /task Download: the download window of the first connected instrument; none is shown
        /// when no instrument is connected.
        /// </summary>
        private void DoDownloadTask()
        {
            Download.ShowWindow(this, core, core.ConnectedInstrumentsList.FirstOrDefault());
        }

        /// <summary>
        /// /task Configure: the configure window of the first connected instrument, behind the
        /// instrument configuration password when one is set, with the settings page of the plug-in
        /// whose type is the instrument's.
        /// </summary>
        private void DoConfigureTask()
        {
            SLM instrument = core.ConnectedInstrumentsList.FirstOrDefault();
            if (instrument == null)
            {
                return;
            }
            if (!string.IsNullOrEmpty(core.Settings.InstrumentConfigPassword))
            {
                PasswordInputBox pwdInput = new PasswordInputBox();
                pwdInput.ShowDialog(SolvoZo.Goldfish.Languages.Language.EnterPassword_, SolvoZo.Goldfish.Languages.Language.NoiseTools);
                if (pwdInput.Password != core.Settings.InstrumentConfigPassword)
                {
                    return;
                }
            }
            InstrumentSettings configDialog = plugins.InstrumentSettingsPlugins.Where(x => x.Type == instrument.InstrumentTypeName).Select(x => x.Create(core, instrument)).FirstOrDefault();
            if (configDialog != null)
            {
                InstrumentConfigure.ShowWindow(core, instrument, configDialog);
            }
        }
    }
}
