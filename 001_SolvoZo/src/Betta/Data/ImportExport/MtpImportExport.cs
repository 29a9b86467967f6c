using System;
using System.Collections;
using System.IO;
using System.Threading.Tasks;

namespace SolvoZo.Betta.Data.ImportExport
{
    /// <summary>
    /// The import of a measurement package file (MTPX) into the core's database: set up with
    /// the "Core" and the "FileName", DoImport reads the package on a worker thread, stores its
    /// records (MtpDatabaseHelper.SendToDatabase) and then calls the callback.
    /// </summary>
    public class MtpImportExport : IDataImport
    {
        private Core core;
        private string fileName;
        private MtpXFile package;
        private string status = "";
        private bool complete;

        public string Name
        {
            get { return "MTP"; }
        }

        public string FileExtension
        {
            get { return "mtp"; }
        }

        public string[] ImportProperties
        {
            get { return new[] { "Core", "FileName" }; }
        }

        public int CmdLineImportMaxArguments
        {
            get { return 0; }
        }

        public int Progress
        {
            // Reads 100 once the import has finished (or failed), and 0 before DoImport has made
            // the package.
            get { return complete ? 100 : package == null ? 0 : package.Progress; }
        }

        public string Status
        {
            // While the package is running, its own Status shows. Once finished, it shows
            // "Complete" or the message of the caught exception.
            get { return package != null && !complete ? package.Status : status; }
        }

        public bool Complete
        {
            get { return complete; }
        }

        public void SetupImport(IDictionary properties)
        {
            core = (Core)properties["Core"];
            fileName = (string)properties["FileName"];
            // Reset so that Progress and Status follow this import rather than the last one.
            complete = false;
        }

        public void DoImport(Action callback)
        {
            // The work and the callback both run on a thread-pool thread, not on the caller's
            // thread.
            Task.Run(() =>
            {
                try
                {
                    package = new MtpXFile(Name, new Zip.WindowsZipFactory());
                    using (FileStream stream = File.OpenRead(fileName))
                    {
                        // Only a zip package is read. An MTP (gzip) or Unknown file ends here, and
                        // its message becomes the Status.
                        if (MtpXFile.Detect(stream, new Zip.WindowsZipFactory()) != MtpInfo.Format.MTPXLEGACY)
                        {
                            throw new InvalidDataException("Not a measurement package: " + fileName);
                        }
                        package.Import(stream, MtpInfo.ImportMode.Complete);
                    }
                    MtpDatabaseHelper.SendToDatabase(package.Instruments, package.Groups, package.OrganisationObjects,
                        package.Measurements, core.MainDatabase, core, Path.GetFileName(fileName));
                    status = "Complete";
                }
                catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException || ex is Database.DBException)
                {
                    status = ex.Message;
                }
                finally
                {
                    // Set before the callback, so the callback sees Complete true and the final
                    // Status.
                    complete = true;
                    callback?.Invoke();
                }
            });
        }
    }
}
