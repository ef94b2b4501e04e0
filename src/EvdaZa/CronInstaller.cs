using System.Management;
using System.ServiceProcess;
using System.DirectoryServices;
using System.Configuration.Install;
using System.ComponentModel;
using System.Collections;
using System.Security.Principal;
using System.Collections.Generic;
using System.Net.Sockets;

namespace EvdaZa
{
    [RunInstaller(true)]
    public class CronInstaller : Installer
    {
        private ServiceProcessInstaller processInstaller;
        private ServiceInstaller serviceInstaller;

        public CronInstaller()
        {
            // Instantiate installers for process and services


            processInstaller = new ServiceProcessInstaller();
            serviceInstaller = new ServiceInstaller();


            // The services run under the system account
            processInstaller.Account = ServiceAccount.LocalSystem;
            // The services are started automatically
            serviceInstaller.StartType = ServiceStartMode.Automatic;

            // ServiceName must equal those on ServiceBase derived classes.
            serviceInstaller.ServiceName = "EvdaZa";
            serviceInstaller.Description = "This service is used to perform virtual machine management tasks.";
            serviceInstaller.DisplayName = "EvriDor HyperV Management";


            // Add installers to collection. Order is not important.
            Installers.Add(serviceInstaller);
            Installers.Add(processInstaller);

        }

        protected override void OnBeforeInstall(IDictionary savedState)
        {
            try
            {
                // stops service
                using (ServiceController sc = new ServiceController("EvdaZa"))
                if (sc != null)
                {

                    if (sc.Status == ServiceControllerStatus.Running || sc.Status == ServiceControllerStatus.StartPending || sc.Status == ServiceControllerStatus.Paused)
                    {
                        sc.Stop();
                        sc.Close();

                        try
                        {
                            //unistalls service file: while updating it might be in use
                            Uninstall(savedState);
                        }
                        catch { }

                    }
                }
            }
            catch { }


            base.OnBeforeInstall(savedState);
        }

    }

}
