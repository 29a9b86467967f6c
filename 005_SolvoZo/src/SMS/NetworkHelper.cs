using System;
using System.ComponentModel;
using System.Diagnostics;
using SolvoZo.SMS.Error;

namespace SolvoZo.SMS
{
    /// <summary>
    /// Adds inbound allow rules to the Windows firewall (through netsh, the firewall's own tool).
    /// </summary>
    public static class NetworkHelper
    {
        /// <summary>
        /// Lets the program accept connections: TCP, or UDP when udp is set.
        /// </summary>
        public static bool AddFirewallApplicationRule(string name, string path, bool udp)
        {
            return RunNetsh(name, "advfirewall firewall add rule name=\"" + name + "\" dir=in action=allow enable=yes program=\"" + path + "\" protocol=" + (udp ? "UDP" : "TCP"));
        }

        /// <summary>
        /// Lets the Windows service serviceName, run from path, accept connections: TCP, or UDP when
        /// udp is set.
        /// </summary>
        public static bool AddFirewallServiceRule(string name, string path, string serviceName, bool udp)
        {
            return RunNetsh(name, "advfirewall firewall add rule name=\"" + name + "\" dir=in action=allow enable=yes program=\"" + path + "\" service=\"" + serviceName + "\" protocol=" + (udp ? "UDP" : "TCP"));
        }

        private static bool RunNetsh(string name, string arguments)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("netsh", arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (Process p = Process.Start(psi))
                {
                    p.WaitForExit();
                    return p.ExitCode == 0;
                }
            }
            catch (Win32Exception ex)
            {
                Logger.Warning(ex, Const.LOGGER_CATEGORY, "Firewall rule not added", name);
                return false;
            }
        }
    }
}
