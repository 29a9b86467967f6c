/*
 * Builds an enabled DatabaseInfo from a file path; its text form is ID, Size and Path separated by
 * runs of spaces.
 */
using System.IO;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Database;

namespace SolvoZo.Goldfish.Client.Transferring
{
    class DatabaseInfoOverload : DatabaseInfo
    {
        public DatabaseInfoOverload(string path)
        {
            this.Path = path;
            this.Enabled = true;
        }

        public override string ToString()
        {
            return this.ID + "   " + this.Size + "    " + this.Path;
        }
    }
}
