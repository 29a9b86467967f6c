/*
 * Decides whether elevation must be requested for the current Windows version and user, and opens
 * a directory's access list to the built-in Users group. The two methods are independent and keep
 * no state.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace SolvoZo.SMS
{
    public static class AdminHelper
    {
        /// <summary>
        /// Any OS major version of 6 or above, such as 6.1, returns true for every user. Version 5
        /// returns true only when the current user is not in Administrators, and older versions
        /// return false.
        /// </summary>
        public static bool RequiresAdminUAC()
        {
            Version v = Environment.OSVersion.Version;
            if (v.Major >= 6)
            {
                return true;
            }
            else if (v.Major == 5)
            {
                var identity = WindowsIdentity.GetCurrent();
                var principal = new WindowsPrincipal(identity);
                return !principal.IsInRole(WindowsBuiltInRole.Administrator);
            }

            return false;
        }

        public static bool GrantAccess(string fullPath)
        {
            try
            {
                DirectoryInfo dInfo = new DirectoryInfo(fullPath);
                DirectorySecurity dSecurity = dInfo.GetAccessControl();
                // Full control for Users is inherited by files and subfolders. NoPropagateInherit
                // stops inheritance below the directory's immediate children.
                dSecurity.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), FileSystemRights.FullControl, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow));
                dInfo.SetAccessControl(dSecurity);
                return true;
            }
            catch (Exception)
            {
            }
            // Reached when any step throws, such as a missing directory or a denied ACL write.
            return false;
        }
    }
}
