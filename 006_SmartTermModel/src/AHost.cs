/*
 * Decides whether a vehicle plate may pass by asking a remote SOAP API about that plate's
 * reservations. On approval it queues an access-permitted command for a terminal and records the
 * passage. Processar parses the connection settings, opens the WCF client, tests the connection,
 * fetches the plate records and applies entry or exit rules to each one. It closes the client
 * before touching the database. Every outcome, failures included, is reported through messages
 * appended to r.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Transactions;
using SmartTermModel.HostWS;

namespace SmartTermModel
{
    public class AHost
    {
        /// <summary>
        /// strParametros must split on ';' into exactly three parts: url, connectionName and
        /// apiKey, in that order. nMarcacoes 1 applies the entry rules and 2 the exit rules.
        /// r.listMensagens and r.listTerminais must already exist.
        /// </summary>
        public static void Processar(SqlConnection myConn, string strMatricula, string strParametros, string strEnderecoAlternativo, int nMarcacoes, int nIDTerminal, DateTime dtDataHora, ref AResultadoAcesso r)
        {
            string[] strArr = strParametros.Split(';');
            if (strArr.Length != 3)
            {
                r.listMensagens.Add("Parâmetros inválidos");
                return;
            }

            // Each prefix is removed wherever it occurs and the parts are taken by position. So
            // "url=X;connectionName=Y;apiKey=Z" yields X, Y and Z, but swapping two parts swaps
            // their values.
            string url = strArr[0].Replace(@"url=", @"");
            string connectionName = strArr[1].Replace(@"connectionName=", @"");
            string apiKey = strArr[2].Replace(@"apiKey=", @"");



            // Transport security is chosen whenever the text "https" appears anywhere in the url.
            // Timeouts are very long (Int32.MaxValue milliseconds to send, TimeSpan.MaxValue to
            // receive), so a stalled call can hold this thread.
            var binding = new WSHttpBinding(url.Contains("https") ? SecurityMode.Transport: SecurityMode.None)
            {
                MaxReceivedMessageSize = Int32.MaxValue,
                SendTimeout = TimeSpan.FromMilliseconds(Int32.MaxValue),
                ReceiveTimeout = TimeSpan.MaxValue
            };

            var endpointAddress = new EndpointAddress(url);
            var cardexClient = new ApiServiceClient(binding, endpointAddress);
            // Under Mono the WSHttpBinding client opens a transaction scope that it never ends, so
            // it is opened here and the thread's ambient transaction put back: a later
            // SqlConnection.Open on this thread would otherwise enlist in it and fail.
            Transaction tAmbiente = Transaction.Current;
            cardexClient.Open();
            Transaction.Current = tAmbiente;

            // A failed test ends the call once its message is added and the client is closed, and
            // nothing is granted.
            ApiTestConnectionResult apiTestConnectionResult = cardexClient.TestConnection(connectionName, "api-user", apiKey);

            if (!apiTestConnectionResult.Success)
            {
                r.listMensagens.Add(apiTestConnectionResult.Message);
                cardexClient.Close();
                return;
            }
            bool bAcesso = false;

            // An empty list skips all rules, so bAcesso stays false and no terminal is commanded.
            List<VehiclePlate> listAux = cardexClient.GetVehiclePlate(connectionName, "api-user", apiKey, strMatricula);
            if (listAux.Count > 0)
            {
                r.listMensagens.Add(nMarcacoes == 1 ? "Entrada" : "Saida");
                foreach (VehiclePlate vp in listAux)
                {
                    string strLog = "CheckinDate:" + vp.CheckinDate.ToString("yyyy-MM-dd") +
                        " | CheckoutDate:" + vp.CheckoutDate.ToString("yyyy-MM-dd") +
                        " | EffectiveDate:" + vp.EffectiveDate.ToString("yyyy-MM-dd") +
                        " | ExistsInCardex:" + vp.ExistsInCardex +
                        " | HasParking:" + vp.HasParking +
                        " | LicensePlate:" + vp.LicensePlate +
                        " | ReservationNumber:" + vp.ReservationNumber +
                        " | ReservationStatus:" + vp.ReservationStatus;

                    r.listMensagens.Add(strLog);

                    // Base rule for either direction: effective date today, parking included, and
                    // ReservationStatus 10.
                    if (vp.EffectiveDate.Date == DateTime.Today.Date && vp.HasParking && vp.ReservationStatus == 10)
                    {
                        bAcesso = true;
                    }

                    // bAcesso is shared by the whole loop, so any plate can set it and a later
                    // plate can clear it.
                    switch (nMarcacoes)
                    {
                        case 1:
                            r.listMensagens.Add("Entrada");
                            // Entry is also granted to a plate known to the API, with parking and
                            // a status other than 10, whose check-in date is today.
                            if (vp.ExistsInCardex && vp.ReservationStatus != 10 && vp.HasParking)
                            {
                                if (vp.CheckinDate.Date == DateTime.Today.Date)
                                {
                                    bAcesso = true;
                                }
                            }
                            break;
                        case 2:
                            r.listMensagens.Add("Saída");
                            if (vp.CheckoutDate.Date == DateTime.Today.Date && vp.HasParking)
                            {
                                // After 12:00 on the checkout day, a status other than 20 clears
                                // access even if the base rule just set it. Example: status 10,
                                // effective and checkout dates today, at 13:00, first sets access
                                // and then clears it.
                                if (DateTime.Now.TimeOfDay > new TimeSpan(12, 00, 00) && vp.ReservationStatus != 20) // hora de checkout (12:00)
                                {
                                    bAcesso = false;
                                    r.listMensagens.Add("Acesso negado pelo ReservationStatus sem Checked-out 12:00");
                                }
                            }
                            // Status 20 with parking grants exit at any hour.
                            if (vp.HasParking && vp.ReservationStatus == 20)
                            {
                                bAcesso = true;
                            }
                            break;
                    }
                }
            }
            cardexClient.Close();

            if (bAcesso)
            {
                List<ATerminal> listTerminaisForcados = new List<ATerminal>();
                // A numeric strEnderecoAlternativo is read as a terminal id. Any other text is
                // matched against Endereco with single quotes doubled, and null becomes an empty
                // string.
                if (Int32.TryParse(strEnderecoAlternativo, out int nIDTerminalRequerido))
                {
                    listTerminaisForcados = ABraredexTime.GetTerminais(myConn, "WHERE IDTerminal=" + nIDTerminalRequerido);
                }
                else
                {
                    listTerminaisForcados = ABraredexTime.GetTerminais(myConn, "WHERE Endereco='" + (strEnderecoAlternativo ?? "").Replace("'", "''") + "'");
                }


                // Only the first terminal found is commanded; if none match, nothing is added or
                // recorded. The record uses nIDTerminal, the reporting terminal, not the one
                // commanded.
                if (listTerminaisForcados.Count > 0)
                {
                    r.listTerminais.Add(new ATerminalComando() { term = listTerminaisForcados[0], cmd = Comandos.AcessoPermitido });
                    r.listMensagens.Add("Host: Acesso permitido ao Veiculo :" + strMatricula);
                    ABraredexTime.InsertTerminaisMarcacoesVeiculos(myConn, dtDataHora, nIDTerminal, strMatricula, nMarcacoes);
                }
            }
        }
    }
}
