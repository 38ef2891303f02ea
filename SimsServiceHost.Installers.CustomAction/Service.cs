/*
 * Starts and stops the Windows service named SIMSServicesManager. Failures, such as a missing or
 * already-stopped service, are logged instead of thrown.
 */
using System;
using System.ServiceProcess;

namespace SimsServiceHost.Installers.CustomAction
{
    public class Service
    {
        private const string Simsservicesmanager = "SIMSServicesManager";

        public void Start()
        {
            Logger.Write("Starting Service");
            try
            {
                using (var serviceController = new ServiceController(Simsservicesmanager))
                    serviceController.Start();
            }
            catch (Exception ex)
            {
                Logger.Write("Starting Service Failed", ex);
            }
        }

        public void Stop()
        {
            Logger.Write("Stopping Service");
            try
            {
                using (var serviceController = new ServiceController(Simsservicesmanager))
                {
                    serviceController.Stop();

                    // WaitForStatus without a timeout blocks until the service reports Stopped.
                    serviceController.WaitForStatus(ServiceControllerStatus.Stopped);
                }
            }
            catch (Exception ex)
            {
                Logger.Write("Stopping Service Failed", ex);
            }
        }
    }
}
