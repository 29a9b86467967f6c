/*
 * Reads the assembly version stored in a managed file's metadata and reports a missing or
 * unreadable file as an exception.
 */
using System;
using System.IO;
using System.Reflection;

namespace SolvoZo.SMS
{
    class AssemblyHelper
    {
        public static System.Version GetVersion(string path)
        {
            if (File.Exists(path) == false)
            {
                throw new FileNotFoundException("Cannot find file", path);
            }

            try
            {
                return AssemblyName.GetAssemblyName(path).Version;
            }
            catch (Exception ex)
            {
                // A file that exists but has no readable assembly name is rethrown with the cause
                // as inner exception.
                throw new ArgumentException("Unable to get version from file", "path", ex);
            }
        }
    }

}
