/*
 * Lets an operator configure and control four Windows services: SMS sending, database
 * synchronisation, application update and report sending. All of their settings live in one
 * registry key under HKEY_LOCAL_MACHINE. On load the form first needs a working SQL connection
 * built from registry values; if it cannot get one it offers the server configuration dialog, and
 * if that also fails the form closes. For each service it then loads the saved settings into the
 * controls and reads the service state. Install and Start write the form values to the registry
 * before calling AServiceInfo, and every action ends with a refresh that enables only the buttons
 * that fit the new state.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
using GsmComm.GsmCommunication;
using GsmComm.PduConverter;
using GsmComm.PduConverter.SmartMessaging;
using Microsoft.Win32;
using SmartProcessor;
using SmartProcessor.WSSync;
using System.IO;
using System.Diagnostics;

namespace SmartServices
{
    public partial class frmMain : Form
    {
        /// <summary>
        /// Catalog name of the most recent connection that opened, copied from
        /// SqlConnection.Database after SetConnection succeeds.
        /// </summary>
        private string strDataBase = "";
        public frmMain()
        {
            // Creates the controls and wires the Click, Tick and Load handlers, so it must run
            // before any handler below touches a control.
            InitializeComponent();
        }

        /// <summary>
        /// Runs only when the dialog returns OK. SetConnection then re-reads the registry, so the
        /// values just entered are tested at once and any failure is reported by SetConnection's
        /// own message box.
        /// </summary>
        private void btnConfigurarServidorSQL_Click(object sender, EventArgs e)
        {
            var objfrmConfigurarServidorSQL = new frmConfigurarServidorSQL();
            if (objfrmConfigurarServidorSQL.ShowDialog() == DialogResult.OK)
            {
                string strConnectionString;
                var con = SetConnection(out strConnectionString);
                if (con != null)
                {
                    strDataBase = con.Database;
                }
            }
        }

        /// <summary>
        /// Order matters here: a connection must open before any service section runs, and the port
        /// list is filled before the SMS settings are loaded.
        /// </summary>
        private void frmMain_Load(object sender, EventArgs e)
        {
            string strConnectionString;
            var con = SetConnection(out strConnectionString);
            if (con != null)
            {
                strDataBase = con.Database;
            }
            else
            {
                // The first attempt failed and has already shown its error, so the user gets one
                // chance to correct the server settings before the form gives up.
                var objfrmConfigurarServidorSQL = new frmConfigurarServidorSQL();
                if (objfrmConfigurarServidorSQL.ShowDialog() == DialogResult.OK)
                {
                    con = SetConnection(out strConnectionString);
                    if (con != null)
                    {
                        strDataBase = con.Database;
                    }
                }
            }

            // Still no connection after the dialog, or the dialog was cancelled. The form closes
            // before any settings or service states are loaded.
            if (con == null)
            {
                Close();
                return;
            }

            // Lists the serial port names the OS reports now. This is assigned before
            // LoadConfiguracoesEnvioSMS, which sets the combo's Text to the saved port, so the
            // saved name has items to match.
            cmbPortasGSM.DataSource = SerialPort.GetPortNames();

            #region SMS

            LoadConfiguracoesEnvioSMS();
            RefreshServiceEnvioSMS();

            #endregion

            #region Sync

            LoadConfiguracoesSync();
            RefreshServiceSync();

            #endregion

            #region Update

            LoadConfiguracoesUpdate();
            RefreshServiceUpdate();

            #endregion

            #region Relatórios

            LoadConfiguracoesEnvioRelatorios();
            RefreshServiceEnvioRelatorios();

            #endregion
        }

        /// <summary>
        /// Builds a connection string from built-in defaults, overridden by values in the SQL
        /// registry key, and opens it. It returns the open connection, which the caller must close,
        /// or null after showing an error. The out string is set to empty first, so it is assigned
        /// on every path.
        /// </summary>
        private SqlConnection SetConnection(out string strConnectionString)
        {
            strConnectionString = "";
            RegistryKey keyTicket = null;
            string strServidor = @"(local)\SELTALIA";
            string strUtilizador = "sa";
            string strPassword = "<default-password>";
            string strDataBase = "SmartTicket";

            int nWindowsAutentication = 0;

            try
            {
                // OpenSubKey returns null when the key is absent, which keeps the defaults above;
                // only an exception, such as denied access, takes the error path.
                keyTicket = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\SeltaLia\SQL\");
            }
            catch
            {
                MessageBox.Show("Erro ao ler dados de ligação à base de dados!", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return null;
            }

            if (keyTicket != null)
            {
                // Each GetValue has its own fallback, so a key holding only some values still
                // yields a full set. For example, a key with just "Server" keeps the default user
                // and catalog.
                strServidor = keyTicket.GetValue("Server", @"(local)\SELTALIA").ToString();
                strUtilizador = keyTicket.GetValue("User", "sa").ToString();
                string strPasswordCriptografada = keyTicket.GetValue("Password", "<encrypted-default-password>").ToString();
                strDataBase = keyTicket.GetValue("Database", "SmartTicket").ToString();
                // The registry holds the password encrypted. AEncript.Decrypt turns it back into
                // text using fixed parameters written in the code, so whatever writes the value
                // must use the same ones.
                strPassword = AEncript.Decrypt(strPasswordCriptografada, "<passphrase>", "<salt>", "SHA1", 2, "<init-vector>", 256);
                // Only the value 1 selects Windows authentication. A missing value reads as 0 and
                // keeps the SQL login.
                nWindowsAutentication = Convert.ToInt32(keyTicket.GetValue("WindowsAutentication", 0));
                keyTicket.Close();
            }

            // The SQL-login string uses a 10-second connect timeout and enables MARS.
            // PersistSecurityInfo false stops the password from being readable through the opened
            // connection's ConnectionString.
            var objConnectionStringBuilder = new SqlConnectionStringBuilder { DataSource = strServidor, UserID = strUtilizador, Password = strPassword, InitialCatalog = strDataBase, PersistSecurityInfo = false, ConnectTimeout = 10, MultipleActiveResultSets = true };
            strConnectionString = objConnectionStringBuilder.ConnectionString;
            if (nWindowsAutentication == 1)
            {
                // This replaces the SQL-login string completely: it has no user or password and no
                // ConnectTimeout, so the builder's default of 15 seconds applies.
                objConnectionStringBuilder = new SqlConnectionStringBuilder { DataSource = strServidor, InitialCatalog = strDataBase, IntegratedSecurity = true, MultipleActiveResultSets = true };
                strConnectionString = objConnectionStringBuilder.ConnectionString;
            }

            SqlConnection con;
            try
            {
                con = new SqlConnection();
            }
            catch (Exception exc)
            {
                MessageBox.Show("Erro ao abrir base de dados! " + exc.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
            con.ConnectionString = strConnectionString;
            try
            {
                // Any open failure, such as a wrong server, a bad login or a timeout, is reported
                // and turned into null, so callers test only for null.
                con.Open();
            }
            catch (Exception exc)
            {
                MessageBox.Show("Erro ao abrir base de dados!" + exc.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }

            return con;
        }

        /// <summary>
        /// Exit only closes the form. Settings are written to the registry only by Install and
        /// Start, so edits made without pressing one of those are not kept.
        /// </summary>
        private void btnCancelar_Click(object sender, EventArgs e)
        {
            Close();
        }

        #region SMS

        /// <summary>
        /// A one-shot poll. The timer is switched off before the refresh, so it runs again only if
        /// RefreshServiceEnvioSMS finds the state still unresolved and re-arms it. The result is a
        /// check every 500 ms until the service settles.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            timer1.Enabled = false;
            RefreshServiceEnvioSMS();
        }

        /// <summary>
        /// Saves the form values first, so the registry holds them when the service is installed.
        /// The executable path is the application's base directory plus the file name, so the
        /// service binary must sit next to this program.
        /// </summary>
        private void btnInstalarSMS_Click(object sender, EventArgs e)
        {
            GravarConfiguracoesEnvioSMS();
            AServiceInfo objServicoServiceInfo = new AServiceInfo();
            objServicoServiceInfo.InstallService(AppDomain.CurrentDomain.BaseDirectory + "AutoSmartSms.exe", "AutoSmartSms", "SeltaLia - Serviço de envio de sms");
            RefreshServiceEnvioSMS();
        }

        /// <summary>
        /// Start saves the settings again, so changes made while the service was stopped are in the
        /// registry before it starts. Stop and Uninstall do not save.
        /// </summary>
        private void btnIniciarSMS_Click(object sender, EventArgs e)
        {
            GravarConfiguracoesEnvioSMS();
            AServiceInfo objServicoServiceInfo = new AServiceInfo();
            objServicoServiceInfo.StartService("AutoSmartSms");
            RefreshServiceEnvioSMS();
        }

        private void btnPararSMS_Click(object sender, EventArgs e)
        {
            AServiceInfo objServicoServiceInfo = new AServiceInfo();
            objServicoServiceInfo.StopService("AutoSmartSms");
            RefreshServiceEnvioSMS();
        }

        private void btnDesinstalarSMS_Click(object sender, EventArgs e)
        {
            AServiceInfo objServicoServiceInfo = new AServiceInfo();
            objServicoServiceInfo.UnInstallService("AutoSmartSms");
            RefreshServiceEnvioSMS();
        }

        /// <summary>
        /// All four buttons are disabled first, then at most two are re-enabled according to the
        /// exact state text from FindService. Example: "Parado" enables Start and Uninstall. Any
        /// text other than the three handled ones leaves every button disabled, shows that text,
        /// and arms timer1 to ask again 500 ms later.
        /// </summary>
        private void RefreshServiceEnvioSMS()
        {
            btnInstalarSMS.Enabled = false;
            btnIniciarSMS.Enabled = false;
            btnPararSMS.Enabled = false;
            btnDesinstalarSMS.Enabled = false;
            AServiceInfo objServicoServiceInfo = new AServiceInfo();
            string result = objServicoServiceInfo.FindService("AutoSmartSms");
            txtEstadoSMS.Text = result;
            switch (result)
            {
                case "Não instalado":
                    btnInstalarSMS.Enabled = true;
                    return;
                case "Iniciado":
                    btnPararSMS.Enabled = true;
                    return;
                case "Parado":
                    btnIniciarSMS.Enabled = true;
                    btnDesinstalarSMS.Enabled = true;
                    return;
                default:
                    timer1.Enabled = true;
                    return;
            }
        }

        /// <summary>
        /// If the key does not exist, the controls keep their designer defaults. Values that are
        /// missing one by one fall back to the defaults given in each GetValue.
        /// </summary>
        private void LoadConfiguracoesEnvioSMS()
        {
            string strKey = @"SOFTWARE\SeltaLia\SmartServices\";
            RegistryKey keyReplay = null;
            try
            {
                keyReplay = Registry.LocalMachine.OpenSubKey(strKey);
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (keyReplay != null)
            {
                // The times are stored as full DateTime values, but the pickers show only HH:mm.
                // The fallback is midnight on 1 January 1900, which matches the designer values.
                dt1EnvioSMS.Value = Convert.ToDateTime(keyReplay.GetValue("Hora1SMS", new DateTime(1900, 1, 1)));
                dt2EnvioSMS.Value = Convert.ToDateTime(keyReplay.GetValue("Hora2SMS", new DateTime(1900, 1, 1)));
                dt3EnvioSMS.Value = Convert.ToDateTime(keyReplay.GetValue("Hora3SMS", new DateTime(1900, 1, 1)));
                cmbPortasGSM.Text = keyReplay.GetValue("PortaGSM", "COM1").ToString();

                chkPagamentosPendentesSMS.Checked = Convert.ToBoolean(keyReplay.GetValue("CliPagamentosPendentesSMS", false));
                // NumericUpDown rejects values outside its range. The designer sets the minimum to
                // 1 and leaves the maximum at the control's default of 100, so a stored day must
                // fall inside 1 to 100.
                edtPagamentosPendentesSMSDia.Value = Convert.ToDecimal(keyReplay.GetValue("CliPagamentosPendentesSMSDia", 1));
                edtPagamentosPendentesSMSMensagem.Text = keyReplay.GetValue("CliPagamentosPendentesSMSMensagem", "Estimado Cliente, informamos que tem {0} € por regularizar.\r\nSe já pagou ignore este SMS. Obrigado").ToString();

                // Each index is tied to a fixed registry name: 0 is Monday through 6 Sunday, and 7
                // is the holiday entry, in the designer's item order. Reordering the items, or
                // changing this switch without changing the one in GravarConfiguracoesEnvioSMS,
                // would attach flags to the wrong days.
                for (int i = 0; i < chkDiasSemanaSMS.Items.Count; i++)
                {
                    switch (i)
                    {
                        case 0:
                            chkDiasSemanaSMS.SetItemChecked(i, Convert.ToBoolean(keyReplay.GetValue("SegundaSMS", false)));
                            break;
                        case 1:
                            chkDiasSemanaSMS.SetItemChecked(i, Convert.ToBoolean(keyReplay.GetValue("TerçaSMS", false)));
                            break;
                        case 2:
                            chkDiasSemanaSMS.SetItemChecked(i, Convert.ToBoolean(keyReplay.GetValue("QuartaSMS", false)));
                            break;
                        case 3:
                            chkDiasSemanaSMS.SetItemChecked(i, Convert.ToBoolean(keyReplay.GetValue("QuintaSMS", false)));
                            break;
                        case 4:
                            chkDiasSemanaSMS.SetItemChecked(i, Convert.ToBoolean(keyReplay.GetValue("SextaSMS", false)));
                            break;
                        case 5:
                            chkDiasSemanaSMS.SetItemChecked(i, Convert.ToBoolean(keyReplay.GetValue("SábadoSMS", false)));
                            break;
                        case 6:
                            chkDiasSemanaSMS.SetItemChecked(i, Convert.ToBoolean(keyReplay.GetValue("DomingoSMS", false)));
                            break;
                        case 7:
                            chkDiasSemanaSMS.SetItemChecked(i, Convert.ToBoolean(keyReplay.GetValue("FeriadoSMS", false)));
                            break;
                    }
                }
                // Closed only on the success path. The read-only key is not needed once the
                // controls hold the values.
                keyReplay.Close();
            }
        }

        /// <summary>
        /// CreateSubKey opens the key for writing, creating it if needed, and writing under HKLM
        /// needs administrative rights. A failure shows a message and keeps whatever values were
        /// written before it. Because the exception is swallowed, Install or Start goes ahead
        /// anyway.
        /// </summary>
        private void GravarConfiguracoesEnvioSMS()
        {
            string strKey = @"SOFTWARE\SeltaLia\SmartServices\";
            RegistryKey keyReplay;
            try
            {
                keyReplay = Registry.LocalMachine.CreateSubKey(strKey);
                if (keyReplay != null)
                {
                    // RegistryKey.SetValue stores DateTime, bool and decimal values as strings
                    // made by ToString. The Load methods parse them back with Convert. For
                    // example, true is written as "True" and read back with Convert.ToBoolean.
                    keyReplay.SetValue("Hora1SMS", dt1EnvioSMS.Value);
                    keyReplay.SetValue("Hora2SMS", dt2EnvioSMS.Value);
                    keyReplay.SetValue("Hora3SMS", dt3EnvioSMS.Value);
                    keyReplay.SetValue("PortaGSM", cmbPortasGSM.Text);
                    keyReplay.SetValue("CliPagamentosPendentesSMS", chkPagamentosPendentesSMS.Checked);
                    keyReplay.SetValue("CliPagamentosPendentesSMSDia", edtPagamentosPendentesSMSDia.Value);
                    keyReplay.SetValue("CliPagamentosPendentesSMSMensagem", edtPagamentosPendentesSMSMensagem.Text);

                    // Uses the same index-to-name mapping as LoadConfiguracoesEnvioSMS, so a flag
                    // saved for index 5 is read back into index 5.
                    for (int i = 0; i < chkDiasSemanaSMS.Items.Count; i++)
                    {
                        switch (i)
                        {
                            case 0:
                                keyReplay.SetValue("SegundaSMS", chkDiasSemanaSMS.GetItemChecked(i));
                                break;
                            case 1:
                                keyReplay.SetValue("TerçaSMS", chkDiasSemanaSMS.GetItemChecked(i));
                                break;
                            case 2:
                                keyReplay.SetValue("QuartaSMS", chkDiasSemanaSMS.GetItemChecked(i));
                                break;
                            case 3:
                                keyReplay.SetValue("QuintaSMS", chkDiasSemanaSMS.GetItemChecked(i));
                                break;
                            case 4:
                                keyReplay.SetValue("SextaSMS", chkDiasSemanaSMS.GetItemChecked(i));
                                break;
                            case 5:
                                keyReplay.SetValue("SábadoSMS", chkDiasSemanaSMS.GetItemChecked(i));
                                break;
                            case 6:
                                keyReplay.SetValue("DomingoSMS", chkDiasSemanaSMS.GetItemChecked(i));
                                break;
                            case 7:
                                keyReplay.SetValue("FeriadoSMS", chkDiasSemanaSMS.GetItemChecked(i));
                                break;
                        }
                    }
                    keyReplay.Close();
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Sends a fixed text to the typed number through the GSM modem on the chosen port, at 9600
        /// baud with a 3000 ms timeout. The port is closed on every path, either here after sending
        /// or in the finally block.
        /// </summary>
        private void btnEnviarSMSTeste_Click(object sender, EventArgs e)
        {
            GsmCommMain oGsmCommMain = null;
            try
            {
                oGsmCommMain = new GsmCommMain(cmbPortasGSM.Text, 9600, 3000);
                if (oGsmCommMain != null && !oGsmCommMain.IsOpen())
                {
                    oGsmCommMain.Open();
                }
                oGsmCommMain.ConnectionCheckDelay = 1000;
                // The connection check decides between sending and the port error message. An open
                // port with no responding modem takes the error branch.
                if (oGsmCommMain.IsConnected())
                {
                    // CreateConcatTextMessage returns an array of PDUs, so text longer than one
                    // SMS would be split into parts. SendMessages sends them all.
                    SmsSubmitPdu[] pdus = SmartMessageFactory.CreateConcatTextMessage("Teste efetuado com sucesso", txtNumeroSMS.Text);
                    oGsmCommMain.SendMessages(pdus);

                    // close alle komponents om GSM port
                    if (oGsmCommMain != null && oGsmCommMain.IsOpen())
                    {
                        oGsmCommMain.Close();
                    }
                    // Clearing the reference after the explicit close means the finally block does
                    // nothing further on the success path.
                    oGsmCommMain = null;

                    MessageBox.Show("Sms enviada com sucesso!", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show("Erro ao abrir porta de comunicações!", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Covers the not-connected branch and any exception, so the serial port is
                // released even when sending fails.
                if (oGsmCommMain != null && oGsmCommMain.IsOpen())
                {
                    oGsmCommMain.Close();
                }
            }
        }
        #endregion

        #region Sync
        /// <summary>
        /// Builds a per-day credential: the service name literal followed by the UTC date as
        /// yyyyMMdd, then reversed character by character, so the eight date digits come first in
        /// reverse order. The date is taken in UTC, not local time.
        /// </summary>
        private void btnTestarSync_Click(object sender, EventArgs e)
        {
            var strCertificate = new string(("SmartTicketWS" + DateTime.UtcNow.ToString("yyyyMMdd"))
                                                        .Reverse()
                                                        .ToArray());
            using (WSSmartTicketSync objWSSmartTicketSync = new WSSmartTicketSync())
            {
                objWSSmartTicketSync.Url = edtSyncEnderecoTicket.Text;
                Token objToken = null;
                try
                {
                    // Any exception from the call, such as a bad URL, no network or a server
                    // fault, is treated like an empty token.
                    objToken = objWSSmartTicketSync.GetToken("SmartTicketWS", strCertificate);
                }
                catch (Exception)
                {
                    objToken = null;
                }
                // The test passes only with a non-null token whose strToken is non-empty. Every
                // other outcome reports the service as offline.
                if (objToken == null || objToken.strToken == "")
                {
                    MessageBox.Show("Serviço offline");
                }
                else
                {
                    MessageBox.Show("Serviço online");
                }
            }
        }
        /// <summary>
        /// Opens its own connection and runs one synchronisation with the URL in the text box, the
        /// connection, its connection string and the local host name. It then reports the elapsed
        /// time; for example, 83500 ms shows as 00:01:23.5000000.
        /// </summary>
        private void btnForcarSync_Click(object sender, EventArgs e)
        {
            string strConnectionString;
            var objConnection = SetConnection(out strConnectionString);
            try
            {
                Stopwatch objRelogio = Stopwatch.StartNew();
                // When SetConnection returned null it has already shown its error. The sync call
                // is skipped and the elapsed-time message still follows.
                if (objConnection != null)
                {
                    ASync.Sync_BCK(edtSyncEnderecoTicket.Text,
                        objConnection,
                        strConnectionString,
                        ASmartProcessorObjects.GetLocalHostName());
                }
                objRelogio.Stop();
                MessageBox.Show("Sincronizado " + 
                    TimeSpan.FromMilliseconds(objRelogio.ElapsedMilliseconds).ToString());
            }
            catch (Exception exc)
            {
                // Shows the full exception text, stack trace included, rather than only the
                // message.
                MessageBox.Show(exc.ToString());
            }
            finally
            {
                // The connection opened at the start is closed here whether the sync succeeded or
                // threw.
                if (objConnection != null)
                {
                    objConnection.Close();
                }
            }
        }
        private void LoadConfiguracoesSync()
        {
            string strKey = @"SOFTWARE\SeltaLia\SmartServices\";
            RegistryKey keyReplay = null;
            try
            {
                keyReplay = Registry.LocalMachine.OpenSubKey(strKey);
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (keyReplay != null)
            {
                chkSyncAtivar.Checked = Convert.ToBoolean(keyReplay.GetValue("SyncAtivarTicket", false));
                // Fallbacks are 13:00 and 01:00 on 1 January 1900, the same as the designer
                // values, so a missing value and a fresh form look alike.
                dtSyncBCK.Value = Convert.ToDateTime(keyReplay.GetValue("SyncBCK", new DateTime(1900, 1, 1, 13, 0, 0)));
                dtSyncPOS.Value = Convert.ToDateTime(keyReplay.GetValue("SyncPOS", new DateTime(1900, 1, 1, 1, 0, 0)));
                edtSyncEnderecoTicket.Text = keyReplay.GetValue("SyncEnderecoTicket", "http://localhost:65310/ws/wssmartticketsync.asmx").ToString();
                keyReplay.Close();
            }
        }
        /// <summary>
        /// Same write rules as GravarConfiguracoesEnvioSMS: the values go into the shared services
        /// key, and any failure shows a message without stopping the caller.
        /// </summary>
        private void GravarConfiguracoesSync()
        {
            string strKey = @"SOFTWARE\SeltaLia\SmartServices\";
            RegistryKey keyReplay;
            try
            {
                keyReplay = Registry.LocalMachine.CreateSubKey(strKey);
                if (keyReplay != null)
                {
                    keyReplay.SetValue("SyncAtivarTicket", chkSyncAtivar.Checked);
                    keyReplay.SetValue("SyncBCK", dtSyncBCK.Value);
                    keyReplay.SetValue("SyncPOS", dtSyncPOS.Value);
                    keyReplay.SetValue("SyncEnderecoTicket", edtSyncEnderecoTicket.Text);
                    keyReplay.Close();
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Saves the sync settings before installing, then refreshes the buttons from the new
        /// service state.
        /// </summary>
        private void btnInstalarSYNC_Click(object sender, EventArgs e)
        {
            GravarConfiguracoesSync();
            AServiceInfo objServicoServiceInfo = new AServiceInfo();
            objServicoServiceInfo.InstallService(AppDomain.CurrentDomain.BaseDirectory + "AutoSmartSync.exe", "AutoSmartSync", "SeltaLia - Serviço de sincronização");
            RefreshServiceSync();
        }

        private void btnIniciarSYNC_Click(object sender, EventArgs e)
        {
            GravarConfiguracoesSync();
            AServiceInfo objServicoServiceInfo = new AServiceInfo();
            objServicoServiceInfo.StartService("AutoSmartSync");
            RefreshServiceSync();
        }

        private void btnPararSYNC_Click(object sender, EventArgs e)
        {
            AServiceInfo objServicoServiceInfo = new AServiceInfo();
            objServicoServiceInfo.StopService("AutoSmartSync");
            RefreshServiceSync();
        }

        private void btnDesinstalarSYNC_Click(object sender, EventArgs e)
        {
            AServiceInfo objServicoServiceInfo = new AServiceInfo();
            objServicoServiceInfo.UnInstallService("AutoSmartSync");
            RefreshServiceSync();
        }

        /// <summary>
        /// Same state-to-button rules as RefreshServiceEnvioSMS, applied to the sync service.
        /// Unresolved states are re-polled through timer2.
        /// </summary>
        private void RefreshServiceSync()
        {
            btnInstalarSYNC.Enabled = false;
            btnIniciarSYNC.Enabled = false;
            btnPararSYNC.Enabled = false;
            btnDesinstalarSYNC.Enabled = false;
            AServiceInfo objServicoServiceInfo = new AServiceInfo();
            string result = objServicoServiceInfo.FindService("AutoSmartSync");
            txtEstadoSYNC.Text = result;
            switch (result)
            {
                case "Não instalado":
                    btnInstalarSYNC.Enabled = true;
                    return;
                case "Iniciado":
                    btnPararSYNC.Enabled = true;
                    return;
                case "Parado":
                    btnIniciarSYNC.Enabled = true;
                    btnDesinstalarSYNC.Enabled = true;
                    return;
                default:
                    timer2.Enabled = true;
                    return;
            }
        }

        /// <summary>
        /// One-shot re-check for the sync service. It is re-armed only by RefreshServiceSync.
        /// </summary>
        private void timer2_Tick(object sender, EventArgs e)
        {
            timer2.Enabled = false;
            RefreshServiceSync();
        }
        #endregion

        #region Update
        private void LoadConfiguracoesUpdate()
        {
            string strKey = @"SOFTWARE\SeltaLia\SmartServices\";
            RegistryKey keyReplay = null;
            try
            {
                keyReplay = Registry.LocalMachine.OpenSubKey(strKey);
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (keyReplay != null)
            {
                chkUpdateAtivar.Checked = Convert.ToBoolean(keyReplay.GetValue("UpdateAtivarTicket", false));
                // The update time falls back to 20:00, matching the designer value.
                dtUpdate.Value = Convert.ToDateTime(keyReplay.GetValue("Update", new DateTime(1900, 1, 1, 20, 0, 0)));
                edtUpdateEnderecoTicket.Text = keyReplay.GetValue("UpdateEnderecoTicket", "http://localhost:65310/SmartTicket.zip").ToString();
                edtUpdatePathTicket.Text = keyReplay.GetValue("UpdatePathTicket", @"C:\inetpub\wwwroot\SmartTicket\").ToString();
                keyReplay.Close();
            }
        }

        /// <summary>
        /// Writes the four update settings into the shared key. Errors are shown and swallowed.
        /// </summary>
        private void GravarConfiguracoesUpdate()
        {
            string strKey = @"SOFTWARE\SeltaLia\SmartServices\";
            RegistryKey keyReplay;
            try
            {
                keyReplay = Registry.LocalMachine.CreateSubKey(strKey);
                if (keyReplay != null)
                {
                    keyReplay.SetValue("UpdateAtivarTicket", chkUpdateAtivar.Checked);
                    keyReplay.SetValue("Update", dtUpdate.Value);
                    keyReplay.SetValue("UpdateEnderecoTicket", edtUpdateEnderecoTicket.Text);
                    keyReplay.SetValue("UpdatePathTicket", edtUpdatePathTicket.Text);
                    keyReplay.Close();
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Runs the update with the values now in the text boxes, without saving them first. The
        /// progress handler is attached before AUpdate.Update so that no event is missed. The
        /// handler detaches itself when it receives -1.
        /// </summary>
        private void btnForcarUpdate_Click(object sender, EventArgs e)
        {
            AUpdate.ProgressBar += AUpdate_ProgressBar;
            try
            {
                AUpdate.Update(edtUpdatePathTicket.Text, edtUpdateEnderecoTicket.Text);
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.ToString());
            }
        }

        /// <summary>
        /// Non-negative values are download percentages. The value -1 marks the end of the
        /// download, which starts the database step. The event may come from another thread, so
        /// control updates go through Invoke when required.
        /// </summary>
        private void AUpdate_ProgressBar(object sender, SmartProcessor.AUpdate.ProcessarProgressBarEventArgs e)
        {
            if (e.nProgressBar >= 0)
            {
                // Example: a value of 42 shows "Download status: 42% " in the read-only box.
                if (txtPercentagem.InvokeRequired)
                {
                    txtPercentagem.Invoke(new MethodInvoker(() =>
                    {
                        txtPercentagem.Text = string.Format("Download status: {0}% ", e.nProgressBar);
                    }));
                }
                else
                {
                    txtPercentagem.Text = string.Format("Download status: {0}% ", e.nProgressBar);
                }
            }
            // Completion step: it opens a connection, detaches this handler, and applies the
            // database update only if the script file is in the target folder. UpdateDatabase
            // receives the connection string; the open connection serves to confirm the database
            // is reachable.
            if (e.nProgressBar == -1)
            {
                string strConnectionString;
                var objConnection = SetConnection(out strConnectionString);

                // Detaching here means a later click on Force update attaches a single fresh
                // subscription.
                SmartProcessor.AUpdate.ProgressBar -= AUpdate_ProgressBar;
                try
                {
                    if (objConnection != null)
                    {
                        // Path.Combine works whether or not the folder text ends with a backslash.
                        string strScriptFile = Path.Combine(edtUpdatePathTicket.Text, "smartticket.xml");
                        if (File.Exists(strScriptFile))
                        {
                            ASmartProcessorObjects.UpdateDatabase(edtUpdatePathTicket.Text,
                                    strConnectionString, true, null);
                        }
                    }
                }
                catch (Exception exc)
                {
                    MessageBox.Show(exc.ToString());
                }
                finally
                {
                    // The connection opened for the database step is closed even when
                    // UpdateDatabase throws.
                    if (objConnection != null)
                    {
                        objConnection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Saves the update settings first so the registry holds them before the service is
        /// installed.
        /// </summary>
        private void btnInstalarUPDATE_Click(object sender, EventArgs e)
        {
            GravarConfiguracoesUpdate();
            AServiceInfo objServicoServiceInfo = new AServiceInfo();
            objServicoServiceInfo.InstallService(AppDomain.CurrentDomain.BaseDirectory + "AutoSmartUpdate.exe", "AutoSmartUpdate", "SeltaLia - Serviço de atualização automática");
            RefreshServiceUpdate();
        }

        private void btnIniciarUPDATE_Click(object sender, EventArgs e)
        {
            GravarConfiguracoesUpdate();
            AServiceInfo objServicoServiceInfo = new AServiceInfo();
            objServicoServiceInfo.StartService("AutoSmartUpdate");
            RefreshServiceUpdate();
        }

        private void btnPararUPDATE_Click(object sender, EventArgs e)
        {
            AServiceInfo objServicoServiceInfo = new AServiceInfo();
            objServicoServiceInfo.StopService("AutoSmartUpdate");
            RefreshServiceUpdate();
        }

        private void btnDesinstalarUPDATE_Click(object sender, EventArgs e)
        {
            AServiceInfo objServicoServiceInfo = new AServiceInfo();
            objServicoServiceInfo.UnInstallService("AutoSmartUpdate");
            RefreshServiceUpdate();
        }

        /// <summary>
        /// Same state-to-button rules as RefreshServiceEnvioSMS, applied to the update service.
        /// Unresolved states are re-polled through timer3.
        /// </summary>
        private void RefreshServiceUpdate()
        {
            btnInstalarUPDATE.Enabled = false;
            btnIniciarUPDATE.Enabled = false;
            btnPararUPDATE.Enabled = false;
            btnDesinstalarUPDATE.Enabled = false;
            AServiceInfo objServicoServiceInfo = new AServiceInfo();
            string result = objServicoServiceInfo.FindService("AutoSmartUpdate");
            txtEstadoUPDATE.Text = result;
            switch (result)
            {
                case "Não instalado":
                    btnInstalarUPDATE.Enabled = true;
                    return;
                case "Iniciado":
                    btnPararUPDATE.Enabled = true;
                    return;
                case "Parado":
                    btnIniciarUPDATE.Enabled = true;
                    btnDesinstalarUPDATE.Enabled = true;
                    return;
                default:
                    timer3.Enabled = true;
                    return;
            }
        }

        /// <summary>
        /// One-shot re-check for the update service. It is re-armed only by RefreshServiceUpdate.
        /// </summary>
        private void timer3_Tick(object sender, EventArgs e)
        {
            timer3.Enabled = false;
            RefreshServiceUpdate();
        }

        #endregion

        #region Relatórios

        #region EnvioRelatorios
        /// <summary>
        /// Saves the report settings before installing the report service, then refreshes its
        /// buttons.
        /// </summary>
        private void btnInstalarRelatorios_Click(object sender, EventArgs e)
        {
            GravarConfiguracoesEnvioRelatorios();
            AServiceInfo objServicoServiceInfo = new AServiceInfo();
            objServicoServiceInfo.InstallService(AppDomain.CurrentDomain.BaseDirectory + "AutoSmartReport.exe", "AutoSmartReport", "SeltaLia - Serviço de envio de relatórios");
            RefreshServiceEnvioRelatorios();
        }

        private void btnIniciarRelatorios_Click(object sender, EventArgs e)
        {
            GravarConfiguracoesEnvioRelatorios();
            AServiceInfo objServicoServiceInfo = new AServiceInfo();
            objServicoServiceInfo.StartService("AutoSmartReport");
            RefreshServiceEnvioRelatorios();
        }

        private void btnPararRelatorios_Click(object sender, EventArgs e)
        {
            AServiceInfo objServicoServiceInfo = new AServiceInfo();
            objServicoServiceInfo.StopService("AutoSmartReport");
            RefreshServiceEnvioRelatorios();
        }

        private void btnDesinstalarRelatorios_Click(object sender, EventArgs e)
        {
            AServiceInfo objServicoServiceInfo = new AServiceInfo();
            objServicoServiceInfo.UnInstallService("AutoSmartReport");
            RefreshServiceEnvioRelatorios();
        }



        /// <summary>
        /// One-shot re-check for the report service. It is re-armed only by
        /// RefreshServiceEnvioRelatorios.
        /// </summary>
        private void timer4_Tick(object sender, EventArgs e)
        {
            timer4.Enabled = false;
            RefreshServiceEnvioRelatorios();
        }
        /// <summary>
        /// Same state-to-button rules as RefreshServiceEnvioSMS, applied to the report service.
        /// Unresolved states are re-polled through timer4.
        /// </summary>
        private void RefreshServiceEnvioRelatorios()
        {
            btnInstalarRelatorios.Enabled = false;
            btnIniciarRelatorios.Enabled = false;
            btnPararRelatorios.Enabled = false;
            btnDesinstalarRelatorios.Enabled = false;
            AServiceInfo objServicoServiceInfo = new AServiceInfo();
            string result = objServicoServiceInfo.FindService("AutoSmartReport");
            txtEstadoRelatorios.Text = result;
            switch (result)
            {
                case "Não instalado":
                    btnInstalarRelatorios.Enabled = true;
                    return;
                case "Iniciado":
                    btnPararRelatorios.Enabled = true;
                    return;
                case "Parado":
                    btnIniciarRelatorios.Enabled = true;
                    btnDesinstalarRelatorios.Enabled = true;
                    return;
                default:
                    timer4.Enabled = true;
                    return;
            }
        }

        private void LoadConfiguracoesEnvioRelatorios()
        {
            string strKey = @"SOFTWARE\SeltaLia\SmartServices\";
            RegistryKey keyReplay = null;
            try
            {
                keyReplay = Registry.LocalMachine.OpenSubKey(strKey);
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (keyReplay != null)
            {
                chkEnviarVendasConsignadas.Checked = Convert.ToBoolean(keyReplay.GetValue("EnviarVendasConsignadas", false));
                // The period combo holds a single item, so it accepts only index 0, or -1 for no
                // selection. Any other stored number makes the assignment throw.
                cmbPeriodoVendasConsignadas.SelectedIndex = Convert.ToInt32(keyReplay.GetValue("PeriodoVendasConsignadas", 0));
                // The stored day must fit the control's range, minimum 1 from the designer and the
                // default maximum of 100.
                edtDiaVendasConsignadas.Value = Convert.ToInt32(keyReplay.GetValue("DiaVendasConsignadas", 1));
                edtRelatoriosPathTicket.Text = keyReplay.GetValue("RelatoriosPathTicket", @"C:\inetpub\wwwroot\SmartTicket").ToString();
                keyReplay.Close();
            }
        }

        /// <summary>
        /// The period is saved as its index. If the key never existed, the combo has no selection
        /// and -1 is written, which LoadConfiguracoesEnvioRelatorios accepts on the next load.
        /// </summary>
        private void GravarConfiguracoesEnvioRelatorios()
        {
            string strKey = @"SOFTWARE\SeltaLia\SmartServices\";
            RegistryKey keyReplay;
            try
            {
                keyReplay = Registry.LocalMachine.CreateSubKey(strKey);
                if (keyReplay != null)
                {
                    keyReplay.SetValue("EnviarVendasConsignadas", chkEnviarVendasConsignadas.Checked);
                    keyReplay.SetValue("PeriodoVendasConsignadas", cmbPeriodoVendasConsignadas.SelectedIndex);
                    keyReplay.SetValue("DiaVendasConsignadas", edtDiaVendasConsignadas.Value);
                    keyReplay.SetValue("RelatoriosPathTicket", edtRelatoriosPathTicket.Text);
                    keyReplay.Close();
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        #endregion

        #endregion
    }
}
