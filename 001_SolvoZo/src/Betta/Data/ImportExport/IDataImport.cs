using System;
using System.Collections;

namespace SolvoZo.Betta.Data.ImportExport
{
    /// <summary>
    /// An import of measurements from another program's file or database. The caller sets it up
    /// with the properties it names (ImportProperties: "Core", "FileName" ...), starts it with
    /// DoImport, and follows Progress (0 to 100) and Status until Complete; the callback is
    /// called when it has finished.
    /// </summary>
    public interface IDataImport
    {
        int Progress { get; }
        string Status { get; }
        string Name { get; }
        string FileExtension { get; }
        string[] ImportProperties { get; }
        int CmdLineImportMaxArguments { get; }
        bool Complete { get; }

        void SetupImport(IDictionary properties);
        void DoImport(Action callback);
    }
}
