using System.ServiceProcess;

namespace AutoSmartUpdate
{
    static class Program
    {
        /// <summary>
        /// Ponto de entrada principal para a aplicação.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new AutoSmartUpdate()
            };
            // Blocks and hands control to the Windows service control manager until the service
            // stops.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
