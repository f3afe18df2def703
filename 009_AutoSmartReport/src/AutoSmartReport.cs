/*
 * Runs as a Windows service that, once on a set day of each month, passes the connection string
 * from ASmartProcessorObjects to ARelatorios.Processar. OnStart copies the report settings from
 * the registry into ARelatorios' static fields and into this class, then starts a one-second
 * timer. Each tick returns at once unless today is that day and no run has yet been marked for
 * today. Errors are only written to the log, so the timer keeps running after any failure.
 */
using System;
using System.Timers;
using SmartProcessor;
using Microsoft.Win32;
using System.ServiceProcess;
using Timer = System.Timers.Timer;

namespace AutoSmartReport
{
    public class AutoSmartReport : ServiceBase
    {
        Timer timerRelatorios;

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Day of the month on which the reports are sent, once that day.
        /// </summary>
        int nDiaVendasConsignadas = 1;

        /// <summary>
        /// Date of the last run. The 1900 start never equals today, so the first tick on the set
        /// day runs. It is held only in memory, so a new process started on that day sends again.
        /// </summary>
        DateTime dtUltimoEnvio = new DateTime(1900, 1, 1);

        public AutoSmartReport()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                RegistryKey RK = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\SeltaLia\SmartServices\");
                if (RK != null)
                {
                    ARelatorios.bEnviarVendasConsignadas = Convert.ToBoolean(RK.GetValue("EnviarVendasConsignadas", false));
                    ARelatorios.nPeriodoVendasConsignadas = Convert.ToInt32(RK.GetValue("PeriodoVendasConsignadas", 0));
                    ARelatorios.strRelatoriosPathTicket = RK.GetValue("RelatoriosPathTicket", "").ToString();
                    // A value above the month's length (31 in April, say) or below 1 never matches
                    // DateTime.Today.Day, so no run happens that month.
                    nDiaVendasConsignadas = Convert.ToInt32(RK.GetValue("DiaVendasConsignadas", 1));
                    RK.Close();
                }

                timerRelatorios = new Timer(1000);
                timerRelatorios.Elapsed += new ElapsedEventHandler(TimerRelatorios_Elapsed);
                timerRelatorios.Start();

                AObjects.WriteErrorLog("Serviço de envio de relatórios iniciado com sucesso!");
            }
            catch (Exception ex)
            {
                AObjects.WriteErrorLog(ex.Message);
            }
        }

        protected override void OnStop()
        {
            if (timerRelatorios != null)
            {
                timerRelatorios.Enabled = false;
            }
            AObjects.WriteErrorLog("Serviço de envio de relatórios parado com sucesso!");
        }

        private void TimerRelatorios_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (DateTime.Today.Day != nDiaVendasConsignadas || dtUltimoEnvio == DateTime.Today)
            {
                return;
            }
            // Marked before Processar starts, so ticks that arrive while it runs return above. A
            // run that throws still counts as done for the day.
            dtUltimoEnvio = DateTime.Today;
            AObjects.WriteErrorLog("A iniciar envio de relatórios");
            try
            {
                ARelatorios.Processar(ASmartProcessorObjects.GetConnectionString());
            }
            catch (Exception ex)
            {
                AObjects.WriteErrorLog(ex.Message);
            }
            AObjects.WriteErrorLog("Envio de relatórios concluído");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "AutoSmartReport";
        }
    }
}
