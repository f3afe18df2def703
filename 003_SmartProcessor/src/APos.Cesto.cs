/*
 * Builds the data behind a point-of-sale screen and manages its basket of sale lines, all as
 * ADO.NET DataTables. GetTerminaisAcesso and GetTiposPagamento return tile and payment lists, each
 * filtered by the user's profile unless the user name is "Administrador". The AddBasket methods
 * take the caller's basket table, check stock, capacity, barcode or customer rules against SQL
 * Server, and append or update one row. They return the same table and report problems through an
 * out string. Each new line is passed to SetMostradorCliente. Methods that take a SqlConnection
 * need it already open, because they call ExecuteScalar directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.ServiceModel;

namespace SmartProcessor
{
    public partial class APos
    {
        /// <summary>
        /// Returns one tile row per allowed entry or exit direction of each marking terminal in the
        /// point of sale's access zones, followed by four fixed shortcut tiles with negative IDs.
        /// The terminal tiles come first, in Grupo then Nome order.
        /// </summary>
        public static DataTable GetTerminaisAcesso(SqlConnection myConn, string strUtilizador, int nIDPerfil, int nIDPontoVenda)
        {
            // The schema is built by hand so terminal and shortcut tiles share the columns of
            // other tile tables; PedirPais, Tooltip, Valor and Visible are not filled in here.
            DataTable dt = new DataTable();
            DataColumn d1 = new DataColumn("ID", typeof(String));
            DataColumn d2 = new DataColumn("PedirPais", typeof(Boolean));
            DataColumn d3 = new DataColumn("Descricao", typeof(String));
            DataColumn d4 = new DataColumn("Cor", typeof(String));
            d4.DefaultValue = "none";
            DataColumn d6 = new DataColumn("Tooltip", typeof(String));
            DataColumn d7 = new DataColumn("Valor", typeof(Decimal));
            DataColumn d8 = new DataColumn("Desconto", typeof(Decimal));
            DataColumn d9 = new DataColumn("Foto", typeof(Byte[]));
            DataColumn d10 = new DataColumn("Badge", typeof(Int32));
            DataColumn d11 = new DataColumn("Visible", typeof(Boolean));

            // Photo, badge and PedirPais start empty, so only tiles that set them carry a picture,
            // a count or a flag.
            d2.DefaultValue = null;
            d9.DefaultValue = null;
            d10.DefaultValue = null;
            d8.DefaultValue = 0;

            dt.Columns.AddRange(new DataColumn[] { d1, d2, d3, d4, d6, d7, d8, d9, d10, d11 });

            // The image is saved into a byte array in its own raw format, and every terminal tile
            // shares these same bytes; bFoto is then reused for each shortcut icon.
            Byte[] bFoto = null;
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
            {
                using (System.Drawing.Image img = (System.Drawing.Image)ASmartProcessorObjects.GetImage("acesso192"))
                {
                    img.Save(stream, img.RawFormat);
                    bFoto = stream.ToArray();
                }
            }
            string strSQLterminais = "SELECT dbo.Terminais.IDTerminal, dbo.Terminais.Nome, dbo.Terminais.Marcacoes FROM dbo.Terminais INNER JOIN \r\n" +
                "dbo.ZonasAcessoPontosVenda ON dbo.Terminais.IDZonaAcesso = dbo.ZonasAcessoPontosVenda.IDZonaAcesso " +
                "WHERE dbo.Terminais.TipoMarcacao>0 AND IDPontoVenda=@IDPontoVenda ORDER BY Grupo,Nome";
            // Non-administrators see only terminals linked to their profile through
            // PerfisTerminais; the administrator query has no profile join. @IDPerfil is added
            // either way but only the second query refers to it.
            if (strUtilizador != "Administrador")
            {
                strSQLterminais = "SELECT dbo.Terminais.IDTerminal, dbo.Terminais.Nome, dbo.Terminais.Marcacoes\r\n" +
"FROM            dbo.Terminais INNER JOIN\r\n                         dbo.PerfisTerminais ON dbo.Terminais.IDTerminal = dbo.PerfisTerminais.IDTerminal INNER JOIN\r\n                         dbo.ZonasAcessoPontosVenda ON dbo.Terminais.IDZonaAcesso = dbo.ZonasAcessoPontosVenda.IDZonaAcesso" +
                " WHERE IDPerfil=@IDPerfil AND TipoMarcacao>0 AND IDPontoVenda=@IDPontoVenda ORDER BY Grupo,Nome";
            }
            DataTable dtTerminais = new DataTable();
            SqlDataAdapter da = new SqlDataAdapter(strSQLterminais, myConn);
            da.SelectCommand.Parameters.AddWithValue("@IDPerfil", nIDPerfil);
            da.SelectCommand.Parameters.AddWithValue("@IDPontoVenda", nIDPontoVenda);
            da.Fill(dtTerminais);
            foreach (DataRow row in dtTerminais.Rows)
            {
                // Marcacoes picks the directions: 0 or NULL gives an entry tile and an exit tile,
                // 1 entry only, 2 exit only, and any other value gives no tile.
                int nMarcacoes = row["Marcacoes"] == DBNull.Value ? 0 : Convert.ToInt32(row["Marcacoes"]);
                switch (nMarcacoes)
                {
                    // IDs are the terminal ID prefixed with "EN" for entry and "SA" for exit; for
                    // terminal 7 this yields "EN7" and "SA7".
                    case 0:
                        DataRow row1 = dt.NewRow();
                        row1["ID"] = "EN" + row["IDTerminal"];
                        row1["Descricao"] = row["Nome"] + " " + ASmartProcessorObjects.GetString("Entrada");
                        row1["Cor"] = "#5cb85c";
                        row1["Foto"] = bFoto;
                        dt.Rows.Add(row1);

                        DataRow row2 = dt.NewRow();
                        row2["ID"] = "SA" + row["IDTerminal"];
                        row2["Descricao"] = row["Nome"] + " " + ASmartProcessorObjects.GetString("Saída");
                        row2["Cor"] = "#d9534f";
                        row2["Foto"] = bFoto;
                        dt.Rows.Add(row2);
                        break;
                    case 1:
                        row1 = dt.NewRow();
                        row1["ID"] = "EN" + row["IDTerminal"];
                        row1["Descricao"] = row["Nome"] + " " + ASmartProcessorObjects.GetString("Entrada");
                        row1["Cor"] = "#5cb85c";
                        row1["Foto"] = bFoto;
                        dt.Rows.Add(row1);
                        break;
                    case 2:
                        row2 = dt.NewRow();
                        row2["ID"] = "SA" + row["IDTerminal"];
                        row2["Descricao"] = row["Nome"] + " " + ASmartProcessorObjects.GetString("Saída");
                        row2["Cor"] = "#d9534f";
                        row2["Foto"] = bFoto;
                        dt.Rows.Add(row2);
                        break;
                }
            }

            using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
            {
                using (System.Drawing.Image img = (System.Drawing.Image)ASmartProcessorObjects.GetImage("acessos192"))
                {
                    img.Save(stream, img.RawFormat);
                    bFoto = stream.ToArray();

                    DataRow rowAcessos = dt.NewRow();
                    // ID is a string column, so the shortcut codes -14 to -17 are stored as text
                    // such as "-14"; both -14 and -15 use the acessos192 icon.
                    rowAcessos["ID"] = -14;
                    rowAcessos["Descricao"] = ASmartProcessorObjects.GetString("Últimos_acessos");
                    rowAcessos["Cor"] = System.Drawing.Color.DeepPink.Name;
                    rowAcessos["Foto"] = bFoto;
                    dt.Rows.Add(rowAcessos);

                    DataRow rowLotacao = dt.NewRow();
                    rowLotacao["ID"] = -15;
                    rowLotacao["Descricao"] = ASmartProcessorObjects.GetString("Lotação_atual");
                    rowLotacao["Cor"] = System.Drawing.Color.DeepPink.Name;
                    rowLotacao["Foto"] = bFoto;
                    dt.Rows.Add(rowLotacao);
                }
            }

            // Counts the distinct customers who marked access today at this point of sale;
            // IDCliente must be positive to count.
            SqlCommand cmdClientes = new SqlCommand("SELECT  COUNT(DISTINCT dbo.MarcacoesAcesso.IDCliente) FROM dbo.MarcacoesAcesso INNER JOIN\r\n" +
                "                         dbo.ZonasAcessoPontosVenda ON dbo.MarcacoesAcesso.IDZonaAcesso = dbo.ZonasAcessoPontosVenda.IDZonaAcesso " +
                "WHERE Data=@Data AND IDCliente>0 AND IDPontoVenda=@IDPontoVenda", myConn);
            // Data is compared for equality with today's date at midnight, so only today's
            // markings are counted.
            cmdClientes.Parameters.AddWithValue("@Data", DateTime.Today.Date);
            cmdClientes.Parameters.AddWithValue("@IDPontoVenda", nIDPontoVenda);
            object objTotalClientes =cmdClientes.ExecuteScalar();

            // Counts distinct tickets marked today, leaving out NULL, empty and '0' IDTitulo
            // values. Customers and tickets are counted separately.
            SqlCommand cmdTitulos = new SqlCommand("SELECT COUNT(DISTINCT dbo.MarcacoesAcesso.IDTitulo) FROM dbo.MarcacoesAcesso INNER JOIN\r\n" +
                "                         dbo.ZonasAcessoPontosVenda ON dbo.MarcacoesAcesso.IDZonaAcesso = dbo.ZonasAcessoPontosVenda.IDZonaAcesso " +
                "WHERE Data=@Data AND ISNULL(IDTitulo,'')<>'' AND IDTitulo<>'0' AND IDPontoVenda=@IDPontoVenda", myConn);
            cmdTitulos.Parameters.AddWithValue("@Data", DateTime.Today.Date);
            cmdTitulos.Parameters.AddWithValue("@IDPontoVenda", nIDPontoVenda);
            object objTotalTitulos =cmdTitulos.ExecuteScalar();


            using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
            {
                using (System.Drawing.Image img = (System.Drawing.Image)ASmartProcessorObjects.GetImage("presencas192"))
                {
                    img.Save(stream, img.RawFormat);
                    bFoto = stream.ToArray();

                    DataRow row = dt.NewRow();
                    row["ID"] = -16;
                    row["Descricao"] = ASmartProcessorObjects.GetString("Presenças");
                    row["Cor"] = System.Drawing.Color.DeepPink.Name;
                    // The presence badge is the sum of both counts, e.g. 12 customers plus 30
                    // tickets gives 42. COUNT always returns a row, so both scalars convert.
                    row["Badge"] = Convert.ToInt32(objTotalClientes) + Convert.ToInt32(objTotalTitulos);
                    row["Foto"] = bFoto;
                    dt.Rows.Add(row);
                }
            }
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
            {
                using (System.Drawing.Image img = (System.Drawing.Image)ASmartProcessorObjects.GetImage("lotacao192"))
                {
                    img.Save(stream, img.RawFormat);
                    bFoto = stream.ToArray();

                    DataRow row = dt.NewRow();
                    row["ID"] = -17;
                    row["Descricao"] = ASmartProcessorObjects.GetString("Alterar_lotação");
                    row["Cor"] = System.Drawing.Color.DeepPink.Name;
                    row["Foto"] = bFoto;
                    dt.Rows.Add(row);
                }
            }

            return dt;
        }
        /// <summary>
        /// Returns payment types ordered by Codigo, limited for non-administrators to those linked
        /// to the profile in PerfisTiposPagamento.
        /// </summary>
        public static DataTable GetTiposPagamento(SqlConnection myConn, string strUtilizador, int nIDPerfil)
        {
            string strSQL = "SELECT IDTipoPagamento, Descricao FROM TiposPagamento ORDER BY Codigo";
            if (strUtilizador != "Administrador")
            {
                strSQL = "SELECT dbo.TiposPagamento.IDTipoPagamento, dbo.TiposPagamento.Descricao FROM dbo.TiposPagamento INNER JOIN\r\n" +
"                         dbo.PerfisTiposPagamento ON dbo.TiposPagamento.IDTipoPagamento = dbo.PerfisTiposPagamento.IDTipoPagamento WHERE IDPerfil=@IDPerfil ORDER BY Codigo";
            }
            DataTable dt = new DataTable();
            SqlDataAdapter da = new SqlDataAdapter(strSQL, myConn);
            da.SelectCommand.Parameters.AddWithValue("@IDPerfil", nIDPerfil);
            da.Fill(dt);
            // Valor is not read from the database; it is added after Fill as a float column with a
            // default of 0 for new rows.
            dt.Columns.Add("Valor", typeof(float)).DefaultValue = 0;
            return dt;
        }
        /// <summary>
        /// Adds a product line built from arPara: [0] tariff line ID, [1] quantity, [2]
        /// description, [3] price text with an optional euro sign, [4] discount text with an
        /// optional percent sign. The line is refused when product stock would be exceeded.
        /// </summary>
        public static DataTable AddBasketProduto(string strConnectionString, DataTable dtBasket, Dictionary<string, object> dicLogin, string[] arPara, out string strError, bool bCustomerDisplay)
        {
            strError = "";
            SqlConnection myConn = new SqlConnection(strConnectionString);
            try
            {
                // The connection is opened here and closed in finally, including on the early
                // error returns.
                myConn.Open();
                // verifica se tem quantidade em stock
                SqlCommand cmdQTY = new SqlCommand("SELECT TOP 1 dbo.TiposTitulo.Quantidade FROM dbo.TiposTitulo INNER JOIN\r\n" +
                    "                         dbo.TarifasLinhas ON dbo.TiposTitulo.IDTipoTitulo = dbo.TarifasLinhas.IDTipoTitulo " +
                    "WHERE (dbo.TarifasLinhas.IDTarifaLinha = @IDTarifaLinha) AND ISNULL(SemControloQuantidade,0)=0 AND (dbo.TiposTitulo.Tipo = 'P')", myConn);
                // A stock limit exists only for title types of kind 'P' without
                // SemControloQuantidade; when no such row is found, objQTY is null and no quantity
                // check runs.
                cmdQTY.Parameters.AddWithValue("@IDTarifaLinha", arPara[0]);

                object objQTY=cmdQTY.ExecuteScalar();
                if (objQTY != null&&objQTY!=DBNull.Value)
                {
                    int nQuantity = Convert.ToInt32(objQTY);

                    //Already in basket
                    int nQtdBasket = 0;
                    // Quantities already in the basket for the same tariff line are added up, so
                    // repeated additions count against the same stock.
                    foreach (DataRow row in dtBasket.Select("ID=" + arPara[0]))
                    {
                        nQtdBasket += row["Qtd"] == DBNull.Value ? 0 : Convert.ToInt32(row["Qtd"]);
                    }
                    // Example: stock 10, basket already holds 7, request 4; 11 > 10, so strError
                    // names the available 10 and the basket comes back unchanged.
                    if ((nQtdBasket + Convert.ToInt32(arPara[1])) > nQuantity)
                    {
                        strError = string.Format(ASmartProcessorObjects.GetString("Quantidade_disponivel_é_de_0_1"), nQuantity, arPara[2].Replace("\t", "").Replace("\n", ""));
                        return dtBasket;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any database or conversion failure inside the try becomes the full exception
                // text in strError, and the basket is returned unchanged.
                strError = ex.ToString();
                return dtBasket;
            }
            finally
            {
                myConn.Close();
            }

            DataRow row2 = dtBasket.NewRow();
            row2["ID"] = arPara[0];
            row2["Qtd"] = arPara[1];
            row2["Descricao"] = arPara[2].Replace("\t", "").Replace("\n", "");
            row2["DescricaoOriginal"] = row2["Descricao"];
            // Valor holds the price before discount: an empty or 100 discount keeps the price as
            // given; otherwise the price is divided by the remaining fraction. "8.00€" with "20%"
            // gives 8 / (80 × 0.01) = 10, and Desconto keeps 20 beside it.
            row2["Valor"] = arPara[4] == "" || Convert.ToDouble(arPara[4].Replace("%", "")) == 100 ? Convert.ToDouble(arPara[3].Replace("€", "")) : Convert.ToDouble(arPara[3].Replace("€", "")) / ((100 - Convert.ToDouble(arPara[4].Replace("%", ""))) * 0.01);
            row2["Desconto"] = arPara[4] == "" ? "0" : arPara[4].Replace("%", "");
            dtBasket.Rows.Add(row2);
            // The customer display gets "quantity x description" and the value with two decimals.
            SetMostradorCliente(dicLogin, row2["Qtd"].ToString() + " x " + row2["Descricao"].ToString(), Convert.ToDouble(row2["Valor"]).ToString("0.00"), bCustomerDisplay);

            return dtBasket;
        }

        /// <summary>
        /// Adds a ticket line for a tariff line, optionally tied to a session (nIDTarifaSessao and
        /// dtDataHoraSessao) and to a guided visit. The line is refused when the tariff's remaining
        /// capacity is too small.
        /// </summary>
        public static DataTable AddBasketBilhete(string strConnectionString, DataTable dtBasket, Dictionary<string, object> dicLogin, string[] arPara,
            string strTarifa, DateTime? dtDataHoraSessao, int? nIDTarifaSessao, out string strError, bool bCustomerDisplay, bool bComGuia)
        {
            strError = "";
            bool bComLotacao = false;
            // Same undiscounted-price rule as in AddBasketProduto. This parsing runs before the
            // try, so a malformed price or discount throws to the caller instead of filling
            // strError.
            double dValor = arPara[4] == "" || Convert.ToDouble(arPara[4].Replace("%", "")) == 100 ? Convert.ToDouble(arPara[3].Replace("€", "")) : Convert.ToDouble(arPara[3].Replace("€", "")) / ((100 - Convert.ToDouble(arPara[4].Replace("%", ""))) * 0.01);
            string strVisitaGuiada = "";
            SqlConnection myConn = new SqlConnection(strConnectionString);
            try
            {
                // Capacity is the session's Lotacao when nIDTarifaSessao matches a TarifasSessoes
                // row, otherwise the tariff's own Lotacao. A NULL result means the tariff has no
                // capacity limit.
                myConn.Open();
                //verifica se tem lotação
                SqlCommand cmdTarifaLinhasProdutosQuantidade = new SqlCommand("SELECT  ISNULL\r\n" +
                    "                            ((SELECT        Lotacao\r\n                                FROM            dbo.TarifasSessoes\r\n                                WHERE        (IDTarifaSessao = " + nIDTarifaSessao.GetValueOrDefault(0) + ")), dbo.Tarifas.Lotacao)\r\n"
                    + "FROM dbo.Tarifas INNER JOIN dbo.TarifasLinhas ON dbo.Tarifas.IDTarifa = dbo.TarifasLinhas.IDTarifa WHERE (dbo.TarifasLinhas.IDTarifaLinha = @IDTarifaLinha)", myConn);
                cmdTarifaLinhasProdutosQuantidade.Parameters.AddWithValue("@IDTarifaLinha", arPara[0]);
                string strSql;
                object objTarifaLinhaQuantidade=cmdTarifaLinhasProdutosQuantidade.ExecuteScalar();
                if (objTarifaLinhaQuantidade!=null&&objTarifaLinhaQuantidade != DBNull.Value)
                {
                    bComLotacao = true;
                    // Tickets already sold are the sum of Saldo over non-deleted titles of the
                    // same tariff, session and session date. A missing session counts as ID 0 and
                    // a missing date as 1900-01-01, matching the ISNULL defaults on the table
                    // side.
                    strSql = "SELECT   (SELECT  SUM(Saldo) AS Expr1\r\n" +
                            "                            FROM            dbo.Titulos\r\n                            WHERE        (Eliminado = 0) AND (IDTarifa = dbo.Tarifas.IDTarifa) AND \r\n" +
                            "ISNULL(IDTarifaSessao,0)=" + nIDTarifaSessao.GetValueOrDefault(0) + " AND ISNULL(DataSessao,'1900-1-1')='" +
                            (dtDataHoraSessao.GetValueOrDefault(new DateTime(1900, 1, 1))).ToString("yyyy-MM-dd") + "') AS QtdVendida\r\n" +
                            "FROM            dbo.Tarifas INNER JOIN\r\n                        dbo.TarifasLinhas ON dbo.Tarifas.IDTarifa = dbo.TarifasLinhas.IDTarifa\r\n" +
                            "WHERE        (dbo.TarifasLinhas.IDTarifaLinha = @IDTarifaLinha)";

                    SqlCommand cmdTarifaLinhasProdutosVendida = new SqlCommand(strSql, myConn);
                    cmdTarifaLinhasProdutosVendida.Parameters.AddWithValue("@IDTarifaLinha", arPara[0]);

                    object objTarifaLinhaQuantidadeVendida=cmdTarifaLinhasProdutosVendida.ExecuteScalar();
                    if (objTarifaLinhaQuantidadeVendida != null)
                    {
                        // Remaining capacity is capacity minus sold, with a NULL sum read as 0
                        // sold.
                        int nLotacao = Convert.ToInt32(objTarifaLinhaQuantidade) - (objTarifaLinhaQuantidadeVendida == DBNull.Value ? 0 : Convert.ToInt32(objTarifaLinhaQuantidadeVendida));
                        //Already in basket
                        int nQtdBasket = 0;
                        foreach (DataRow row in dtBasket.Select("ID=" + arPara[0]))
                        {
                            nQtdBasket += row["Qtd"] == DBNull.Value ? 0 : Convert.ToInt32(row["Qtd"]);
                        }
                        // Example: capacity 50, sold 45, so 5 remain; with 3 in the basket and 3
                        // requested, 6 > 5 and the line is refused with the remaining 5 in the
                        // message.
                        if ((nQtdBasket + Convert.ToInt32(arPara[1])) > nLotacao)
                        {
                            strError = string.Format(ASmartProcessorObjects.GetString("Lotação_disponivel_é_de_0_1"), nLotacao, arPara[2].Replace("\t", "").Replace("\n", ""));
                            return dtBasket;
                        }
                    }
                }
                // The guide surcharge is looked up only when the caller asks for a guide and the
                // tariff has VisitaGuiada = 1.
                if (bComGuia)
                {
                    //verifica se tem visita guiada
                    SqlCommand cmdTarifaLinhasVG = new SqlCommand("SELECT TOP 1 dbo.Tarifas.VisitaGuiadaAcrescimo FROM dbo.TarifasLinhas INNER JOIN dbo.Tarifas ON dbo.TarifasLinhas.IDTarifa = dbo.Tarifas.IDTarifa\r\n" +
                        "WHERE   (dbo.Tarifas.VisitaGuiada = 1) AND  dbo.TarifasLinhas.IDTarifaLinha = @IDTarifaLinha", myConn);
                    cmdTarifaLinhasVG.Parameters.AddWithValue("@IDTarifaLinha", arPara[0]);

                    object objTarifaLinhaVG = cmdTarifaLinhasVG.ExecuteScalar();
                    if(objTarifaLinhaVG != null&&objTarifaLinhaVG!=DBNull.Value)
                    {
                        // VisitaGuiadaAcrescimo is a percentage added to the undiscounted price:
                        // 10 with a surcharge of 15 becomes 10 × 1.15 = 11.5.
                        dValor *= (1 + (0.01 * Convert.ToDouble(objTarifaLinhaVG)));
                        strVisitaGuiada = ASmartProcessorObjects.GetString("C_Guia");
                    }
                }
            }
            catch (Exception ex)
            {
                strError = ex.ToString();
                return dtBasket;
            }
            finally
            {
                myConn.Close();
            }

            DataRow row2 = dtBasket.NewRow();
            row2["ID"] = arPara[0];
            row2["Qtd"] = arPara[1];
            // Session tickets get strTarifa in front of the description and no guide suffix. The
            // guide label is appended only when there is no session.
            if (nIDTarifaSessao.HasValue)
            {
                row2["Descricao"] = strTarifa+" "+arPara[2].Replace("\t", "").Replace("\n", "");
            }
            else
            {
                row2["Descricao"] = arPara[2].Replace("\t", "").Replace("\n", "")+strVisitaGuiada;
            }
            row2["DescricaoOriginal"] = row2["Descricao"];
            row2["Valor"] = dValor;
            row2["Desconto"] = arPara[4] == "" ? "0" : arPara[4].Replace("%", "");
            // Session date/time and session ID are written only when supplied, so those columns
            // stay DBNull for tickets without a session.
            if (dtDataHoraSessao.HasValue)
            {
                row2["DataHoraSessao"] = dtDataHoraSessao.Value;
            }
            if (nIDTarifaSessao.HasValue)
            {
                row2["IDTarifaSessao"] = nIDTarifaSessao.Value;
            }
            // ComLotacao records whether a capacity limit applied to this line.
            row2["ComLotacao"] = bComLotacao;
            // The optional sixth element of arPara is a country ID; it is stored only when present
            // and not empty.
            if (arPara.Length > 5 && arPara[5] != "")
            {
                row2["IDPais"] = Convert.ToInt32(arPara[5]);
            }
            row2["ComGuia"] = bComGuia;
            dtBasket.Rows.Add(row2);
            SetMostradorCliente(dicLogin , row2["Qtd"].ToString() + " x " + row2["Descricao"].ToString(), Convert.ToDouble(row2["Valor"]).ToString("0.00"), bCustomerDisplay);

            return dtBasket;
        }

        /// <summary>
        /// Resolves a scanned code in a fixed order: a product barcode, then a gift voucher code,
        /// then a customer card, and finally a title type barcode. dicLogin must hold "Nome",
        /// "IDPerfil" and a List&lt;int&gt; under "ZonasAcesso".
        /// </summary>
        public static DataTable AddBasketBarCode(SqlConnection myConn, Dictionary<string, object> dicLogin, DataTable dtBasket, string strCodigoBarras, string strClienteAtual, out string strErro, out string strIDCliente, bool bCustomerDisplay, out bool bValidarBilhete)
        {
            strErro = "";
            strIDCliente = "";
            bValidarBilhete = false;
            // The first product matching the barcode, within the user's profile and access zones,
            // is added once with quantity 1 and its own value and discount.
            DataTable dtTarifasLinhasProdutos = GetTarifasLinhasProdutos(myConn, 0, dicLogin["Nome"].ToString(), Convert.ToInt32(dicLogin["IDPerfil"]), strClienteAtual, (List<int>)dicLogin["ZonasAcesso"], null, strCodigoBarras);
            if (dtTarifasLinhasProdutos.Rows.Count > 0)
            {
                DataRow row = dtBasket.NewRow();
                row["ID"] = dtTarifasLinhasProdutos.Rows[0]["ID"];
                row["Qtd"] = 1;
                row["Descricao"] = dtTarifasLinhasProdutos.Rows[0]["Descricao"];
                row["DescricaoOriginal"] = row["Descricao"];
                row["Valor"] = dtTarifasLinhasProdutos.Rows[0]["Valor"];
                row["Desconto"] = dtTarifasLinhasProdutos.Rows[0]["Desconto"];
                dtBasket.Rows.Add(row);
                SetMostradorCliente(dicLogin, row["Qtd"].ToString() + " x " + row["Descricao"].ToString(), Convert.ToDouble(row["Valor"]).ToString("0.00"), bCustomerDisplay);
            }
            else
            {
                //O código corresponde a um cheque prenda?, então obter a tarifa definida
                DataTable dtTaloesDesconto = new DataTable();
                // A TaloesDesconto row with this code marks a gift voucher. Its Valor, or 0 when
                // NULL, becomes the line's price.
                SqlDataAdapter daTaloes = new SqlDataAdapter("SELECT TOP 1 * FROM TaloesDesconto WHERE Codigo=@CodigoBarras", myConn);
                daTaloes.SelectCommand.Parameters.AddWithValue("@CodigoBarras", strCodigoBarras);
                daTaloes.Fill(dtTaloesDesconto);
                if (dtTaloesDesconto.Rows.Count > 0)
                {
                    decimal dValor = dtTaloesDesconto.Rows[0]["Valor"] == DBNull.Value ? 0 : Convert.ToDecimal(dtTaloesDesconto.Rows[0]["Valor"]);
                    bool bAtivo = dtTaloesDesconto.Rows[0]["Ativo"] == DBNull.Value ? false : Convert.ToBoolean(dtTaloesDesconto.Rows[0]["Ativo"]);
                    // An active voucher is reported as already sold, and nothing is added.
                    if (bAtivo)
                    {
                        strErro = ASmartProcessorObjects.GetString("Cheque_prenda_já_vendido");
                    }
                    else
                    {
                        DataTable dtTarifasLinhasProdutosChequesPrenda = new DataTable();
                        // Takes the first product tariff valid today whose title type issues gift
                        // vouchers; the voucher's own value replaces the tariff value.
                        SqlDataAdapter daProdutos = new SqlDataAdapter("SELECT TOP 1 dbo.TarifasLinhas.IDTarifaLinha AS ID, dbo.TiposTitulo.Descricao, ISNULL(dbo.TarifasLinhas.Valor, 0) AS Valor, ISNULL(dbo.TiposTitulo.Desconto, 0) AS Desconto\r\n" +
                     "FROM dbo.TarifasLinhas INNER JOIN\r\n                         dbo.TiposTitulo ON dbo.TarifasLinhas.IDTipoTitulo = dbo.TiposTitulo.IDTipoTitulo INNER JOIN\r\n                         dbo.Tarifas ON dbo.TarifasLinhas.IDTarifa = dbo.Tarifas.IDTarifa WHERE ValidadeDataInicio<=@Data AND ValidadeDataFim>=@Data AND dbo.Tarifas.Tipo='P' AND dbo.TiposTitulo.EmissaoChequePrenda=1", myConn);

                        daProdutos.SelectCommand.Parameters.AddWithValue("@Data", DateTime.Today);
                        daProdutos.SelectCommand.Parameters.AddWithValue("@IDPerfil", dicLogin["IDPerfil"]);
                        daProdutos.Fill(dtTarifasLinhasProdutosChequesPrenda);
                        if (dtTarifasLinhasProdutosChequesPrenda.Rows.Count > 0)
                        {
                            // Only one gift-voucher line can be in the basket. Scanning a second
                            // voucher, even with another code, adds nothing and sets no error.
                            if (dtBasket.Select("ID=" + dtTarifasLinhasProdutosChequesPrenda.Rows[0]["ID"]).Length == 0)
                            {
                                DataRow row = dtBasket.NewRow();
                                row["ID"] = dtTarifasLinhasProdutosChequesPrenda.Rows[0]["ID"];
                                row["Qtd"] = 1;
                                row["Descricao"] = dtTarifasLinhasProdutosChequesPrenda.Rows[0]["Descricao"]+" nº"+strCodigoBarras;
                                row["DescricaoOriginal"] = row["Descricao"];
                                row["Valor"] = dValor;
                                row["Desconto"] = dtTarifasLinhasProdutosChequesPrenda.Rows[0]["Desconto"];
                                dtBasket.Rows.Add(row);
                                SetMostradorCliente(dicLogin, row["Qtd"].ToString() + " x " + row["Descricao"].ToString(), dValor.ToString("0.00"), bCustomerDisplay);
                            }
                        }
                        else
                        {
                            strErro = ASmartProcessorObjects.GetString("Sem_tarifa_definida");
                        }
                    }
                }
                else
                {
                    // A code that matches a customer card returns that customer's ID in
                    // strIDCliente and leaves the basket unchanged. The caller tells this case
                    // apart by the non-empty ID.
                    SqlCommand cmdCliente = new SqlCommand("SELECT TOP 1 IDCliente FROM Clientes WHERE Cartao=@CodigoBarras", myConn);
                    cmdCliente.Parameters.AddWithValue("@CodigoBarras", strCodigoBarras);
                    object objIDCliente = cmdCliente.ExecuteScalar();
                    if (objIDCliente != null && objIDCliente != DBNull.Value)
                    {
                        strIDCliente = objIDCliente.ToString();
                        return dtBasket;
                    }
                    else if (!string.IsNullOrEmpty(strCodigoBarras))
                    {
                        // A code that is a title type's barcode is reported as unavailable. Any
                        // other non-empty code sets bValidarBilhete so the caller can treat it as
                        // a ticket to validate. An empty code sets no flag and no error.
                        SqlCommand cmd = new SqlCommand("SELECT TOP 1 IDTipoTitulo FROM TiposTitulo WHERE CodigoBarras=@CodigoBarras", myConn);
                        cmd.Parameters.AddWithValue("@CodigoBarras", strCodigoBarras);
                        object obj=cmd.ExecuteScalar();
                        if (obj == null || obj == DBNull.Value)
                        {
                            bValidarBilhete = true;
                        }
                        else
                        {
                            strErro = ASmartProcessorObjects.GetString("Produto_indisponível");
                        }
                    }
                }
            }
            return dtBasket;
        }
        /// <summary>
        /// Adds or increases a balance top-up line for a customer. If the customer ID matches no
        /// row, nothing changes and strErro stays empty.
        /// </summary>
        public static DataTable AddBasketCarregamentoSaldo(SqlConnection myConn, Dictionary<string, object> dicLogin, DataTable dtBasket, string strIDCliente, double dValor, out string strErro, bool bCustomerDisplay)
        {
            strErro = "";
            // The customer's Numero is shown after " nº" in the line description.
            SqlCommand cmdNCartaoCliente = new SqlCommand("SELECT TOP 1 Numero FROM Clientes WHERE IDCliente=@IDCliente", myConn);
            cmdNCartaoCliente.Parameters.AddWithValue("@IDCliente", strIDCliente);
            object objNCartao = cmdNCartaoCliente.ExecuteScalar();
            if (objNCartao != null && objNCartao != DBNull.Value)
            {
                DataTable dtTarifasLinhasProdutosCarregamentoSaldo = new DataTable();
                string strSQL = "SELECT TOP 1 dbo.TarifasLinhas.IDTarifaLinha AS ID, dbo.TiposTitulo.Descricao, ISNULL(dbo.TarifasLinhas.Valor, 0) AS Valor, ISNULL(dbo.TiposTitulo.Desconto, 0) AS Desconto\r\n" +
                     "FROM dbo.TarifasLinhas INNER JOIN\r\n                         dbo.TiposTitulo ON dbo.TarifasLinhas.IDTipoTitulo = dbo.TiposTitulo.IDTipoTitulo INNER JOIN\r\n                         dbo.Tarifas ON dbo.TarifasLinhas.IDTarifa = dbo.Tarifas.IDTarifa WHERE ValidadeDataInicio<=@Data AND ValidadeDataFim>=@Data AND dbo.Tarifas.Tipo='P' AND dbo.TiposTitulo.EmissaoCarregamentoSaldo=1";
                // Non-administrators may use only top-up title types linked to their profile; the
                // administrator query ignores @IDPerfil.
                if (dicLogin["Nome"].ToString() != "Administrador")
                {
                    strSQL = "SELECT TOP 1 dbo.TarifasLinhas.IDTarifaLinha AS ID, dbo.TiposTitulo.Descricao, ISNULL(dbo.TarifasLinhas.Valor, 0) AS Valor, ISNULL(dbo.TiposTitulo.Desconto, 0) AS Desconto\r\n" +
"FROM dbo.TarifasLinhas INNER JOIN\r\n                         dbo.TiposTitulo ON dbo.TarifasLinhas.IDTipoTitulo = dbo.TiposTitulo.IDTipoTitulo INNER JOIN\r\n" +
"                         dbo.PerfisTiposTitulo ON dbo.TiposTitulo.IDTipoTitulo = dbo.PerfisTiposTitulo.IDTipoTitulo INNER JOIN\r\n                         " +
"dbo.Tarifas ON dbo.TarifasLinhas.IDTarifa = dbo.Tarifas.IDTarifa WHERE ValidadeDataInicio<=@Data AND ValidadeDataFim>=@Data AND dbo.Tarifas.Tipo='P' AND IDPerfil = @IDPerfil AND dbo.TiposTitulo.EmissaoCarregamentoSaldo=1";
                }
                SqlDataAdapter daProdutos = new SqlDataAdapter(strSQL, myConn);

                daProdutos.SelectCommand.Parameters.AddWithValue("@Data", DateTime.Today);
                daProdutos.SelectCommand.Parameters.AddWithValue("@IDPerfil", dicLogin["IDPerfil"]);
                daProdutos.Fill(dtTarifasLinhasProdutosCarregamentoSaldo);
                if (dtTarifasLinhasProdutosCarregamentoSaldo.Rows.Count > 0)
                {
                    // There is at most one top-up line per product and customer; IDCliente is
                    // compared as text in quotes.
                    DataRow[] arrExiste = dtBasket.Select("ID=" + dtTarifasLinhasProdutosCarregamentoSaldo.Rows[0]["ID"] + " AND IDCliente='" + strIDCliente + "'");
                    if (arrExiste.Length == 0)
                    {
                        DataRow row = dtBasket.NewRow();
                        row["ID"] = dtTarifasLinhasProdutosCarregamentoSaldo.Rows[0]["ID"];
                        row["Qtd"] = 1;
                        row["Descricao"] = dtTarifasLinhasProdutosCarregamentoSaldo.Rows[0]["Descricao"] + " nº" + objNCartao;
                        row["DescricaoOriginal"] = row["Descricao"];
                        row["Valor"] = dValor;
                        row["Desconto"] = dtTarifasLinhasProdutosCarregamentoSaldo.Rows[0]["Desconto"];
                        row["IDCliente"] = strIDCliente;
                        dtBasket.Rows.Add(row);
                        SetMostradorCliente(dicLogin, row["Qtd"].ToString() + " x " + row["Descricao"].ToString(), dValor.ToString("0.00"), bCustomerDisplay);
                    }
                    else
                    {
                        // A repeated top-up adds to the existing line, e.g. 20 + 10 = 30. This
                        // path does not send anything to the customer display.
                        arrExiste[0]["Valor"] = Convert.ToDouble(arrExiste[0]["Valor"]) + dValor;
                    }
                }
                else
                {
                    // No top-up tariff is valid today for this user, so strErro is set and the
                    // basket is unchanged.
                    strErro = ASmartProcessorObjects.GetString("Sem_tarifa_definida");
                }
            }
            return dtBasket;
        }
    }
}
