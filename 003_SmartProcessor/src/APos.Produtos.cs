/*
 * Builds the DataTables behind a point-of-sale tile grid: one lists the product tiles of a tariff,
 * and the other lists the action tiles of the customer panel. Both produce rows with the same core
 * columns (ID, PedirPais, Descricao, Cor, Tooltip, Valor, Desconto, Badge, Foto), so both kinds of
 * tile can be bound the same way. GetTarifasLinhasProdutos reads everything from the database in
 * one SQL query. GetCliente runs several counting queries and then adds tiles with fixed numeric
 * IDs, attaching an icon to each. Users other than "Administrador" are narrowed by profile: by
 * PerfisTarifas in the product query, and by the arJanelas list in the customer panel.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Telerik.Web.UI;

namespace SmartProcessor
{
    public partial class APos
    {
        /// <summary>
        /// Returns one row per tariff line. Gift-cheque and balance-loading types are excluded, as
        /// are types that fail the stock rule below. The result is ordered by description. For
        /// users other than "Administrador" it is further limited to tariffs linked to nIDPerfil.
        /// Rows carry the price, the resolved discount, a colour and tooltip that signal low stock,
        /// a stock badge and the type's photo. listZonasAcesso must not be null, because its Count
        /// is read before anything else.
        /// </summary>
        public static DataTable GetTarifasLinhasProdutos(
                SqlConnection myConn, int nIDTarifa,
                string strUtilizador, int nIDPerfil, string strIDCliente, List<int> listZonasAcesso,
                int? nIDTipoTitulo = null, string strBarCode = null)
        {
            // The default badge is the type's own Quantidade. It is only replaced when access
            // zones are given.
            string strZonasBadge = "ISNULL(Quantidade,0) AS Badge";
            // A type passes the stock rule if it has no quantity control, or if it has positive
            // stock and is not controlled per access zone. With an empty zone list, types
            // controlled per zone are hidden unless SemControloQuantidade=1.
            string strQunatityValidation = "dbo.TiposTitulo.SemControloQuantidade=1 OR (dbo.TiposTitulo.Quantidade>0 AND ISNULL(dbo.TiposTitulo.ControlarQuantidadeZonaAcesso,0)=0)";
            // The zone IDs are joined straight into the SQL text, so for example [3,5] becomes "IN
            // (3,5)". The same list feeds both the extra stock condition and the badge.
            if (listZonasAcesso.Count > 0)
            {
                strQunatityValidation += " OR dbo.TiposTitulo.IDTipoTitulo IN (SELECT IDTipoTitulo FROM TiposTituloZonasAcesso WHERE IDZonaAcesso IN (" + string.Join(",", listZonasAcesso) + ") AND Quantidade>0)";
                // The badge becomes the stock summed over the given zones only. SUM over no
                // matching rows yields NULL, so a type with no entries in those zones gets a NULL
                // badge rather than 0.
                strZonasBadge = "(SELECT SUM(ISNULL(Quantidade,0)) FROM TiposTituloZonasAcesso WHERE IDTipoTitulo=dbo.TarifasLinhas.IDTipoTitulo AND IDZonaAcesso IN (" + string.Join(",", listZonasAcesso) + ")) AS Badge";
            }
            // Only one filter is applied. A barcode overrides a type ID, which overrides the
            // tariff ID. When filtering by type or barcode, @IDTarifa is not used, so matching
            // lines from any tariff are returned.
            string strIDTipoTitulo = "dbo.TarifasLinhas.IDTarifa=@IDTarifa";
            if (nIDTipoTitulo != null)
            {
                strIDTipoTitulo = "dbo.TarifasLinhas.IDTipoTitulo=@IDTipoTitulo";
            }
            if (!string.IsNullOrEmpty(strBarCode))
            {
                strIDTipoTitulo = "CodigoBarras=@CodigoBarras";
            }

            // The Cor and Tooltip CASEs turn a row black and add the localized low-stock text when
            // QuantidadeMinima >= Quantidade and the quantity is controlled. Otherwise the colour
            // falls back from the type, to the tariff, to 'none'. Desconto resolves in three
            // steps. First, any active, in-date discount for the type that is not tied to a
            // customer category (TOP 1 with no ORDER BY). Failing that, the highest-valued active
            // discount tied to the customer's category that covers the type, either directly or
            // through its supplier when the line Valor exceeds ValorMinimo. Last, the type's own
            // Desconto, or 0.
            String strSQL = "SELECT dbo.TarifasLinhas.IDTarifaLinha AS ID, NULL AS PedirPais, dbo.TiposTitulo.Descricao, \r\n" +
                            "CASE  \r\n     WHEN ISNULL(QuantidadeMinima,0) >= ISNULL(Quantidade,0) AND ISNULL(SemControloQuantidade,0)=0 THEN 'black'   \r\n     ELSE ISNULL(dbo.TiposTitulo.Cor, ISNULL(dbo.Tarifas.Cor, 'none'))\r\nEND AS Cor,\r\n" +
                            "CASE  \r\n     WHEN ISNULL(QuantidadeMinima,0) >= ISNULL(Quantidade,0) AND ISNULL(SemControloQuantidade,0)=0 THEN '" + ASmartProcessorObjects.GetString("Alerta_de_stock_mínimo") + "'   \r\n     ELSE '' \r\nEND AS Tooltip,\r\n" +
                            "ISNULL(dbo.TarifasLinhas.Valor,0) AS Valor, \r\n" +
                            "ISNULL(ISNULL( (SELECT TOP 1 dbo.Descontos.Valor\r\nFROM            dbo.Descontos INNER JOIN\r\n                         dbo.DescontosTiposTitulo ON dbo.Descontos.IDDesconto = dbo.DescontosTiposTitulo.IDDesconto\r\nWHERE        (dbo.Descontos.Ativo = 1) AND (GETDATE() BETWEEN dbo.Descontos.Inicio AND dbo.Descontos.Fim) AND (dbo.DescontosTiposTitulo.IDTipoTitulo = dbo.TarifasLinhas.IDTipoTitulo) AND  (dbo.Descontos.IDDesconto NOT IN (SELECT IDDesconto FROM DescontosClientesCategorias)) )\r\n" +
                            ",\r\n(SELECT TOP 1 dbo.Descontos.Valor\r\nFROM            dbo.Descontos \r\nWHERE        (dbo.Descontos.Ativo = 1) AND (GETDATE() BETWEEN dbo.Descontos.Inicio AND dbo.Descontos.Fim) \r\n" +
                            "AND ( dbo.TarifasLinhas.IDTipoTitulo IN (Select IDTipoTitulo FROM DescontosTiposTitulo WHERE IDDesconto=dbo.Descontos.IDDesconto) OR dbo.TarifasLinhas.IDTipoTitulo IN (SELECT dbo.TiposTitulo.IDTipoTitulo\r\n" +
                            "FROM  dbo.TiposTitulo INNER JOIN   dbo.DescontosFornecedores ON dbo.TiposTitulo.IDFornecedor = dbo.DescontosFornecedores.IDFornecedor WHERE IDDesconto= dbo.Descontos.IDDesconto AND dbo.TarifasLinhas.Valor > ValorMinimo ) ) " +
                            "AND  (dbo.Descontos.IDDesconto IN (SELECT IDDesconto FROM DescontosClientesCategorias WHERE IDClienteCategoria IN (SELECT IDClienteCategoria FROM Clientes WHERE IDCliente =@IDCliente))) order by dbo.Descontos.Valor DESC ) \r\n" +
                            ")\r\n" +
                            ", ISNULL(dbo.TiposTitulo.Desconto,0)) AS Desconto, " + strZonasBadge + ",\r\n" +
                            "Fotografia AS Foto " +
                            "FROM dbo.TarifasLinhas INNER JOIN\r\n                         dbo.TiposTitulo ON dbo.TarifasLinhas.IDTipoTitulo = dbo.TiposTitulo.IDTipoTitulo " +
                            "INNER JOIN\r\n" +
                            "dbo.Tarifas ON dbo.TarifasLinhas.IDTarifa = dbo.Tarifas.IDTarifa " +
                            "WHERE " + strIDTipoTitulo + " AND ISNULL(dbo.TiposTitulo.EmissaoChequePrenda,0)=0 AND ISNULL(dbo.TiposTitulo.EmissaoCarregamentoSaldo,0)=0 " +
                            "AND (" + strQunatityValidation + ") " +
                            "ORDER BY dbo.TiposTitulo.Descricao";
            // This statement repeats the administrator query but adds the join to PerfisTarifas
            // and the IDPerfil condition. Both statements must keep the same column list for the
            // result shape to be identical across users.
            if (strUtilizador != "Administrador")
            {
                strSQL = "SELECT        dbo.TarifasLinhas.IDTarifaLinha AS ID, NULL AS PedirPais, dbo.TiposTitulo.Descricao,\r\n" +
                         "CASE  \r\n     WHEN ISNULL(QuantidadeMinima,0) >= ISNULL(Quantidade,0) AND ISNULL(SemControloQuantidade,0)=0 THEN 'black'   \r\n     ELSE ISNULL(dbo.TiposTitulo.Cor, ISNULL(dbo.Tarifas.Cor, 'none'))\r\nEND AS Cor,\r\n" +
                         "CASE  \r\n     WHEN ISNULL(QuantidadeMinima,0) >= ISNULL(Quantidade,0) AND ISNULL(SemControloQuantidade,0)=0 THEN '" + ASmartProcessorObjects.GetString("Alerta_de_stock_mínimo") + "'   \r\n     ELSE '' \r\nEND AS Tooltip,\r\n" +
                         "ISNULL(dbo.TarifasLinhas.Valor,0) AS Valor, \r\n" +
                         "ISNULL(ISNULL( (SELECT TOP 1 dbo.Descontos.Valor\r\nFROM            dbo.Descontos INNER JOIN\r\n                         dbo.DescontosTiposTitulo ON dbo.Descontos.IDDesconto = dbo.DescontosTiposTitulo.IDDesconto\r\nWHERE        (dbo.Descontos.Ativo = 1) AND (GETDATE() BETWEEN dbo.Descontos.Inicio AND dbo.Descontos.Fim) AND (dbo.DescontosTiposTitulo.IDTipoTitulo = dbo.TarifasLinhas.IDTipoTitulo) AND  (dbo.Descontos.IDDesconto NOT IN (SELECT IDDesconto FROM DescontosClientesCategorias)) )\r\n" +
                         ",\r\n(SELECT TOP 1 dbo.Descontos.Valor\r\nFROM            dbo.Descontos \r\nWHERE        (dbo.Descontos.Ativo = 1) AND (GETDATE() BETWEEN dbo.Descontos.Inicio AND dbo.Descontos.Fim) \r\n" +
                         "AND ( dbo.TarifasLinhas.IDTipoTitulo IN (Select IDTipoTitulo FROM DescontosTiposTitulo WHERE IDDesconto=dbo.Descontos.IDDesconto) OR dbo.TarifasLinhas.IDTipoTitulo IN (SELECT dbo.TiposTitulo.IDTipoTitulo\r\n" +
                         "FROM  dbo.TiposTitulo INNER JOIN   dbo.DescontosFornecedores ON dbo.TiposTitulo.IDFornecedor = dbo.DescontosFornecedores.IDFornecedor WHERE IDDesconto= dbo.Descontos.IDDesconto AND dbo.TarifasLinhas.Valor > ValorMinimo ) ) " +
                         "AND  (dbo.Descontos.IDDesconto IN (SELECT IDDesconto FROM DescontosClientesCategorias WHERE IDClienteCategoria IN (SELECT IDClienteCategoria FROM Clientes WHERE IDCliente =@IDCliente))) order by dbo.Descontos.Valor DESC ) \r\n" +
                         ")\r\n" +
                         ", ISNULL(dbo.TiposTitulo.Desconto,0)) AS Desconto, " + strZonasBadge + ",\r\n" +
                         "Fotografia AS Foto " +
                        "FROM dbo.TarifasLinhas INNER JOIN\r\n                         dbo.TiposTitulo ON dbo.TarifasLinhas.IDTipoTitulo = dbo.TiposTitulo.IDTipoTitulo " +
                         "INNER JOIN\r\n" +
                         "dbo.Tarifas ON dbo.TarifasLinhas.IDTarifa = dbo.Tarifas.IDTarifa INNER JOIN         dbo.PerfisTarifas ON dbo.TarifasLinhas.IDTarifa = dbo.PerfisTarifas.IDTarifa " +
                         "WHERE " + strIDTipoTitulo + " AND IDPerfil=@IDPerfil AND ISNULL(dbo.TiposTitulo.EmissaoChequePrenda,0)=0 AND ISNULL(dbo.TiposTitulo.EmissaoCarregamentoSaldo,0)=0 " +
                         "AND (" + strQunatityValidation + ") " +
                         "ORDER BY dbo.TiposTitulo.Descricao";
            }
            // All five parameters are always added, even though each statement references only
            // some of them. Parameters a command does not reference are simply not used by SQL
            // Server.
            DataTable dt = new DataTable();
            SqlDataAdapter da = new SqlDataAdapter(strSQL, myConn);
            da.SelectCommand.Parameters.AddWithValue("@IDTarifa", nIDTarifa);
            da.SelectCommand.Parameters.AddWithValue("@IDPerfil", nIDPerfil);
            // An empty customer ID is sent as NULL. "IDCliente = NULL" never matches, so
            // category-bound discounts drop out and only the general or type discounts apply.
            da.SelectCommand.Parameters.AddWithValue("@IDCliente", !string.IsNullOrEmpty(strIDCliente) ? (object)strIDCliente : DBNull.Value);
            // When no type ID is given, 0 is sent. It has no effect because the type filter is
            // then not in the SQL.
            da.SelectCommand.Parameters.AddWithValue("@IDTipoTitulo", nIDTipoTitulo ?? 0);
            da.SelectCommand.Parameters.AddWithValue("@CodigoBarras", string.IsNullOrEmpty(strBarCode) ? "" : strBarCode);
            // If the connection is closed, Fill opens it and closes it again. If it is already
            // open, Fill leaves it open.
            da.Fill(dt);
            return dt;
        }

        /// <summary>
        /// Builds the customer-panel tiles. Each fixed ID is the action code the caller acts on.
        /// The customer row (IDCliente, Numero, Nome, Fotografia, Saldo) is returned through
        /// dtCliente, which stays empty when no customer is given or found. Unlike the adapter
        /// fills, the ExecuteScalar calls need myConn to be already open whenever a customer ID is
        /// passed.
        /// </summary>
        public static DataTable GetCliente(SqlConnection myConn, string strIDCliente, string strUtilizador, int nIDPerfil, List<int> arJanelas, out DataTable dtCliente)
        {
            dtCliente = new DataTable();
            DataTable dt = new DataTable();
            // The columns match those of GetTarifasLinhasProdutos, plus a Visible flag used only
            // for the profile filter at the end. Tiles that do not set Cor or Desconto get "none"
            // and 0.
            DataColumn dcID = new DataColumn("ID", typeof(int));
            DataColumn dcPedirPais = new DataColumn("PedirPais", typeof(bool));
            dcPedirPais.DefaultValue = null;
            DataColumn dcDescricao = new DataColumn("Descricao", typeof(string));
            DataColumn dcCor = new DataColumn("Cor", typeof(string));
            dcCor.DefaultValue = "none";
            DataColumn dcTooltip = new DataColumn("Tooltip", typeof(string));
            DataColumn dcValor = new DataColumn("Valor", typeof(decimal));
            DataColumn dcDesconto = new DataColumn("Desconto", typeof(decimal));
            dcDesconto.DefaultValue = 0;
            DataColumn dcFoto = new DataColumn("Foto", typeof(byte[]));
            dcFoto.DefaultValue = null;
            DataColumn dcBadge = new DataColumn("Badge", typeof(int));
            dcBadge.DefaultValue = null;
            DataColumn dcVisible = new DataColumn("Visible", typeof(bool));
            dt.Columns.AddRange(new DataColumn[] { dcID, dcDescricao, dcCor, dcTooltip, dcValor, dcDesconto, dcFoto, dcBadge, dcVisible, dcPedirPais });
            // No customer selected means a null or empty ID, or "0". Only three tiles are shown in
            // that case: search (0), new customer (1) and agenda (25).
            if (string.IsNullOrEmpty(strIDCliente) || strIDCliente == "0")
            {
                DataRow drProcurarCliente = dt.NewRow();
                drProcurarCliente["ID"] = 0;
                drProcurarCliente["Descricao"] = ASmartProcessorObjects.GetString("Procurar_cliente");
                dt.Rows.Add(drProcurarCliente);

                DataRow drNovoCliente = dt.NewRow();
                drNovoCliente["ID"] = 1;
                drNovoCliente["Descricao"] = ASmartProcessorObjects.GetString("Novo_cliente");
                dt.Rows.Add(drNovoCliente);

                DataRow drAgenda = dt.NewRow();
                drAgenda["ID"] = 25;
                drAgenda["Descricao"] = ASmartProcessorObjects.GetString("Agenda");
                dt.Rows.Add(drAgenda);
            }

            else
            {
                // The ID is passed as a string parameter. If no row comes back, no tiles are added
                // and the method returns an empty table.
                SqlDataAdapter daCliente = new SqlDataAdapter("SELECT IDCliente,Numero,Nome,Fotografia,Saldo FROM Clientes WHERE IDCliente=@IDCliente", myConn);
                daCliente.SelectCommand.Parameters.AddWithValue("@IDCliente", strIDCliente);
                daCliente.Fill(dtCliente);
                if (dtCliente.Rows.Count > 0)
                {
                    List<string> listPlanos = new List<string>();
                    DataTable dtPlanos = new DataTable();
                    // Each subscribed tariff line becomes the text "Tarifa | TipoTitulo", in order
                    // of subscription date. The list gives tile 7 its badge count and its tooltip.
                    SqlDataAdapter daPlanos = new SqlDataAdapter("SELECT dbo.Tarifas.Descricao AS Tarifa, dbo.TiposTitulo.Descricao AS TipoTitulo\r\n" +
                        "FROM            dbo.ClientesTarifas INNER JOIN\r\n                         dbo.TarifasLinhas ON dbo.ClientesTarifas.IDTarifaLinha = dbo.TarifasLinhas.IDTarifaLinha INNER JOIN\r\n                         dbo.TiposTitulo ON dbo.TarifasLinhas.IDTipoTitulo = dbo.TiposTitulo.IDTipoTitulo INNER JOIN\r\n                         dbo.Tarifas ON dbo.TarifasLinhas.IDTarifa = dbo.Tarifas.IDTarifa\r\n WHERE IDCliente=@IDCliente ORDER BY dbo.ClientesTarifas.DataCriacao, Tarifa, TipoTitulo", myConn);
                    daPlanos.SelectCommand.Parameters.AddWithValue("@IDCliente", strIDCliente);
                    daPlanos.Fill(dtPlanos);
                    foreach (DataRow drPlano in dtPlanos.Rows)
                    {
                        listPlanos.Add(drPlano["Tarifa"].ToString() + " | " + drPlano["TipoTitulo"].ToString());
                    }

                    // Linked customers are counted whichever side of the link this customer is on.
                    // The count becomes the badge of tile 15.
                    SqlCommand cmdAgregados = new SqlCommand("SELECT COUNT(*) FROM ClientesAgregados WHERE IDClienteA=@IDCliente OR IDClienteB=@IDCliente", myConn);
                    cmdAgregados.Parameters.AddWithValue("@IDCliente", strIDCliente);
                    int nAgregados = Convert.ToInt32(cmdAgregados.ExecuteScalar());
                    SqlCommand cmdDocumentos = new SqlCommand("SELECT COUNT(*) FROM ClientesDocumentos WHERE IDCliente=@IDCliente", myConn);
                    cmdDocumentos.Parameters.AddWithValue("@IDCliente", strIDCliente);
                    int nDocumentos = Convert.ToInt32(cmdDocumentos.ExecuteScalar());
                    int nTotalPendente = 0;
                    decimal dPendente = 0;
                    DataTable dtPendente = new DataTable();
                    // The pending total is each line price less its percentage discount. For
                    // example, Valor 30 with Desconto 10 gives 30 - 30*0.1 = 27. An aggregate with
                    // no matching rows still returns one row, with ValorTotal NULL, which is read
                    // as 0 below.
                    SqlDataAdapter daPendente = new SqlDataAdapter("SELECT  SUM(dbo.TarifasLinhas.Valor - dbo.TarifasLinhas.Valor * (0.01 * ISNULL(Desconto,0))) AS ValorTotal, COUNT(*) AS Total  FROM dbo.ClientesTarifasPagamentos INNER JOIN\r\n                         dbo.TarifasLinhas ON dbo.ClientesTarifasPagamentos.IDTarifaLinha = dbo.TarifasLinhas.IDTarifaLinha\r\nWHERE (dbo.ClientesTarifasPagamentos.Pendente = 1) AND (dbo.ClientesTarifasPagamentos.IDCliente=@IDCliente)", myConn);
                    daPendente.SelectCommand.Parameters.AddWithValue("@IDCliente", strIDCliente);
                    daPendente.Fill(dtPendente);
                    if (dtPendente.Rows.Count > 0)
                    {
                        dPendente = dtPendente.Rows[0]["ValorTotal"] == DBNull.Value ? 0 : Convert.ToDecimal(dtPendente.Rows[0]["ValorTotal"]);
                        nTotalPendente = dtPendente.Rows[0]["Total"] == DBNull.Value ? 0 : Convert.ToInt32(dtPendente.Rows[0]["Total"]);
                    }

                    int nTotalAgregadoPendente = 0;
                    decimal dPendenteAgregados = 0;
                    DataTable dtPendenteAgregados = new DataTable();
                    // This is the same sum over the pending payments of linked customers, but only
                    // for links with PermitirPagamento=1, in either direction. The customer's own
                    // pending payments are counted separately above.
                    SqlDataAdapter daPendenteAgregados = new SqlDataAdapter("SELECT  SUM(dbo.TarifasLinhas.Valor - dbo.TarifasLinhas.Valor * (0.01 * ISNULL(Desconto,0))) AS ValorTotal, COUNT(*) AS Total \r\n" +
                        "FROM            dbo.ClientesTarifasPagamentos INNER JOIN\r\n                         dbo.TarifasLinhas ON dbo.ClientesTarifasPagamentos.IDTarifaLinha = dbo.TarifasLinhas.IDTarifaLinha\r\n" +
                        "WHERE        (dbo.ClientesTarifasPagamentos.Pendente = 1) AND ((dbo.ClientesTarifasPagamentos.IDCliente IN\r\n                             (SELECT        IDClienteA\r\n                               FROM            dbo.ClientesAgregados\r\n                               WHERE PermitirPagamento=1 AND (IDClienteB=@IDCliente))) OR " +
                        " (dbo.ClientesTarifasPagamentos.IDCliente IN\r\n                             (SELECT        IDClienteB\r\n                               FROM            dbo.ClientesAgregados\r\n                               WHERE PermitirPagamento=1 AND (IDClienteA=@IDCliente))))", myConn);
                    daPendenteAgregados.SelectCommand.Parameters.AddWithValue("@IDCliente", strIDCliente);
                    daPendenteAgregados.Fill(dtPendenteAgregados);
                    if (dtPendenteAgregados.Rows.Count > 0)
                    {
                        dPendenteAgregados = dtPendenteAgregados.Rows[0]["ValorTotal"] == DBNull.Value ? 0 : Convert.ToDecimal(dtPendenteAgregados.Rows[0]["ValorTotal"]);
                        nTotalAgregadoPendente = dtPendenteAgregados.Rows[0]["Total"] == DBNull.Value ? 0 : Convert.ToInt32(dtPendenteAgregados.Rows[0]["Total"]);
                    }

                    int nReservasAula = 0;
                    // Counts this customer's enrolments in active classes. The count becomes the
                    // badge of tile 22.
                    SqlCommand cmdReservasAula = new SqlCommand("SELECT COUNT(*) FROM dbo.AtividadesAulasInscricoes INNER JOIN" +
                   "   dbo.AtividadesAulas ON dbo.AtividadesAulasInscricoes.IDAula = dbo.AtividadesAulas.IDAula\r\nWHERE (dbo.AtividadesAulas.Ativa = 1) AND (dbo.AtividadesAulasInscricoes.IDCliente = @IDCliente)", myConn);
                    cmdReservasAula.Parameters.AddWithValue("@IDCliente", strIDCliente);
                    object objectnReservasAula = cmdReservasAula.ExecuteScalar();
                    if (objectnReservasAula != null && objectnReservasAula != DBNull.Value)
                    {
                        nReservasAula = Convert.ToInt32(objectnReservasAula);
                    }

                    int nIDCodigoBarras;
                    // The customer Numero is shown as the badge of tile 2. A NULL or non-numeric
                    // value, such as "A12", makes TryParse leave 0.
                    int.TryParse(dtCliente.Rows[0]["Numero"] == DBNull.Value ? "" : dtCliente.Rows[0]["Numero"].ToString(), out nIDCodigoBarras);

                    // Tile 2 carries the customer's name and photo bytes. When there is no photo,
                    // the icon loop below gives it a default image.
                    DataRow dr = dt.NewRow();  // informação do cliente
                    dr["ID"] = 2;
                    dr["Descricao"] = dtCliente.Rows[0]["Nome"].ToString();
                    dr["Badge"] = nIDCodigoBarras;
                    if (dtCliente.Rows[0]["Fotografia"] != DBNull.Value)
                    {
                        dr["Foto"] = (byte[])dtCliente.Rows[0]["Fotografia"];
                    }


                    dt.Rows.Add(dr);
                    DataRow dr2 = dt.NewRow();  // fechar cliente
                    dr2["ID"] = 3;
                    dr2["Descricao"] = ASmartProcessorObjects.GetString("Fechar_cliente");
                    dt.Rows.Add(dr2);
                    // The full set of customer actions is added only when some tariff has Tipo
                    // 'Q'. Otherwise the panel holds just tiles 2 and 3.
                    object objIDTarifa = new SqlCommand("SELECT TOP 1 IDTarifa FROM Tarifas WHERE Tipo='Q'", myConn).ExecuteScalar();
                    if (objIDTarifa != null && objIDTarifa != DBNull.Value)
                    {
                        // The order in which rows are added here is the order the tiles are
                        // returned, because the final view has no sort.
                        DataRow dr11 = dt.NewRow();  // cliente anterior
                        dr11["ID"] = 26;
                        dr11["Descricao"] = ASmartProcessorObjects.GetString("Cliente_anterior");
                        dt.Rows.Add(dr11);
                        DataRow dr12 = dt.NewRow();  // cliente seguinte
                        dr12["ID"] = 27;
                        dr12["Descricao"] = ASmartProcessorObjects.GetString("Cliente_seguinte");
                        dt.Rows.Add(dr12);
                        DataRow dr4 = dt.NewRow();  // procurar cliente
                        dr4["ID"] = 0;
                        dr4["Descricao"] = ASmartProcessorObjects.GetString("Procurar_cliente");
                        dt.Rows.Add(dr4);
                        DataRow dr5 = dt.NewRow();  // saldo cliente
                        dr5["ID"] = 17;
                        dr5["Descricao"] = ASmartProcessorObjects.GetString("Carregamento_de_saldo");
                        // Cor holds the colour name as text, here "Green", the same form as the
                        // colours returned by the product query.
                        dr5["Cor"] = Color.Green.Name;
                        // The customer balance is shown as the tile value. A NULL Saldo shows as
                        // 0.
                        dr5["Valor"] = dtCliente.Rows[0]["Saldo"] == DBNull.Value ? 0 : Convert.ToDecimal(dtCliente.Rows[0]["Saldo"]);
                        dt.Rows.Add(dr5);
                        DataRow dr3 = dt.NewRow();  // pagar pendente
                        dr3["ID"] = 4;
                        dr3["Descricao"] = ASmartProcessorObjects.GetString("Pagamentos_pendentes");
                        dr3["Cor"] = Color.Green.Name;
                        dr3["Valor"] = dPendente;
                        // This tile shows the pending amount and, as its badge, the number of
                        // pending payments.
                        dr3["Badge"] = nTotalPendente;
                        dt.Rows.Add(dr3);
                        DataRow dr31 = dt.NewRow();  // pagar agregado pendente
                        dr31["ID"] = 5;
                        dr31["Descricao"] = ASmartProcessorObjects.GetString("Pagamentos_agregados");
                        dr31["Cor"] = Color.Green.Name;
                        dr31["Valor"] = dPendenteAgregados;
                        dr31["Badge"] = nTotalAgregadoPendente;
                        dt.Rows.Add(dr31);
                        DataRow dr18 = dt.NewRow();  // ultimos pagamentos
                        dr18["ID"] = 13;
                        dr18["Descricao"] = ASmartProcessorObjects.GetString("Últimos_pagamentos");
                        dr18["Cor"] = Color.Green.Name;
                        dt.Rows.Add(dr18);
                        DataRow dr6 = dt.NewRow();  // ultimos acessos
                        dr6["ID"] = 6;
                        dr6["Descricao"] = ASmartProcessorObjects.GetString("Últimos_acessos");
                        dr6["Cor"] = Color.DeepPink.Name;
                        dt.Rows.Add(dr6);
                        DataRow dr22 = dt.NewRow();  // movimentos de saldo
                        dr22["ID"] = 21;
                        dr22["Descricao"] = ASmartProcessorObjects.GetString("Movimentos_de_saldo");
                        dr22["Cor"] = Color.DeepPink.Name;
                        dt.Rows.Add(dr22);
                        DataRow dr13 = dt.NewRow();  // tarifas subscritas
                        dr13["ID"] = 7;
                        dr13["Descricao"] = ASmartProcessorObjects.GetString("Planos");
                        dr13["Cor"] = Color.DeepSkyBlue.Name;
                        dr13["Badge"] = listPlanos.Count;
                        // Each plan goes on its own line of the tooltip. With no plans the tooltip
                        // is empty and the badge is 0.
                        dr13["Tooltip"] = listPlanos.Count == 0 ? "" : string.Join(Environment.NewLine, listPlanos);
                        dt.Rows.Add(dr13);
                        DataRow dr16 = dt.NewRow();  // lançar pagamentos
                        dr16["ID"] = 10;
                        dr16["Descricao"] = ASmartProcessorObjects.GetString("Lançar_pagamentos");
                        dr16["Cor"] = Color.DarkSlateBlue.Name;
                        dt.Rows.Add(dr16);
                        DataRow dr17 = dt.NewRow();  // remover pagamentos
                        dr17["ID"] = 11;
                        dr17["Descricao"] = ASmartProcessorObjects.GetString("Remover_pagamentos");
                        dr17["Cor"] = Color.DarkSlateBlue.Name;
                        dt.Rows.Add(dr17);
                        DataRow dr17b = dt.NewRow();  // agregados dependentes
                        dr17b["ID"] = 15;
                        dr17b["Descricao"] = ASmartProcessorObjects.GetString("Agregados");
                        dr17b["Badge"] = nAgregados;
                        dt.Rows.Add(dr17b);

                        DataRow dr21 = dt.NewRow();  // aulas
                        dr21["ID"] = 22;
                        dr21["Descricao"] = ASmartProcessorObjects.GetString("Aulas");
                        dr21["Cor"] = Color.DarkGoldenrod.Name;
                        dr21["Badge"] = nReservasAula;
                        dt.Rows.Add(dr21);

                        DataRow dr18a = dt.NewRow();  // documentos do cliente
                        dr18a["ID"] = 18;
                        dr18a["Descricao"] = ASmartProcessorObjects.GetString("Documentos");
                        dr18a["Badge"] = nDocumentos;
                        dt.Rows.Add(dr18a);

                        DataRow dr19 = dt.NewRow();  // imprimir cartão
                        dr19["ID"] = 20;
                        dr19["Descricao"] = ASmartProcessorObjects.GetString("Imprimir_cartão");
                        dt.Rows.Add(dr19);

                        DataRow dr20 = dt.NewRow();  // imprimir autorização sepa
                        dr20["ID"] = 23;
                        dr20["Descricao"] = ASmartProcessorObjects.GetString("Imprimir_autorização_sepa");
                        dt.Rows.Add(dr20);

                        DataRow dr23 = dt.NewRow();  // capturar fotografia
                        dr23["ID"] = 24;
                        dr23["Descricao"] = ASmartProcessorObjects.GetString("Capturar_fotografia");
                        dt.Rows.Add(dr23);

                        DataRow dr25 = dt.NewRow();  // log operações
                        dr25["ID"] = 28;
                        dr25["Descricao"] = ASmartProcessorObjects.GetString("Log_de_operações");
                        dt.Rows.Add(dr25);

                        DataRow dr26 = dt.NewRow();  // Leitura cartão cidadão
                        dr26["ID"] = 29;
                        dr26["Descricao"] = ASmartProcessorObjects.GetString("Cartão_cidadão");
                        dt.Rows.Add(dr26);
                    }
                }
            }

            // Gives every tile an icon by ID and stores it as bytes in Foto. IDs without a case,
            // and tile 2 when it already has the customer's photo, keep their current Foto.
            foreach (DataRow dr in dt.Rows)
            {
                Image myImage = null;
                switch (Convert.ToInt32(dr["ID"]))
                {
                    case 0: // procurar cliente
                        myImage = (Image)ASmartProcessorObjects.GetImage("procurar192");
                        break;
                    case 1: // novo cliente
                        myImage = (Image)ASmartProcessorObjects.GetImage("cliente_novo192");
                        break;
                    case 2: // cliente
                        if (dr["Foto"] == DBNull.Value || dr["Foto"] == null)
                        {
                            myImage = (Image)ASmartProcessorObjects.GetImage("cliente_novo192");
                        }
                        break;
                    case 3: // fechar cliente
                        myImage = (Image)ASmartProcessorObjects.GetImage("fechar192");
                        break;
                    case 7: // tarifas do cliente
                        myImage = (Image)ASmartProcessorObjects.GetImage("planos_inscritos96");
                        break;
                    case 4: // pagamentos pendentes pendente
                    case 5: // pagamentos pendentes agregados
                    case 13: // ultimos pagamentos
                    case 17: // carregamento de saldo
                        myImage = (Image)ASmartProcessorObjects.GetImage("pagar96");
                        break;
                    case 12: // ultimo acesso
                        myImage = (Image)ASmartProcessorObjects.GetImage("acesso192");
                        break;
                    case 6: // ultimos acessos
                    case 14: // ultimas entradas
                        myImage = (Image)ASmartProcessorObjects.GetImage("acessos192");
                        break;
                    case 10: // quotas
                        myImage = (Image)ASmartProcessorObjects.GetImage("quotas_adicionar96");
                        break;
                    case 11: // remover pagamentos
                        myImage = (Image)ASmartProcessorObjects.GetImage("quotas_remover96");
                        break;
                    case 15: // agregados
                        myImage = (Image)ASmartProcessorObjects.GetImage("agregados192");
                        break;
                    case 18: // documentos
                        myImage = (Image)ASmartProcessorObjects.GetImage("documentos192");
                        break;
                    case 20: // imprimir cartão
                        myImage = (Image)ASmartProcessorObjects.GetImage("cartao_imprimir192");
                        break;
                    case 21: // movimentos de saldo
                        myImage = (Image)ASmartProcessorObjects.GetImage("movimentosSaldo96");
                        break;
                    case 22: // aulas
                        myImage = (Image)ASmartProcessorObjects.GetImage("aulas192");
                        break;
                    case 23: // imprimir autorização sepa
                        myImage = (Image)ASmartProcessorObjects.GetImage("sepa192");
                        break;
                    case 24: // capturar fotografia
                        myImage = (Image)ASmartProcessorObjects.GetImage("webcam192");
                        break;
                    case 25: // agenda 
                        myImage = (Image)ASmartProcessorObjects.GetImage("agenda96");
                        break;
                    case 26: // cliente anterior
                        myImage = (Image)ASmartProcessorObjects.GetImage("cliente_anterior96");
                        break;
                    case 27: // cliente seguinte
                        myImage = (Image)ASmartProcessorObjects.GetImage("cliente_seguinte96");
                        break;
                    case 28:  // log operações
                        myImage = (Image)ASmartProcessorObjects.GetImage("log192");
                        break;
                    case 29:  // cartao do cidadão
                        myImage = (Image)ASmartProcessorObjects.GetImage("cc192");
                        break;
                }

                if (myImage != null)
                {
                    // The image is saved in its own original format (RawFormat), so the bytes stay
                    // in the format GetImage returned. The image is disposed once its bytes are
                    // copied.
                    using (MemoryStream ms = new MemoryStream())
                    {
                        using (myImage)
                        {
                            myImage.Save(ms, myImage.RawFormat);
                            dr["Foto"] = ms.ToArray();
                        }
                    }

                }
            }

            // verifica se o perfil tem acesso à janela
            if (strUtilizador != "Administrador")
            {
                // A tile is visible only if the profile's window list holds -2000 minus its ID.
                // For example, tile 7 needs -2007. arJanelas must not be null for these users.
                foreach (DataRow dr in dt.Rows)
                {
                    dr["Visible"] = arJanelas.Contains(-2000 - Convert.ToInt32(dr["ID"]));
                }
                // The filter compares the bool column with 1. For "Administrador", Visible stays
                // DBNull and no filter is set, so every tile is returned.
                dt.DefaultView.RowFilter = "Visible=1";
            }

            // ToTable copies only the rows the view shows into a new table, which also includes
            // the Visible column.
            return dt.DefaultView.ToTable();
        }
    }
}
