/*
 * A Windows service that, at up to three configured times of day, asks ASms for phone numbers and
 * texts and sends each through a GSM modem. OnStart copies the weekday, holiday and
 * pending-payment settings, the send hours and the serial port from the registry into ASms statics
 * and local fields, then starts a one-second timer. Each tick checks whether a configured time
 * fell inside the window since the previous tick, and the first one found triggers OnEnviarSMS.
 * That method reads the messages over a short-lived database connection, opens the modem only when
 * there is something to send, and closes it in its finally block. Failures are written to the
 * daily log and never rethrown.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Timers;
using SmartProcessor;
using Microsoft.Win32;
using System.ServiceProcess;
using GsmComm.GsmCommunication;
using GsmComm.PduConverter;
using GsmComm.PduConverter.SmartMessaging;
using Timer = System.Timers.Timer;

namespace AutoSmartSms
{
    public class AutoSmartSms : ServiceBase
    {
        /// <summary>
        /// Ticks every second; the handler itself decides whether a send is due.
        /// </summary>
        Timer timerEnvioSMS;

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// 1900-01-01 means "not set"; only the time of day of the three hours carries the setting.
        /// </summary>
        DateTime[] dtHorasSMS = new DateTime[] { new DateTime(1900, 1, 1), new DateTime(1900, 1, 1), new DateTime(1900, 1, 1) };

        /// <summary>
        /// The last check: an hour is due once, when it falls after the last check and not after now.
        /// </summary>
        DateTime dtUltimaVerificacao;

        /// <summary>
        /// Used when the registry key or its PortaGSM value is missing.
        /// </summary>
        string strPortaGSM = "COM1";

        public AutoSmartSms()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                RegistryKey RK = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\SeltaLia\SmartServices\");
                // With no key, every hour stays at the unset marker, so the timer never sends.
                if (RK != null)
                {
                    ASms.bSegunda = Convert.ToBoolean(RK.GetValue("SegundaSMS", false));
                    ASms.bTerca = Convert.ToBoolean(RK.GetValue("TerçaSMS", false));
                    ASms.bQuarta = Convert.ToBoolean(RK.GetValue("QuartaSMS", false));
                    ASms.bQuinta = Convert.ToBoolean(RK.GetValue("QuintaSMS", false));
                    ASms.bSexta = Convert.ToBoolean(RK.GetValue("SextaSMS", false));
                    ASms.bSabado = Convert.ToBoolean(RK.GetValue("SábadoSMS", false));
                    ASms.bDomingo = Convert.ToBoolean(RK.GetValue("DomingoSMS", false));
                    ASms.bFeriado = Convert.ToBoolean(RK.GetValue("FeriadoSMS", false));
                    ASms.bCliPagamentosPendentesSMS = Convert.ToBoolean(RK.GetValue("CliPagamentosPendentesSMS", false));
                    ASms.nCliPagamentosPendentesSMSDia = Convert.ToInt32(RK.GetValue("CliPagamentosPendentesSMSDia", 1));
                    ASms.strCliPagamentosPendentesSMSMensagem = RK.GetValue("CliPagamentosPendentesSMSMensagem", "").ToString();
                    for (int i = 0; i < dtHorasSMS.Length; i++)
                    {
                        // A missing value falls back to 1900-01-01, which the tick treats as an
                        // unset slot; a time saved as midnight on 1900-01-01 is read as unset too.
                        dtHorasSMS[i] = Convert.ToDateTime(RK.GetValue("Hora" + (i + 1) + "SMS", new DateTime(1900, 1, 1)));
                    }
                    strPortaGSM = RK.GetValue("PortaGSM", "COM1").ToString();
                    RK.Close();
                }

                // The window starts now, so an hour that has already passed today when the service
                // starts waits until tomorrow.
                dtUltimaVerificacao = DateTime.Now;
                timerEnvioSMS = new Timer(1000);
                timerEnvioSMS.Elapsed += new ElapsedEventHandler(TimerEnvioSMS_Elapsed);
                timerEnvioSMS.Start();

                AObjects.WriteErrorLog("Serviço de envio de sms iniciado com sucesso!");
            }
            catch (Exception ex)
            {
                AObjects.WriteErrorLog(ex.Message);
            }
        }

        protected override void OnStop()
        {
            if (timerEnvioSMS != null)
            {
                timerEnvioSMS.Enabled = false;
            }
            AObjects.WriteErrorLog("Serviço de envio de sms parado com sucesso!");
        }

        private void TimerEnvioSMS_Elapsed(object sender, ElapsedEventArgs e)
        {
            DateTime dtAgora = DateTime.Now;
            DateTime dtAnterior = dtUltimaVerificacao;
            // Moved forward before sending, so a later tick that arrives while a send still runs
            // sees a newer window and does not fire the same hour again.
            dtUltimaVerificacao = dtAgora;
            foreach (DateTime dtHora in dtHorasSMS)
            {
                // Example: hour 09:30, previous tick 09:29:59.8, now 09:30:00.8 gives dtEnvio
                // today 09:30, which is after the previous tick and not after now, so it is due.
                DateTime dtEnvio = dtAgora.Date + dtHora.TimeOfDay;
                if (dtHora != new DateTime(1900, 1, 1) && dtEnvio > dtAnterior && dtEnvio <= dtAgora)
                {
                    AObjects.WriteErrorLog("A iniciar envio de sms");
                    OnEnviarSMS();
                    AObjects.WriteErrorLog("Envio de sms concluído");
                    // At most one send per tick, even when two slots hold the same time.
                    return;
                }
            }
        }

        /// <summary>
        /// Each number and text that ASms gives goes out through the modem, as 005's test SMS sends one.
        /// </summary>
        void OnEnviarSMS()
        {
            GsmCommMain oGsmCommMain = null;
            try
            {
                Dictionary<string, string> dicSMS;
                using (SqlConnection SQLconnection = new SqlConnection(ASmartProcessorObjects.GetConnectionString()))
                {
                    SQLconnection.Open();
                    // The connection is closed before the modem is opened.
                    dicSMS = ASms.ProcessarSMS(SQLconnection);
                }
                // The modem is not touched when there is nothing to send.
                if (dicSMS == null || dicSMS.Count == 0)
                {
                    return;
                }

                // Port, 9600 baud, 3000 ms timeout.
                oGsmCommMain = new GsmCommMain(strPortaGSM, 9600, 3000);
                if (!oGsmCommMain.IsOpen())
                {
                    oGsmCommMain.Open();
                }
                oGsmCommMain.ConnectionCheckDelay = 1000;
                if (!oGsmCommMain.IsConnected())
                {
                    AObjects.WriteErrorLog("Erro ao abrir porta de comunicações!");
                    return;
                }
                foreach (KeyValuePair<string, string> sms in dicSMS)
                {
                    // A long text is split into several concatenated PDUs for the key's number.
                    SmsSubmitPdu[] pdus = SmartMessageFactory.CreateConcatTextMessage(sms.Value, sms.Key);
                    oGsmCommMain.SendMessages(pdus);
                    AObjects.WriteErrorLog("Sms enviada para " + sms.Key);
                }
            }
            catch (Exception ex)
            {
                AObjects.WriteErrorLog(ex.Message);
            }
            finally
            {
                // Runs on every path after the modem object exists, including the not-connected
                // return and exceptions.
                if (oGsmCommMain != null && oGsmCommMain.IsOpen())
                {
                    oGsmCommMain.Close();
                }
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
            this.ServiceName = "AutoSmartSms";
        }
    }
}
