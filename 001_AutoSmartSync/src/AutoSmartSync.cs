/*
 * Windows service that reads its sync settings from a registry key on start and, when sync is
 * enabled and an address is set, runs two timers. The scheduled timer ticks every minute and calls
 * Sync_BCK when the clock matches a stored hour and minute. The cyclic timer calls Sync_POS at an
 * interval taken from a stored date. Both paths go through OnSync, which opens a SQL connection
 * and hands it to SmartProcessor.ASync. The fields set in OnStart are read by the timer handlers.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security;
using System.Security.Cryptography;
using System.Timers;
using SmartProcessor;
using System.Threading;
using Microsoft.Win32;
using System.ServiceProcess;
using Timer = System.Timers.Timer;

namespace AutoSmartSync
{
    public class AutoSmartSync : ServiceBase
    {
        Timer timerSyncProgramado;
        Timer timerSyncCiclico;

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// 1900-01-01 marks an unset value: the scheduled handler skips while dtSyncBCK equals it,
        /// and dtSyncPOS is measured as an offset from it.
        /// </summary>
        DateTime dtSyncBCK = new DateTime(1900, 1, 1);
        DateTime dtSyncPOS = new DateTime(1900, 1, 1);

        /// <summary>
        /// Passed to both sync calls; while empty, OnStart creates no timers.
        /// </summary>
        string strSyncEndereco = "";

        public AutoSmartSync()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                RegistryKey RK = null;
                try
                {
                    // If the key is absent, this returns null and every setting keeps its default,
                    // so no timer starts.
                    RK = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\SeltaLia\SmartServices\");
                }
                catch (Exception ex)
                {
                    AObjects.WriteErrorLog(ex.Message);
                    return;
                }

                bool SyncAtivarTicket = false;
                if (RK != null)
                {
                    // Each missing value falls back to the default given here.
                    SyncAtivarTicket = Convert.ToBoolean(RK.GetValue("SyncAtivarTicket", false));
                    dtSyncBCK = Convert.ToDateTime(RK.GetValue("SyncBCK", new DateTime(1900, 1, 1)));
                    dtSyncPOS = Convert.ToDateTime(RK.GetValue("SyncPOS", new DateTime(1900, 1, 1)));
                    strSyncEndereco = RK.GetValue("SyncEnderecoTicket", "").ToString();
                    RK.Close();
                }

                if (SyncAtivarTicket == true && strSyncEndereco != "")
                {
                    //timer programado timer_elapsed é chamado a cada 60 mil milisegundos
                    timerSyncProgramado = new Timer(60000);
                    timerSyncProgramado.Elapsed += new ElapsedEventHandler(TimerSyncProgramado_Elapsed);
                    timerSyncProgramado.Enabled = true;
                    timerSyncProgramado.Start();

                    AObjects.WriteErrorLog("Serviço de sincronização programado iniciado com sucesso!");

                    //timer ciclico timerSyncCiclico com intervalo definido por dtSyncPOS
                    timerSyncCiclico = new Timer(dtSyncPOS.Subtract(new DateTime(1900, 1, 1)).TotalMilliseconds);
                    timerSyncCiclico.Elapsed += new ElapsedEventHandler(TimerSyncCiclico_Elapsed);
                    timerSyncCiclico.Enabled = true;
                    timerSyncCiclico.Start();

                    AObjects.WriteErrorLog("Serviço de sincronização ciclica iniciado com sucesso!");
                }
            }
            catch (Exception ex)
            {
                AObjects.WriteErrorLog(ex.Message);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread each time the cyclic interval elapses.
        /// </summary>
        private void TimerSyncCiclico_Elapsed(object sender, ElapsedEventArgs e)
        {
            AObjects.WriteErrorLog("A iniciar sincronização ciclica");
            OnSync(true);
            AObjects.WriteErrorLog("Sincronização ciclica concluída");
         }

        protected override void OnStop()
        {
            try
            {
                if (timerSyncCiclico != null)
                {
                    // Disabling stops further Elapsed events; a null check covers the case where
                    // OnStart never created the timer.
                    timerSyncCiclico.Enabled = false;
                }
                
                if (timerSyncProgramado != null)
                {
                    timerSyncProgramado.Enabled = false;
                }

                AObjects.WriteErrorLog("Serviço de sincronização parado com sucesso!");
            }
            catch (Exception ex)
            {
                AObjects.WriteErrorLog(ex.Message);
            }
        }

        private void TimerSyncProgramado_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Only the hour and minute are compared, and the date part is ignored. A stored time
            // of 02:15 fires on a one-minute tick that falls within 02:15 local time.
            if (dtSyncBCK != new DateTime(1900, 1, 1))
            {
                if (dtSyncBCK.Hour == DateTime.Now.Hour)
                {
                    if (dtSyncBCK.Minute == DateTime.Now.Minute)
                    {
                        AObjects.WriteErrorLog("A iniciar 1º sincronização programada");
                        OnSync(false);
                        AObjects.WriteErrorLog("1º sincronização programada concluída!");
                    }
                }
            }
          
        }

        void OnSync(bool bPOS)
        {
            string SQLStringConnection = ASmartProcessorObjects.GetConnectionString();

            // Without a connection string there is nothing to sync, so the attempt is logged and
            // abandoned.
            if (SQLStringConnection == "")
            {
                AObjects.WriteErrorLog("Erro ao ler dados de ligação à base de dados!");
                return;
            }
            SqlConnection SQLconnection = null;
            try
            {
                // The constructor can throw on a malformed connection string; the connection is
                // not yet open.
                SQLconnection = new SqlConnection(SQLStringConnection);
            }
            catch (Exception e1)
            {
                AObjects.WriteErrorLog("Erro ao abrir base de dados! " + e1.Message);
                return;
            }
            try
            {
                SQLconnection.Open();
                if (bPOS == false)
                {
                    // Both calls receive the open connection, the raw connection string and the
                    // local host name.
                    SmartProcessor.ASync.Sync_BCK(strSyncEndereco, SQLconnection, SQLStringConnection, ASmartProcessorObjects.GetLocalHostName());
                }
                else
                {
                    SmartProcessor.ASync.Sync_POS(strSyncEndereco, SQLconnection, SQLStringConnection, ASmartProcessorObjects.GetLocalHostName());
                }
            }
            catch (Exception e)
            {
                AObjects.WriteErrorLog( e.Message);
            }
            finally
            {
                // Runs whether the sync call succeeds or throws, so each tick closes its own
                // connection.
                SQLconnection.Close();
            }
        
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
            this.ServiceName = "Service1";
        }
    }
}
