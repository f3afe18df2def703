using ServiceControl;

namespace SmartServices
{
    public class AServiceInfo
    {
        public void InstallService(string strExecutavel, string strServico, string strDescricao)
        {
            ServiceManager.Install(strExecutavel, strServico, strDescricao);
        }

        public void StartService(string strServico)
        {
            ServiceManager.Start(strServico);
        }

        public void StopService(string strServico)
        {
            ServiceManager.Stop(strServico);
        }

        public void UnInstallService(string strServico)
        {
            ServiceManager.Remove(strServico);
        }

        public string FindService(string strServico)
        {
            switch (ServiceManager.Query(strServico))
            {
                case ServiceState.Running:
                    return "Iniciado";
                case ServiceState.Stopped:
                    return "Parado";
                default:
                    return "Não instalado";
            }
        }
    }
}
