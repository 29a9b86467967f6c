using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace SolvoZo.SMS
{
    /// <summary>
    /// What InstallUtil registers for QuanoVia.exe (Program /installservice): the update service,
    /// started automatically as LocalSystem.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
            Installers.Add(new ServiceInstaller
            {
                ServiceName = Const.SERVICE_NAME,
                DisplayName = Const.SERVICE_NAME,
                StartType = ServiceStartMode.Automatic
            });
        }

        /// <summary>
        /// The service manager starts the executable with /service (Program.Main's service mode).
        /// </summary>
        protected override void OnBeforeInstall(System.Collections.IDictionary savedState)
        {
            Context.Parameters["assemblypath"] = "\"" + Context.Parameters["assemblypath"] + "\" /service";
            base.OnBeforeInstall(savedState);
        }
    }
}
