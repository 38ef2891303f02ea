using SimsService.Runner;

namespace SimsService.Log4Net
{
    public static class Bootstrapper
    {
        /// <summary>
        /// An unstarted runner that logs its own steps, and failures of the child's loader, to {logPath}\{ApplicationName}.log.
        /// </summary>
        public static ServiceRunner ServiceWithLog4Net(ServiceParameter serviceParameter, string logPath)
        {
            return new ServiceRunner(serviceParameter, new Log4NetLogger(logPath, serviceParameter.ApplicationName), logPath);
        }
    }
}
