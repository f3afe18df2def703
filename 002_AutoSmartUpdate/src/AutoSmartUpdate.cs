/*
 * Windows service that runs a scheduled program update and then an optional database update.
 * OnStart reads the settings once from a LocalMachine registry key into fields that the timer and
 * event handlers later share. If the settings are enabled and both the address and the path are
 * set, it starts a timer that fires every minute. Each tick compares the stored hour and minute
 * with the clock and, on a match, calls AUpdate.Update. When AUpdate reports progress -1, the
 * handler applies database changes if smartticket.xml is present. Errors are logged rather than
 * rethrown.
 */
using System;
using System.ServiceProcess;
using SmartProcessor;
using System.Timers;
using Microsoft.Win32;
using System.ComponentModel;
using System.IO;

namespace AutoSmartUpdate
{
    public class AutoSmartUpdate : ServiceBase
    {
        private Timer timerUpdateProgramado;
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// This default marks "no scheduled time", and the tick handler does nothing while the
        /// field still equals it.
        /// </summary>
        DateTime dtUpdate = new DateTime(1900, 1, 1);
        String strUpdateEndereco = "";
        String strUpdatePath = "";

        public AutoSmartUpdate()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                RegistryKey rkSmartServices = null;

                try
                {
                    rkSmartServices = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\SeltaLia\SmartServices\");
                }
                catch (Exception exc)
                {
                    AObjects.WriteErrorLog(exc.Message);
                    // Returning here leaves no timer, so the service keeps running but never
                    // updates.
                    return;
                }

                bool boolTicket = false;
                if (rkSmartServices != null)
                {
                    // A missing value falls back to its default. For example, if the key exists
                    // but has no UpdateAtivarTicket value, boolTicket is false and no timer
                    // starts.
                    boolTicket = Convert.ToBoolean(rkSmartServices.GetValue("UpdateAtivarTicket", false));
                    dtUpdate = Convert.ToDateTime(rkSmartServices.GetValue("Update", new DateTime(1900, 1, 1)));
                    strUpdateEndereco = rkSmartServices.GetValue("UpdateEnderecoTicket", "").ToString();
                    strUpdatePath = rkSmartServices.GetValue("UpdatePathTicket", "").ToString();

                    rkSmartServices.Close();
                }

                // All three conditions are needed, because an update without an address or a path
                // cannot run.
                if (boolTicket && strUpdateEndereco != "" && strUpdatePath != "")
                {
                    // A 60000 ms interval means each wall-clock minute is normally checked about
                    // once.
                    timerUpdateProgramado = new Timer(60 * 1000); // 60 seconds
                    timerUpdateProgramado.Elapsed += new ElapsedEventHandler(TimerUpdateProgramado_Elapsed);
                    timerUpdateProgramado.Enabled = true;
                    timerUpdateProgramado.Start();

                    AObjects.WriteErrorLog("Serviço de atualização programado iniciado com sucesso!");
                }
            }
            catch (Exception exc)
            {
                AObjects.WriteErrorLog(exc.Message);
            }
        }

        protected override void OnStop()
        {
            try
            {
                if (timerUpdateProgramado != null)
                {
                    // Disabling the timer only stops further ticks; the timer object is not
                    // disposed here.
                    timerUpdateProgramado.Enabled = false;
                }

                AObjects.WriteErrorLog("Serviço de atualização parado com sucesso!");
            }
            catch (Exception exc)
            {
                AObjects.WriteErrorLog(exc.Message);
            }
        }

        private void TimerUpdateProgramado_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Only the hour and minute are compared and the date part is ignored, so the update
            // repeats every day. For example, a stored time of 03:15 matches the tick whose
            // current time is 03:15.
            if (dtUpdate != new DateTime(1900, 1, 1))
            {
                if (dtUpdate.Hour == DateTime.Now.Hour)
                {
                    if(dtUpdate.Minute == DateTime.Now.Minute)
                    {
                        AObjects.WriteErrorLog("A iniciar 1º atualização programada");

                        OnUpdate();
                    }
                }
            }
        }

        private void OnUpdate()
        {
            try
            {
                // The handler is subscribed before Update so the completion signal is caught, and
                // it removes itself once it sees -1.
                AUpdate.ProgressBar += new AUpdate.ProcessarProgressBarEventHandler(AUpdate_ProgressBar);

                AUpdate.Update(strUpdatePath, strUpdateEndereco);
            }
            catch(Exception exc)
            {
                AObjects.WriteErrorLog(exc.Message);
            }
        }

        void AUpdate_ProgressBar(object sender, AUpdate.ProcessarProgressBarEventArgs e)
        {
            // The value -1 signals that the update is finished, and all other progress values are
            // ignored.
            if (e.nProgressBar == -1)
            {
                AObjects.WriteErrorLog("Atualização programada concluída!");
                AUpdate.ProgressBar -= new AUpdate.ProcessarProgressBarEventHandler(AUpdate_ProgressBar);

                String conString = ASmartProcessorObjects.GetConnectionString();
                // An empty connection string skips the database step, and only the program update
                // remains.
                if (conString != "")
                {
                    AUpdate.ProgressBar -= new AUpdate.ProcessarProgressBarEventHandler(AUpdate_ProgressBar);
                    try
                    {
                        // Database changes come from smartticket.xml in the update path. If the
                        // file is absent, only the program update is applied.
                        String strXmlFileTicket = Path.Combine(strUpdatePath, "smartticket.xml");

                        AObjects.WriteErrorLog(strXmlFileTicket);

                        if (File.Exists(strXmlFileTicket))
                        {
                            ASmartProcessorObjects.UpdateDatabase(strUpdatePath, conString, true, null);

                            AObjects.WriteErrorLog("BD atualizada!");
                        }
                    }
                    catch(Exception exc)
                    {
                        // ToString logs the full exception, including its stack trace, rather than
                        // just the message.
                        AObjects.WriteErrorLog(exc.ToString());
                    }
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Releases the container that InitializeComponent creates.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
}
