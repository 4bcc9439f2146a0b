using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace SyreRia.Service
{
    /// <summary>
    /// Installer run by --INSTALL / --UNINSTALL (ManagedInstallerClass over this exe): registers the
    /// service under the same name and display name as SyreRia.InstallUtils /InstallService does.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            var process_installer = new ServiceProcessInstaller();
            process_installer.Account = ServiceAccount.LocalSystem;

            var service_installer = new ServiceInstaller();
            service_installer.ServiceName = "SyreRia.Service";
            service_installer.DisplayName = "SyreRia Service";
            service_installer.StartType = ServiceStartMode.Automatic;

            Installers.Add(process_installer);
            Installers.Add(service_installer);
        }
    }
}
