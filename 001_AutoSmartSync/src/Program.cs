using System.ServiceProcess;

namespace AutoSmartSync
{
    static class Program
    {
        /// <summary>
        /// Ponto de entrada principal para o aplicativo.
        /// </summary>
        static void Main()
        {
            // Blocks under the Service Control Manager until the service stops.
            ServiceBase.Run(new ServiceBase[]
            {
                new AutoSmartSync()
            });
        }
    }
}
