/*
 * Synchronises a local SQL Server database with a remote sync web service. Sync_BCK and Sync_POS
 * each get a token and fetch an XML table schema, which ASmartProcessorObjects.UpdateLocalDatabase
 * applies locally; they then read the local column catalogue, which is used to drop incoming
 * columns that have no local counterpart. Both push unsent rows of keyed SyncPost tables and the
 * Sync table, and Sync_BCK then pulls every SyncGet table. Both end by pulling shared tickets
 * through Sync_Titulos when the host's point of sale has a series. All SQL runs on the one
 * connection passed in, and each Parallel.ForEach is capped at one item at a time, so that
 * connection never carries two commands at once.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;

namespace SmartProcessor
{
    public class ASync
    {
        /// <summary>
        /// Pairs a table name with its key column name; strIDChave stays null when the table's
        /// first Campo is not marked as ID, and a null or empty key is what later sends a table
        /// down the keyless path instead of the keyed one.
        /// </summary>
        public class ATabela
        {
            public string strTabela;
            public string strIDChave;
        }

        /// <summary>
        /// Bracket-quotes an identifier and doubles any closing bracket, so a]b becomes [a]]b]; a
        /// null name throws.
        /// </summary>
        private static string QuoteName(string strNome)
        {
            return "[" + strNome.Replace("]", "]]") + "]";
        }

        private static void ExecuteForIds(SqlConnection myConn, string strCommand, System.Collections.Generic.List<string> lIds)
        {
            // Example: 2500 IDs run three commands with 1000, 1000 and 500 parameters; an empty
            // list runs none. Batches are separate commands, so a failure partway leaves the
            // earlier batches applied.
            for (int i = 0; i < lIds.Count; i += 1000)
            {
                System.Collections.Generic.List<string> lLote = lIds.Skip(i).Take(1000).ToList();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = myConn;
                System.Collections.Generic.List<string> lParams = new System.Collections.Generic.List<string>();
                for (int j = 0; j < lLote.Count; j++)
                {
                    lParams.Add("@ID" + j);
                    // Values are bound as strings, so the server converts them to the key column's
                    // type when comparing.
                    cmd.Parameters.AddWithValue("@ID" + j, lLote[j]);
                }
                cmd.CommandText = strCommand + " IN (" + string.Join(",", lParams) + ")";
                cmd.ExecuteNonQuery();
            }
        }

        public static void Sync_BCK(string strURL, SqlConnection myConn, string strConnectionString, string strHostName)
        {
            // Second argument for GetToken: the prefix followed by the current UTC date as
            // yyyyMMdd, with the characters reversed, so it changes at each UTC day boundary.
            String strMachineName = new String(("SmartTicketWS" + DateTime.UtcNow.ToString("yyyyMMdd"))
                        .Reverse()
                        .ToArray());
            using (WSSync.WSSmartTicketSync obSync = new WSSync.WSSmartTicketSync())
            {
                obSync.Url = strURL;
                // int.MaxValue milliseconds, so service calls effectively never time out.
                obSync.Timeout = int.MaxValue;

                WSSync.Token t = obSync.GetToken("SmartTicketWS", strMachineName);
                // Without a token nothing is synced and the method simply returns.
                if (t != null && t.strToken != "")
                {
                    //OBTER SCHEMA DE TABELAS, GUARDAR TABELAS
                    string strXmlSchema = obSync.GetXmlSchema(t.strToken);
                    // Parsed here for the table list; the same string is applied to the local
                    // database before the column catalogue is read, so dtCampos already reflects
                    // the updated schema.
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(strXmlSchema);
                    //atualizar tabelas locais a partir do Xml
                    ASmartProcessorObjects.UpdateLocalDatabase(strXmlSchema, strConnectionString);
                    DataTable dtCampos = new DataTable("TabelasCampos");
                    // Every column of every local table; the pull steps look up each incoming
                    // column here and skip those the local table lacks.
                    new SqlDataAdapter("SELECT INFORMATION_SCHEMA.COLUMNS.TABLE_NAME, INFORMATION_SCHEMA.COLUMNS.COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS", myConn).Fill(dtCampos);
                    //obter tabelas do schema
                    System.Collections.Generic.List<ATabela> loadTables = new System.Collections.Generic.List<ATabela>();
                    System.Collections.Generic.List<ATabela> syncTables = new System.Collections.Generic.List<ATabela>();
                    // Each Tabela needs Nome, SyncGet and SyncPost attributes; a missing one
                    // throws outside any try block and ends the whole sync.
                    foreach (XmlNode node in doc.SelectNodes("Tabelas/Tabela"))
                    {
                        string strTableName = node.Attributes["Nome"].Value, strSyncGet = node.Attributes["SyncGet"].Value, strSyncPost = node.Attributes["SyncPost"].Value;
                        if (strSyncGet == "1")
                        {
                            bool bTableKey = false;
                            string strIDName = "";
                            // Only the first Campo child is examined. If its ID attribute parses
                            // as true ("True"/"False" in any case; "1" makes Convert.ToBoolean
                            // throw), its Nome becomes the key; a table with no Campo gets no key.
                            foreach (XmlNode node2 in node.SelectNodes("Campo"))
                            {
                                strIDName = node2.Attributes["Nome"].Value;
                                bTableKey = Convert.ToBoolean(node2.Attributes["ID"].Value);
                                break;
                            }
                            if (bTableKey)
                            {
                                loadTables.Add(new ATabela() { strTabela = strTableName, strIDChave = strIDName });
                            }
                            else
                            {
                                loadTables.Add(new ATabela() { strTabela = strTableName });
                            }
                        }
                        if (strSyncPost == "1")
                        {
                            bool bTableKey = false;
                            string strIDName = "";
                            foreach (XmlNode node2 in node.SelectNodes("Campo"))
                            {
                                strIDName = node2.Attributes["Nome"].Value;
                                bTableKey = Convert.ToBoolean(node2.Attributes["ID"].Value);
                                break;
                            }
                            if (bTableKey)
                            {
                                syncTables.Add(new ATabela() { strTabela = strTableName, strIDChave = strIDName });
                            }
                            else
                            {
                                syncTables.Add(new ATabela() { strTabela = strTableName });
                            }
                        }
                    }

                    // Push phase. Only keyed SyncPost tables are posted; keyless ones are
                    // collected but not sent anywhere. Rows with Sync null or 0 go to
                    // POST_REGISTOS, and the IDs it returns are marked Sync=1 so the next run
                    // skips them, while unconfirmed rows stay pending for a retry.
                    Parallel.ForEach(syncTables.FindAll(x => !string.IsNullOrEmpty(x.strIDChave)), new ParallelOptions { MaxDegreeOfParallelism = 1 }, tab =>
                    {
                        //SINCRONIZAR EMISSOES E NOTAS DE CREDITO
                        try
                        {
                            DataTable dtTabela = new DataTable(tab.strTabela);
                            // The table must have a Sync column; otherwise the query fails and the
                            // error is logged for this table only.
                            SqlDataAdapter adpTabela = new SqlDataAdapter("SELECT * FROM " + QuoteName(tab.strTabela) + " WHERE ISNULL(Sync,0)=0", myConn);
                            adpTabela.Fill(dtTabela);
                            if (dtTabela.Rows.Count > 0)
                            {
                                System.Collections.Generic.List<string> syncedIDs = new System.Collections.Generic.List<string>();
                                syncedIDs.AddRange(obSync.POST_REGISTOS(dtTabela, tab.strIDChave));
                                if (syncedIDs.Count > 0)
                                {
                                    ExecuteForIds(myConn, "UPDATE " + QuoteName(tab.strTabela) + " SET Sync=1 WHERE " + QuoteName(tab.strIDChave), syncedIDs);
                                }
                            }
                        }
                        catch (Exception exc)
                        {
                            // Errors are caught per table, so one failing table does not stop the
                            // others.
                            ASmartProcessorObjects.WriteErrorInLog("POST " + tab.strTabela + " : " + exc.ToString());
                        }
                    });

                    // The whole Sync table is posted and the confirmed IDSync rows are deleted.
                    // This step is outside any try block, so an exception here leaves Sync_BCK
                    // before the pull phase.
                    DataTable dtSyncInfo = new DataTable("Sync");
                    SqlDataAdapter adpSync = new SqlDataAdapter("SELECT * FROM Sync", myConn);
                    adpSync.Fill(dtSyncInfo);
                    if (dtSyncInfo.Rows.Count > 0)
                    {
                        System.Collections.Generic.List<string> syncedIDs = new System.Collections.Generic.List<string>();
                        syncedIDs.AddRange(obSync.POST_REGISTOS_SYNC(dtSyncInfo));
                        if (syncedIDs.Count > 0)
                        {
                            ExecuteForIds(myConn, "DELETE FROM Sync WHERE IDSync", syncedIDs);
                        }
                    }

                    //SINCRONIZAR TABELAS
                    Parallel.ForEach(loadTables.FindAll(x => string.IsNullOrEmpty(x.strIDChave)), new ParallelOptions { MaxDegreeOfParallelism = 1 }, tab =>
                    {
                        //SINCRONIZAR TABELAS SEM ID
                        try
                        {
                            // Keyless SyncGet tables are replaced wholesale: full download, then
                            // truncate, then load. The truncate runs before the row check, so an
                            // empty remote table leaves the local table empty.
                            DataTable dtTabela = obSync.GetTabelaTotal(t.strToken, tab.strTabela, "", "");
                            new SqlCommand("TRUNCATE TABLE " + QuoteName(tab.strTabela), myConn).ExecuteNonQuery();

                            if (dtTabela.Rows.Count > 0)
                            {
                                //BULK
                                bool bError = false;
                                // Bulk copy is tried first. It maps columns by position by
                                // default, while the fallback below names each column that exists
                                // locally.
                                using (SqlBulkCopy bulkCopy = new SqlBulkCopy(myConn))
                                {
                                    bulkCopy.DestinationTableName = "dbo." + QuoteName(tab.strTabela);
                                    try
                                    {
                                        bulkCopy.WriteToServer(dtTabela);
                                    }
                                    catch (Exception exc)
                                    {
                                        ASmartProcessorObjects.WriteErrorInLog("bulkCopy:" + tab.strTabela + " : " + exc.ToString());
                                        bError = true;
                                    }
                                }
                                //INSERT ... VALUES
                                if (bError)
                                {
                                    // Clears whatever the failed bulk copy may have written before
                                    // the row-by-row inserts.
                                    new SqlCommand("TRUNCATE TABLE " + QuoteName(tab.strTabela), myConn).ExecuteNonQuery();
                                    System.Collections.Generic.List<string> lCampos = new System.Collections.Generic.List<string>();
                                    foreach (DataColumn column in dtTabela.Columns)
                                    {
                                        // Single quotes are doubled to fit DataTable.Select filter
                                        // syntax; only columns present in the local table are
                                        // kept.
                                        if (dtCampos.Select("TABLE_NAME='" + tab.strTabela.Replace("'", "''") + "' AND COLUMN_NAME='" + column.ColumnName.Replace("'", "''") + "'").Length > 0)
                                            lCampos.Add(column.ColumnName);
                                    }
                                    // Example: kept columns A,B give INSERT INTO [T](A,B)
                                    // VALUES(@A,@B); the column names themselves are not
                                    // bracket-quoted.
                                    string strQuery = "INSERT INTO " + QuoteName(tab.strTabela) + "(" + string.Join(",", lCampos) + ") VALUES(@" + string.Join(",@", lCampos) + ")";
                                    // An exception on any row ends the loop for this table,
                                    // leaving earlier rows inserted; the outer catch logs it.
                                    Parallel.ForEach(dtTabela.AsEnumerable(), new ParallelOptions { MaxDegreeOfParallelism = 1 }, row =>
                                    {
                                        SqlCommand cmd = new SqlCommand(strQuery, myConn);
                                        foreach (var x in lCampos)
                                        {
                                            // byte[] columns get an explicit Image parameter type;
                                            // every other column lets AddWithValue infer the type
                                            // from the value.
                                            if (dtTabela.Columns[x].DataType == typeof(byte[]))
                                                cmd.Parameters.Add("@" + dtTabela.Columns[x].ColumnName, SqlDbType.Image).Value = row[x];
                                            else
                                                cmd.Parameters.AddWithValue("@" + x, row[x]);
                                        }
                                        cmd.ExecuteNonQuery();
                                    });
                                }
                            }
                        }
                        catch (Exception exc)
                        {
                            ASmartProcessorObjects.WriteErrorInLog(tab.strTabela + " : " + exc.ToString());
                        }
                    });

                    //SINCRONIZAR TABELAS COM ID
                    Parallel.ForEach(loadTables.FindAll(x => !string.IsNullOrEmpty(x.strIDChave)), new ParallelOptions { MaxDegreeOfParallelism = 1 }, tab =>
                    {
                        // Keyed SyncGet tables: every remote row is upserted, then local rows
                        // whose key was not downloaded are deleted.
                        try
                        {
                            DataTable dtTabelaCompleta = obSync.GetTabelaTotal(t.strToken, tab.strTabela, "", "");
                            System.Collections.Generic.List<string> lIds = new System.Collections.Generic.List<string>();
                            //INSERT
                            if (dtTabelaCompleta.Rows.Count > 0)
                            {
                                System.Collections.Generic.List<string> lCamposInsert = new System.Collections.Generic.List<string>();
                                System.Collections.Generic.List<string> lCampos = new System.Collections.Generic.List<string>();
                                foreach (DataColumn column in dtTabelaCompleta.Columns)
                                {
                                    if (dtCampos.Select("TABLE_NAME='" + tab.strTabela.Replace("'", "''") + "' AND COLUMN_NAME='" + column.ColumnName.Replace("'", "''") + "'").Length > 0)
                                    {
                                        // The key is left out of the SET list so UPDATE never
                                        // changes it, but it stays in the insert list so new rows
                                        // carry the remote key value.
                                        if (column.ColumnName != tab.strIDChave)
                                            lCampos.Add(column.ColumnName + "=@" + column.ColumnName);
                                        lCamposInsert.Add(column.ColumnName);
                                    }
                                }
                                //UPDATE + INSERT
                                string strQuery = @"UPDATE " + QuoteName(tab.strTabela) + " SET " + string.Join(",", lCampos) + " WHERE " + QuoteName(tab.strIDChave) + @"=@IDValue
                                        IF @@ROWCOUNT = 0 
                                            INSERT INTO " + QuoteName(tab.strTabela) + "(" + string.Join(",", lCamposInsert) + ") VALUES(@" + string.Join(",@", lCamposInsert) + ")";
                                // Example: columns ID,Nome with key ID give UPDATE [T] SET
                                // Nome=@Nome WHERE [ID]=@IDValue followed by IF @@ROWCOUNT = 0
                                // INSERT INTO [T](ID,Nome) VALUES(@ID,@Nome), so each row is
                                // updated when present and inserted otherwise.
                                Parallel.ForEach(dtTabelaCompleta.AsEnumerable(), new ParallelOptions { MaxDegreeOfParallelism = 1 }, row =>
                                {
                                    SqlCommand cmd = new SqlCommand(strQuery, myConn);
                                    foreach (var x in lCamposInsert)
                                    {
                                        if (dtTabelaCompleta.Columns[x].DataType == typeof(byte[]))
                                            cmd.Parameters.Add("@" + dtTabelaCompleta.Columns[x].ColumnName, SqlDbType.Image).Value = row[x];
                                        else
                                            cmd.Parameters.AddWithValue("@" + x, row[x]);
                                    }
                                    // The key is bound again as @IDValue for the WHERE clause,
                                    // separate from the @ID parameter used by the INSERT.
                                    cmd.Parameters.AddWithValue("@IDValue", row[tab.strIDChave]);
                                    cmd.ExecuteNonQuery();
                                    // The lock guards the shared list against concurrent loop
                                    // bodies.
                                    lock (lIds)
                                    {
                                        // Keys are kept as strings and later compared with local
                                        // keys read the same way, e.g. an int key 5 becomes "5" on
                                        // both sides.
                                        lIds.Add(row[tab.strIDChave].ToString());
                                    }
                                });
                            }

                            // An empty list means the service returned no rows, because a failed
                            // upsert jumps to the catch instead; the local table is then emptied.
                            if (lIds.Count == 0)
                            {
                                //limpar dados locais
                                new SqlCommand("TRUNCATE TABLE " + QuoteName(tab.strTabela), myConn).ExecuteNonQuery();
                            }
                            else
                            {
                                //verificar remanescentes
                                System.Collections.Generic.List<string> lIdsTabela = new System.Collections.Generic.List<string>();
                                //DELETE REMANESCENTES
                                DataTable dtTabelaLocal = new DataTable();
                                SqlDataAdapter adpTabelaLocal = new SqlDataAdapter(string.Format("SELECT {1} FROM {0}",
                                                                                                QuoteName(tab.strTabela),
                                                                                                QuoteName(tab.strIDChave)), myConn);
                                adpTabelaLocal.Fill(dtTabelaLocal);
                                foreach (DataRow row in dtTabelaLocal.Rows)
                                {
                                    // Reads every local key of the table to compare against the
                                    // downloaded ones.
                                    lIdsTabela.Add(row[tab.strIDChave].ToString());
                                }
                                // Except yields the distinct local keys not downloaded; e.g. local
                                // 1,2,3 against remote 2,3 deletes only 1.
                                System.Collections.Generic.List<string> lIdsDelete = lIdsTabela.Except(lIds).ToList();
                                if (lIdsDelete.Count > 0)
                                {
                                    ExecuteForIds(myConn, "DELETE FROM " + QuoteName(tab.strTabela) + " WHERE " + QuoteName(tab.strIDChave), lIdsDelete);
                                }
                            }
                        }
                        catch (Exception exc)
                        {
                            // Any failure in the upsert loop skips the deletion step for this
                            // table.
                            ASmartProcessorObjects.WriteErrorInLog(tab.strTabela + " : " + exc.ToString());
                        }
                    });
                    //SINCRONIZAR TITULOS COM S
                    ASmartProcessorObjects.WriteErrorInLog("Sincronizar bilhetes partilhados:" + strHostName);
                    // The series of this host's point of sale; a null host name is sent as an
                    // empty string. Shared tickets are pulled only when a non-null series comes
                    // back.
                    SqlCommand cmdSerie = new SqlCommand("SELECT TOP 1 Serie FROM PontosVenda WHERE HostName=@HostName", myConn);
                    cmdSerie.Parameters.AddWithValue("@HostName", strHostName ?? "");
                    object oSerie = cmdSerie.ExecuteScalar();
                    if (oSerie != null && oSerie != DBNull.Value)
                        Sync_Titulos(obSync, t, myConn, oSerie.ToString(), dtCampos);
                }
            }
        }

        /// <summary>
        /// Push-only variant: no SyncGet tables are pulled, and dtCampos is read only for
        /// Sync_Titulos.
        /// </summary>
        public static void Sync_POS(string strURL, SqlConnection myConn, string strConnectionString, string strHostName)
        {
            String strMachineName = new String(("SmartTicketWS" + DateTime.UtcNow.ToString("yyyyMMdd"))
                        .Reverse()
                        .ToArray());
            using (WSSync.WSSmartTicketSync obSync = new WSSync.WSSmartTicketSync())
            {
                obSync.Url = strURL;
                obSync.Timeout = int.MaxValue;

                WSSync.Token t = obSync.GetToken("SmartTicketWS", strMachineName);
                if (t != null && t.strToken != "")
                {
                    //OBTER SCHEMA DE TABELAS, GUARDAR TABELAS
                    string strXmlSchema = obSync.GetXmlSchema(t.strToken);
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(strXmlSchema);
                    //atualizar tabelas locais a partir do Xml
                    ASmartProcessorObjects.UpdateLocalDatabase(strXmlSchema, strConnectionString);
                    DataTable dtCampos = new DataTable("TabelasCampos");
                    new SqlDataAdapter("SELECT INFORMATION_SCHEMA.COLUMNS.TABLE_NAME, INFORMATION_SCHEMA.COLUMNS.COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS", myConn).Fill(dtCampos);
                    //obter tabelas do schema
                    System.Collections.Generic.List<ATabela> syncTables = new System.Collections.Generic.List<ATabela>();
                    foreach (XmlNode node in doc.SelectNodes("Tabelas/Tabela"))
                    {
                        string strTableName = node.Attributes["Nome"].Value;
                        // Only SyncPost is read here, so a Tabela without a SyncGet attribute does
                        // not throw in this method.
                        if (node.Attributes["SyncPost"].Value == "1")
                        {
                            bool bTableKey = false;
                            string strIDName = "";
                            foreach (XmlNode node2 in node.SelectNodes("Campo"))
                            {
                                strIDName = node2.Attributes["Nome"].Value;
                                bTableKey = Convert.ToBoolean(node2.Attributes["ID"].Value);
                                break;
                            }
                            if (bTableKey)
                            {
                                syncTables.Add(new ATabela() { strTabela = strTableName, strIDChave = strIDName });
                            }
                            else
                            {
                                syncTables.Add(new ATabela() { strTabela = strTableName });
                            }
                        }
                    }

                    // Same push of keyed tables as in Sync_BCK: unsent rows are posted and
                    // confirmed IDs are marked Sync=1.
                    Parallel.ForEach(syncTables.FindAll(x => !string.IsNullOrEmpty(x.strIDChave)), new ParallelOptions { MaxDegreeOfParallelism = 1 }, tab =>
                    {
                        //SINCRONIZAR EMISSOES E NOTAS DE CREDITO
                        try
                        {
                            DataTable dtTabela = new DataTable(tab.strTabela);
                            SqlDataAdapter adpTabela = new SqlDataAdapter("SELECT * FROM " + QuoteName(tab.strTabela) + " WHERE ISNULL(Sync,0)=0", myConn);
                            adpTabela.Fill(dtTabela);
                            if (dtTabela.Rows.Count > 0)
                            {
                                System.Collections.Generic.List<string> syncedIDs = new System.Collections.Generic.List<string>();
                                syncedIDs.AddRange(obSync.POST_REGISTOS(dtTabela, tab.strIDChave));
                                if (syncedIDs.Count > 0)
                                {
                                    ExecuteForIds(myConn, "UPDATE " + QuoteName(tab.strTabela) + " SET Sync=1 WHERE " + QuoteName(tab.strIDChave), syncedIDs);
                                }
                            }
                        }
                        catch (Exception exc)
                        {
                            ASmartProcessorObjects.WriteErrorInLog("POST " + tab.strTabela + " : " + exc.ToString());
                        }
                    });

                    // Also outside any try block, so a failure here skips the shared ticket step.
                    DataTable dtSyncInfo = new DataTable("Sync");
                    SqlDataAdapter adpSync = new SqlDataAdapter("SELECT * FROM Sync", myConn);
                    adpSync.Fill(dtSyncInfo);
                    if (dtSyncInfo.Rows.Count > 0)
                    {
                        System.Collections.Generic.List<string> syncedIDs = new System.Collections.Generic.List<string>();
                        syncedIDs.AddRange(obSync.POST_REGISTOS_SYNC(dtSyncInfo));
                        if (syncedIDs.Count > 0)
                        {
                            ExecuteForIds(myConn, "DELETE FROM Sync WHERE IDSync", syncedIDs);
                        }
                    }

                    //SINCRONIZAR TITULOS COM S
                    ASmartProcessorObjects.WriteErrorInLog("Sincronizar bilhetes partilhados:" + strHostName);
                    SqlCommand cmdSerie = new SqlCommand("SELECT TOP 1 Serie FROM PontosVenda WHERE HostName=@HostName", myConn);
                    cmdSerie.Parameters.AddWithValue("@HostName", strHostName ?? "");
                    object oSerie = cmdSerie.ExecuteScalar();
                    if (oSerie != null && oSerie != DBNull.Value)
                        Sync_Titulos(obSync, t, myConn, oSerie.ToString(), dtCampos);
                }
            }
        }

        /// <summary>
        /// Pulls Titulos rows dated today, from a different series, with tariff Tipo 'S', and
        /// sharing an access zone with this series' point of sale, then upserts them by IDTitulo.
        /// Local rows are never deleted here, and any error is logged instead of thrown.
        /// </summary>
        public static void Sync_Titulos(WSSync.WSSmartTicketSync obSync, WSSync.Token t, SqlConnection myConn, string strSerie, DataTable dtCampos)
        {
            try
            {
                // An empty or null series returns before any service call.
                if (string.IsNullOrEmpty(strSerie))
                    return;
                // The WHERE text runs on the service side; the date uses the local clock's date as
                // yyyy-MM-dd, and the series is embedded in the text twice.
                DataTable dtTabelaCompleta = obSync.GetTabelaTotal(t.strToken, "Titulos", "CUSTOM", @" WHERE IDTitulo IN (
SELECT        dbo.Titulos.IDTitulo
FROM            dbo.Tarifas INNER JOIN
                         dbo.Titulos ON dbo.Tarifas.IDTarifa = dbo.Titulos.IDTarifa INNER JOIN
                         dbo.PerfisAcesso ON dbo.Tarifas.IDPerfilAcesso = dbo.PerfisAcesso.IDPerfilAcesso INNER JOIN
                         dbo.PerfisAcessoZonasAcesso ON dbo.PerfisAcesso.IDPerfilAcesso = dbo.PerfisAcessoZonasAcesso.IDPerfilAcesso
WHERE  dbo.Titulos.Data='" + DateTime.Today.ToString("yyyy-MM-dd") + @"' AND (dbo.Titulos.Serie <> '" + strSerie + @"') AND (dbo.PerfisAcessoZonasAcesso.IDZonaAcesso IN
                             (SELECT DISTINCT dbo.ZonasAcessoPontosVenda.IDZonaAcesso FROM  dbo.PontosVenda INNER JOIN dbo.ZonasAcessoPontosVenda ON dbo.PontosVenda.IDPontoVenda = dbo.ZonasAcessoPontosVenda.IDPontoVenda
                               WHERE        (dbo.PontosVenda.Serie = '" + strSerie + @"'))) AND (dbo.Tarifas.Tipo = 'S')
)");
                if (dtTabelaCompleta.Rows.Count > 0)
                {
                    System.Collections.Generic.List<string> lCamposInsert = new System.Collections.Generic.List<string>();
                    System.Collections.Generic.List<string> lCampos = new System.Collections.Generic.List<string>();
                    foreach (DataColumn column in dtTabelaCompleta.Columns)
                    {
                        // dtCampos must be the local column catalogue passed by the caller; the
                        // table name is fixed to Titulos.
                        if (dtCampos.Select("TABLE_NAME='" + "Titulos" + "' AND COLUMN_NAME='" + column.ColumnName.Replace("'", "''") + "'").Length > 0)
                        {
                            // IDTitulo is the fixed key: it is left out of SET and kept in the
                            // INSERT, as with the keyed tables.
                            if (column.ColumnName != "IDTitulo")
                                lCampos.Add(column.ColumnName + "=@" + column.ColumnName);
                            lCamposInsert.Add(column.ColumnName);
                        }
                    }
                    //UPDATE + INSERT
                    string strQuery = @"UPDATE Titulos SET " + string.Join(",", lCampos) + " WHERE IDTitulo=@IDValue"
                    + @"
                                        IF @@ROWCOUNT = 0 
                                            INSERT INTO " + "Titulos" + "(" + string.Join(",", lCamposInsert) + ") VALUES(@" + string.Join(",@", lCamposInsert) + ")";
                    // One row at a time on the shared connection; an exception on any row leaves
                    // earlier tickets written and skips the rest, and the catch below logs it.
                    Parallel.ForEach(dtTabelaCompleta.AsEnumerable(), new ParallelOptions { MaxDegreeOfParallelism = 1 }, row =>
                    {
                        SqlCommand cmd = new SqlCommand(strQuery, myConn);
                        foreach (var x in lCamposInsert)
                        {
                            if (dtTabelaCompleta.Columns[x].DataType == typeof(byte[]))
                                cmd.Parameters.Add("@" + dtTabelaCompleta.Columns[x].ColumnName, SqlDbType.Image).Value = row[x];
                            else
                                cmd.Parameters.AddWithValue("@" + x, row[x]);
                        }
                        cmd.Parameters.AddWithValue("@IDValue", row["IDTitulo"]);
                        cmd.ExecuteNonQuery();

                        // Each upserted ticket ID is recorded through the error log as it is
                        // written.
                        ASmartProcessorObjects.WriteErrorInLog("Bilhete partilhado:" + row["IDTitulo"].ToString());

                    });
                }
            }
            catch (Exception exc)
            {
                // Catches failures from the download and from every row, so Sync_BCK and Sync_POS
                // finish normally.
                ASmartProcessorObjects.WriteErrorInLog("Bilhetes partilhados: " + exc.ToString());
            }
        }
    }
}
