using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

namespace SmartProcessor
{
    /// <summary>
    /// Static settings are read by VendasConsignadas on every Processar call, so they must be set
    /// before Processar runs; the defaults (false, 0) mean nothing is sent.
    /// </summary>
    public class ARelatorios
    {
        /// <summary>
        /// Indica se para enviar o relatório de vendas consignadas
        /// </summary>
        public static bool bEnviarVendasConsignadas = false;

        /// <summary>
        /// Período para emissão do relatório de vendas consignadas
        /// </summary>
        public static int nPeriodoVendasConsignadas = 0;

        /// <summary>
        /// Path para os relatorios BackOffice
        /// </summary>
        public static string strRelatoriosPathTicket = "";

        /// <summary>
        /// Efetuar o processamento de envio de emails com relações ao  conjunto de relatórios
        /// </summary>
        /// <param name="strConn"></param>
        public static void Processar(string strConn)
        {
            VendasConsignadas(strConn);
        }

        /// <summary>
        /// Processamento de gerar e enviar o relatorio de Vendas consignadas
        /// </summary>
        /// <param name="strConn"></param>
        static void VendasConsignadas(string strConn)
        {
            ASmartProcessorObjects.WriteErrorInLog("Enviar relatório de vendas consignadas: " + bEnviarVendasConsignadas.ToString());
            // Returning here skips the report entirely; the log line above is still written so a
            // disabled run is visible.
            if (bEnviarVendasConsignadas == false) { return; }

            DateTime dtInicio = new DateTime(1900, 1, 1);
            DateTime dtFim = new DateTime(1900, 1, 1);
            // Only period 0 is handled; any other value leaves both dates at 1900-01-01, so the
            // report covers a single day with no sales.
            switch (nPeriodoVendasConsignadas)
            {
                case 0://Mês anterior
                    // Example: run on 2023-05-17 gives start 2023-04-01; taking the first of the
                    // month before AddMonths avoids day overflow on the 31st.
                    dtInicio = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1);
                    // End is the last day of the start month: 2023-04-01 plus one month minus one
                    // day is 2023-04-30, so leap years and 30-day months need no special case.
                    dtFim = dtInicio.AddMonths(1).AddDays(-1);
                    break;
                default:
                    break;
            }

            // Dates use the fixed yyyy-MM-dd text so the SQL comparison does not depend on the
            // server culture; both bounds are inclusive.
            string strFiltro = " dbo.Titulos.Data >= '" + dtInicio.ToString("yyyy-MM-dd") + "' AND dbo.Titulos.Data <= '" + dtFim.ToString("yyyy-MM-dd") + "'";
            AAlertas.strConn = strConn;
            AAlertas.bBckVendasConsignadas = true;

            //Vendas consignadas JALLEREN – Lojas a Norte – Relatório de Vendas APRIL 2023
            List<string> lErro = AAlertas.BckVendasConsignadas(dtInicio, dtFim, "JALLEREN – Lojas a Norte – Relatório de Vendas " + dtInicio.ToString("MMMM yyyy").ToUpper(), strRelatoriosPathTicket + @"\backoffice\Reports\4002_Vendas por consignante (JALLEREN).rpt", strRelatoriosPathTicket + @"\backoffice\Templates\4002_Vendas por consignante (JALLEREN).docx", strFiltro);
            // Any error entry means the mail was not sent; errors are joined one per line into the
            // log and no retry is made.
            if (lErro.Count > 0) //Erro no envio 
            {
                ASmartProcessorObjects.WriteErrorInLog(String.Join(Environment.NewLine, lErro));
                return;
            }
        }
    }
}
