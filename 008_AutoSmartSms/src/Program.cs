using System.ServiceProcess;

namespace AutoSmartSms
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
                new AutoSmartSms()
            });
        }
    }
}
