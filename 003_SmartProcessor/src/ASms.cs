/*
 * Builds a map from mobile number to message, for clients with pending payments, when sending is
 * allowed today. ProcessarSMS checks today's weekday flag and the configured day of the month.
 * When both match, it calls SupPagamentosPendentes, which queries each entity's active clients and
 * fills the dictionary passed in. All settings are public static fields assigned elsewhere. The
 * result is null when today's weekday is disabled, and empty when there is nothing to send.
 */
using System;
using System.Collections.Generic;

using System.Data;
using System.Data.SqlClient;


namespace SmartProcessor
{

    public class ASms
    {
        /// <summary>
        /// One flag per weekday; ProcessarSMS reads the flag matching today's DayOfWeek.
        /// </summary>
        public static bool
            bSegunda = false, bTerca = false, bQuarta = false, bQuinta = false,
                            bSexta = false, bSabado = false, bDomingo = false, bFeriado = false;

        public static bool bCliPagamentosPendentesSMS = false;

        /// <summary>
        /// Compared with today's day of the month. A value such as 31 never matches in a 30-day
        /// month, so no messages are built that month.
        /// </summary>
        public static int nCliPagamentosPendentesSMSDia = 1;

        /// <summary>
        /// A composite format string; {0} receives the client's decimal pending total.
        /// </summary>
        public static string strCliPagamentosPendentesSMSMensagem = "";

        public static Dictionary<string, string> ProcessarSMS(SqlConnection cnBaseDados)
        {
            Dictionary<string, string> dictSMSNotificationAgency = new Dictionary<string, string>();

            ASmartProcessorObjects.InitialiseResources();

            bool bDiaSemana = false;

            switch (DateTime.Now.DayOfWeek)
            {
                case DayOfWeek.Monday:
                    bDiaSemana = bSegunda;
                    break;
                case DayOfWeek.Tuesday:
                    bDiaSemana = bTerca;
                    break;
                case DayOfWeek.Wednesday:
                    bDiaSemana = bQuarta;
                    break;
                case DayOfWeek.Thursday:
                    bDiaSemana = bQuinta;
                    break;
                case DayOfWeek.Friday:
                    bDiaSemana = bSexta;
                    break;
                case DayOfWeek.Saturday:
                    bDiaSemana = bSabado;
                    break;
                case DayOfWeek.Sunday:
                    bDiaSemana = bDomingo;
                    break;

            }

            // A null return (day disabled) differs from an empty dictionary (nothing to send), so
            // callers must check for null.
            if (bDiaSemana == false)
            {
                ASmartProcessorObjects.WriteErrorInLog("Envio cancelado devido ao dia da semana");
                return null;
            }

            // For example, with the value 5, pending-payment messages are built only on the 5th of
            // each month.
            if (nCliPagamentosPendentesSMSDia == DateTime.Today.Day)
                SupPagamentosPendentes(cnBaseDados, ref dictSMSNotificationAgency);

            return dictSMSNotificationAgency;
        }



        private static void SupPagamentosPendentes(SqlConnection cnBaseDados, ref Dictionary<string, string> dicSMS)
        {
            try
            {
                ASmartProcessorObjects.WriteErrorInLog("Enviar sms de pagamentos pendentes para os clientes: " + ASms.bCliPagamentosPendentesSMS);

                // The master switch: when it is off, the dictionary stays empty.
                if (ASms.bCliPagamentosPendentesSMS == false) return;

                DataTable dtbEntidades = new DataTable();

                //Obter lista de entidades
                SqlDataAdapter daEntidades = new SqlDataAdapter("SELECT IDEntidade,Nome FROM dbo.Entidades", cnBaseDados);
                daEntidades.Fill(dtbEntidades);

                

                // One client query runs per entity.
                foreach (DataRow rowEntidade in dtbEntidades.Rows)
                {
                   
                        DataTable dtbTelemovel = new DataTable();
                        // The subquery sums each client's pending tariff lines as Valor minus
                        // Desconto percent; for example, Valor 20 with Desconto 10 gives 20 -
                        // 20*0.1 = 18. It counts only lines whose DataInicio is on or before
                        // @Data, and yields NULL when no line matches. Only clients with Estado=1
                        // and a non-empty Telemovel are returned.
                        SqlDataAdapter daTelemovel = new SqlDataAdapter("SELECT Telemovel, (SELECT  SUM(dbo.TarifasLinhas.Valor - dbo.TarifasLinhas.Valor * (0.01 * ISNULL(Desconto,0))) AS ValorTotal  FROM dbo.ClientesTarifasPagamentos INNER JOIN\r\n                         dbo.TarifasLinhas ON dbo.ClientesTarifasPagamentos.IDTarifaLinha = dbo.TarifasLinhas.IDTarifaLinha\r\nWHERE (dbo.ClientesTarifasPagamentos.Pendente = 1) AND DataInicio<=@Data AND (dbo.ClientesTarifasPagamentos.IDCliente = dbo.Clientes.IDCliente)) AS ValorPendente FROM dbo.Clientes WHERE IDEntidade=@IDEntidade AND Estado=1 AND Telemovel<>''", cnBaseDados);
                        // The cutoff is the configured day in the current month and year; for
                        // example, day 5 in March gives 5 March.
                        daTelemovel.SelectCommand.Parameters.AddWithValue("@Data", new DateTime(DateTime.Today.Year, DateTime.Today.Month, ASms.nCliPagamentosPendentesSMSDia));
                        daTelemovel.SelectCommand.Parameters.AddWithValue("@IDEntidade", rowEntidade["IDEntidade"]);
                        daTelemovel.Fill(dtbTelemovel);

                        foreach (DataRow rowTelemovel in dtbTelemovel.Rows)
                        {
                            string strTelemovel = rowTelemovel["Telemovel"] == System.DBNull.Value ? "" : rowTelemovel["Telemovel"].ToString();


                            // A NULL sum means no pending lines, treated as 0 so the client is
                            // skipped.
                            decimal nTotalPendente = rowTelemovel["ValorPendente"] == System.DBNull.Value ? 0 : Convert.ToDecimal(rowTelemovel["ValorPendente"]);

                            if (nTotalPendente > 0 && strTelemovel != "")
                            {
                                // The first client seen for a number wins; later clients or
                                // entities sharing that number are neither added nor summed.
                                if (!dicSMS.ContainsKey(strTelemovel))
                                    dicSMS.Add(strTelemovel, string.Format(ASms.strCliPagamentosPendentesSMSMensagem, nTotalPendente));
                            }
                        }
                    
                }
            }
            catch (Exception ex)
            {
                // Entries added before a failure stay in the dictionary, and ProcessarSMS returns
                // them.
                ASmartProcessorObjects.WriteErrorInLog(ex.ToString());
            }
        }
    }
}
