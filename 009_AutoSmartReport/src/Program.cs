using System.ServiceProcess;

namespace AutoSmartReport
{
    static class Program
    {
        /// <summary>
        /// Ponto de entrada principal para o aplicativo.
        /// </summary>
        static void Main()
        {
            ServiceBase.Run(new ServiceBase[]
            {
                new AutoSmartReport()
            });
        }
    }
}
