/*
 * Reads employee, department and per-terminal biometric data from SQL Server into plain lists.
 * Each method runs one query through a SqlDataAdapter into a new DataTable, then maps each row to
 * a new object, turning DBNull into an empty string, 0, -1, false or null.
 * GetFuncionariosMinuciasTerminais is the only method that loads image bytes. The other biometric
 * methods ask the server for DATALENGTH or LEN and keep only whether that length is above zero.
 * The methods share no state and can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace SmartTermModel
{
    public partial class ABraredexTime
    {       
        /// <summary>
        /// strFiltro is placed as-is between the table name and ORDER BY, so it must be empty or a
        /// whole clause that starts with a space, such as a WHERE condition; an empty string
        /// returns every employee. If myConn is closed, Fill opens it and closes it again; an open
        /// connection is left open.
        /// </summary>
        public static List<AFuncionario> GetFuncionarios(SqlConnection myConn, string strFiltro)
        {
            List<AFuncionario> lstFunc = new List<AFuncionario>();
            DataTable myFunc = new DataTable();

            // ISNULL in the query already turns a missing department into 0, so an employee
            // without one reaches the object with IDDepartamento 0.
            new SqlDataAdapter("SELECT IDFuncionario,Numero,Nome,ISNULL(IDDepartamento,0) AS IDDepartamento, IDEntidade, Cartao, CartaoAlternativo FROM Funcionarios " + strFiltro + " ORDER BY Numero", myConn).Fill(myFunc);
            foreach (DataRow row in myFunc.Rows)
            {
                // Text columns fall back to an empty string and number columns to 0, so callers
                // never see null in Nome, Numero, Cartao or CartaoAlternativo.
                lstFunc.Add(new AFuncionario()
                {
                    IDFuncionario = Convert.ToInt32(row["IDFuncionario"]),
                    Nome = row["Nome"] == DBNull.Value ? "" : row["Nome"].ToString(),
                    Numero = row["Numero"] == DBNull.Value ? "" : row["Numero"].ToString(),
                    IDDepartamento = row["IDDepartamento"] == DBNull.Value ? 0 : Convert.ToInt32(row["IDDepartamento"]),
                    IDEntidade = row["IDEntidade"] == DBNull.Value ? 0 : Convert.ToInt32(row["IDEntidade"]),
                    Cartao = row["Cartao"] == DBNull.Value ? "" : row["Cartao"].ToString(),
                    CartaoAlternativo = row["CartaoAlternativo"] == DBNull.Value ? "" : row["CartaoAlternativo"].ToString()
                });
            }

            return lstFunc;
        }

        /// <summary>
        /// Unlike the other methods, this one takes a connection string. The adapter builds its own
        /// connection from it, and Fill opens and closes that connection. The whole Departamentos
        /// table is read, with no filter, in Codigo order.
        /// </summary>
        public static List<ADepartamento> GetDepartamentos(string strConn)
        {
            List<ADepartamento> lstDepartamento = new List<ADepartamento>();
            DataTable myDepartamentos = new DataTable();

            new SqlDataAdapter("SELECT * FROM Departamentos ORDER BY Codigo", strConn).Fill(myDepartamentos);

            foreach (DataRow row in myDepartamentos.Rows)
            {
                // A null IDDepartamentoPai is stored as 0, and a null Codigo or Descricao as an
                // empty string.
                lstDepartamento.Add(new ADepartamento()
                {
                    Codigo = row["Codigo"] == DBNull.Value ? "" : row["Codigo"].ToString(),
                    Descricao = row["Descricao"] == DBNull.Value ? "" : row["Descricao"].ToString(),
                    IDDepartamento = Convert.ToInt32(row["IDDepartamento"]),
                    IDDepartamentoPai = row["IDDepartamentoPai"] == DBNull.Value ? 0 : Convert.ToInt32(row["IDDepartamentoPai"]),
                    IDEntidade = Convert.ToInt32(row["IDEntidade"]),                    
                });
            }

            return lstDepartamento;
        }

        /// <summary>
        /// The RIGHT OUTER JOIN keeps every employee that strFiltro lets through, even one with no
        /// FuncionariosMinucias row; for such an employee all size columns come back NULL and every
        /// flag ends up false. strFiltro is appended right after the last join column with no
        /// space, so a non-empty filter must begin with a space, e.g. " WHERE
        /// dbo.Funcionarios.IDFuncionario = 5". There is no ORDER BY, so row order is left to the
        /// server.
        /// </summary>
        public static List<AFuncionarioMinucia> GetFuncionariosMinuciasAcessos(SqlConnection myConn, string strFiltro)
        {
            List<AFuncionarioMinucia> lstFuncMinucias = new List<AFuncionarioMinucia>();
            DataTable myFunc = new DataTable();

            // Each column is a size, not the data itself: DATALENGTH gives bytes and LEN gives
            // characters without trailing spaces, so only counts are returned. FotoAPP falls back
            // to the employee's Fotografia when FuncionariosMinucias.FotoAPP is NULL, and the
            // FotoZKFaceVL1 column is renamed FotoZKFaceVL to match the property.
            new SqlDataAdapter(@"SELECT        dbo.Funcionarios.IDFuncionario, dbo.Funcionarios.Cartao, dbo.Funcionarios.Nome, DATALENGTH(dbo.FuncionariosMinucias.Minucia8k) AS Minucia8k, DATALENGTH(dbo.FuncionariosMinucias.FotoFace) AS FotoFace, 
                         LEN(dbo.FuncionariosMinucias.Minucia) AS Minucia, DATALENGTH(dbo.FuncionariosMinucias.SupremaBioLiteNet) AS SupremaBioLiteNet, DATALENGTH(dbo.FuncionariosMinucias.MinuciaFP8k) AS MinuciaFP8k, 
                         DATALENGTH(dbo.FuncionariosMinucias.MinuciaZK) AS MinuciaZK, DATALENGTH(dbo.FuncionariosMinucias.MinuciaZKFace) AS MinuciaZKFace, DATALENGTH(dbo.FuncionariosMinucias.MinuciaFP8kII) AS MinuciaFP8kII, 
                         DATALENGTH(dbo.FuncionariosMinucias.FotoFaceII) AS FotoFaceII, DATALENGTH(dbo.FuncionariosMinucias.MinuciaFaceII) AS MinuciaFaceII, DATALENGTH(dbo.FuncionariosMinucias.MinuciaDP) AS MinuciaDP, 
                         DATALENGTH(dbo.FuncionariosMinucias.MinuciaFPIIN) AS MinuciaFPIIN, dbo.FuncionariosMinucias.IDFuncionario AS IDFuncionarioMinucia, LEN(dbo.FuncionariosMinucias.FingerPrintAPP) AS FingerPrintAPP,
                         DATALENGTH(dbo.FuncionariosMinucias.FotoFaceBT) AS FotoFaceBT, DATALENGTH(dbo.FuncionariosMinucias.FotoZKFaceVL1) AS FotoZKFaceVL,  DATALENGTH(dbo.FuncionariosMinucias.MinuciaZKPalm) AS MinuciaZKPalm,
                         DATALENGTH(dbo.FuncionariosMinucias.FotoHIKVision) AS FotoHIKVision, DATALENGTH(ISNULL(dbo.FuncionariosMinucias.FotoAPP,dbo.Funcionarios.Fotografia)) AS FotoAPP, 
                         DATALENGTH(dbo.FuncionariosMinucias.FotoAPP1) AS FotoAPP1, DATALENGTH(dbo.FuncionariosMinucias.FotoAPP2) AS FotoAPP2
FROM            dbo.FuncionariosMinucias RIGHT OUTER JOIN
                         dbo.Funcionarios ON dbo.FuncionariosMinucias.IDFuncionario = dbo.Funcionarios.IDFuncionario" + strFiltro, myConn).Fill(myFunc);

            foreach (DataRow row in myFunc.Rows)
            {
                // Each flag is true only for a non-null length above zero: NULL gives false, an
                // empty value of length 0 gives false, and a 512-byte template gives true.
                // IDFuncionarioMinucia is selected but not mapped.
                lstFuncMinucias.Add(new AFuncionarioMinucia()
                {
                    IDFuncionario = Convert.ToInt32(row["IDFuncionario"]),                    
                    Minucia8k = row["Minucia8k"] != DBNull.Value && Convert.ToInt32(row["Minucia8k"]) > 0,
                    FotoFace = row["FotoFace"] != DBNull.Value && Convert.ToInt32(row["FotoFace"]) > 0,
                    Minucia = row["Minucia"] != DBNull.Value && Convert.ToInt32(row["Minucia"]) > 0 ,
                    SupremaBioLiteNet = row["SupremaBioLiteNet"] != DBNull.Value && Convert.ToInt32(row["SupremaBioLiteNet"]) > 0,
                    MinuciaFP8k = row["MinuciaFP8k"] != DBNull.Value && Convert.ToInt32(row["MinuciaFP8k"]) > 0,
                    MinuciaZK = row["MinuciaZK"] != DBNull.Value && Convert.ToInt32(row["MinuciaZK"]) > 0,
                    MinuciaZKFace = row["MinuciaZKFace"] != DBNull.Value && Convert.ToInt32(row["MinuciaZKFace"]) > 0,
                    MinuciaFP8kII = row["MinuciaFP8kII"] != DBNull.Value && Convert.ToInt32(row["MinuciaFP8kII"]) > 0,
                    FotoFaceII = row["FotoFaceII"] != DBNull.Value && Convert.ToInt32(row["FotoFaceII"]) > 0,
                    MinuciaFaceII = row["MinuciaFaceII"] != DBNull.Value && Convert.ToInt32(row["MinuciaFaceII"]) > 0,
                    MinuciaDP = row["MinuciaDP"] != DBNull.Value && Convert.ToInt32(row["MinuciaDP"]) > 0,
                    MinuciaFPIIN = row["MinuciaFPIIN"] != DBNull.Value && Convert.ToInt32(row["MinuciaFPIIN"]) > 0,
                    FingerPrintAPP = row["FingerPrintAPP"] != DBNull.Value && Convert.ToInt32(row["FingerPrintAPP"]) > 0,
                    Cartao = row["Cartao"] == DBNull.Value ? "" : row["Cartao"].ToString(),
                    Nome = row["Nome"] == DBNull.Value ? "" : row["Nome"].ToString(),
                    FotoFaceBT = row["FotoFaceBT"] != DBNull.Value && Convert.ToInt32(row["FotoFaceBT"]) > 0,
                    FotoZKFaceVL = row["FotoZKFaceVL"] != DBNull.Value && Convert.ToInt32(row["FotoZKFaceVL"]) > 0,
                    MinuciaZKPalm = row["MinuciaZKPalm"] != DBNull.Value && Convert.ToInt32(row["MinuciaZKPalm"]) > 0,
                    FotoHIKVision = row["FotoHIKVision"] != DBNull.Value && Convert.ToInt32(row["FotoHIKVision"]) > 0,
                    FotoAPP = row["FotoAPP"] != DBNull.Value && Convert.ToInt32(row["FotoAPP"]) > 0,
                    FotoAPP1 = row["FotoAPP1"] != DBNull.Value && Convert.ToInt32(row["FotoAPP1"]) > 0,
                    FotoAPP2 = row["FotoAPP2"] != DBNull.Value && Convert.ToInt32(row["FotoAPP2"]) > 0,                    
                });
            }

            return lstFuncMinucias;
        }
        /// <summary>
        /// Uses the same presence test as GetFuncionariosMinuciasAcessos, but per terminal: only
        /// rows of FuncionariosMinuciasTerminais whose IDTerminal equals nIDTerminal are read, and
        /// only the four face lengths. It sets the boolean properties and not the btFoto byte-array
        /// properties; GetFuncionariosMinuciasTerminais sets the opposite set from the same rows.
        /// </summary>
        public static List<AFuncionarioMinuciaTerminal> GetFuncionariosMinuciasTerminaisAcessos(SqlConnection myConn, int nIDTerminal)
        {
            List<AFuncionarioMinuciaTerminal> lstFuncMinuciasTerminais = new List<AFuncionarioMinuciaTerminal>();
            DataTable myFunc = new DataTable();

            new SqlDataAdapter(@"SELECT IDFuncionario, DATALENGTH(FotoFace) AS FotoFace, DATALENGTH(FotoFaceII) AS FotoFaceII, DATALENGTH(FotoFaceBT) AS FotoFaceBT, DATALENGTH(FotoFaceBT1) AS FotoFaceBT1 FROM FuncionariosMinuciasTerminais WHERE IDTerminal=" + nIDTerminal, myConn).Fill(myFunc);

            foreach (DataRow row in myFunc.Rows)
            {
                lstFuncMinuciasTerminais.Add(new AFuncionarioMinuciaTerminal()
                {                                        
                    IDFuncionario = Convert.ToInt32(row["IDFuncionario"]),                    
                    FotoFace = row["FotoFace"] != DBNull.Value && Convert.ToInt32(row["FotoFace"]) > 0,
                    FotoFaceII = row["FotoFaceII"] != DBNull.Value && Convert.ToInt32(row["FotoFaceII"]) > 0,
                    FotoFaceBT = row["FotoFaceBT"] != DBNull.Value && Convert.ToInt32(row["FotoFaceBT"]) > 0,
                    FotoFaceBT1 = row["FotoFaceBT1"] != DBNull.Value && Convert.ToInt32(row["FotoFaceBT1"]) > 0,                  
                });
            }

            return lstFuncMinuciasTerminais;
        }

        /// <summary>
        /// Loads the actual face images for one terminal, so this query can move far more data than
        /// GetFuncionariosMinuciasTerminaisAcessos, which returns only lengths for the same rows.
        /// nIDTerminal is an int, so the appended text is always a plain number.
        /// </summary>
        public static List<AFuncionarioMinuciaTerminal> GetFuncionariosMinuciasTerminais(SqlConnection myConn, int nIDTerminal)
        {
            List<AFuncionarioMinuciaTerminal> lstFuncMinuciasTerminais = new List<AFuncionarioMinuciaTerminal>();
            DataTable myFunc = new DataTable();

            new SqlDataAdapter(@"SELECT IDFuncionario, FotoFace, FotoFaceII, FotoFaceBT, FotoFaceBT1  FROM FuncionariosMinuciasTerminais WHERE IDTerminal=" + nIDTerminal, myConn).Fill(myFunc);

            foreach (DataRow row in myFunc.Rows)
            {
                // A NULL image becomes a null array, not an empty one, so callers must test for
                // null before reading Length.
                lstFuncMinuciasTerminais.Add(new AFuncionarioMinuciaTerminal()
                {
                    IDFuncionario = Convert.ToInt32(row["IDFuncionario"]),                    
                    btFotoFace = row["FotoFace"] == DBNull.Value ? null : (byte[])row["FotoFace"],
                    btFotoFaceII = row["FotoFaceII"] == DBNull.Value ? null : (byte[])row["FotoFaceII"],
                    btFotoFaceBT = row["FotoFaceBT"] == DBNull.Value ? null : (byte[])row["FotoFaceBT"],
                    btFotoFaceBT1 = row["FotoFaceBT1"] == DBNull.Value ? null : (byte[])row["FotoFaceBT1"],
                });
            }

            return lstFuncMinuciasTerminais;
        }

        /// <summary>
        /// Reads every column of FuncionariosTerminaisModoValidacao for the terminal. The table
        /// must have all eight columns used below, or indexing the row throws.
        /// </summary>
        public static List<AFuncionarioModoValidacao> GetFuncionariosModosValidacao(SqlConnection myConn, int nIDTerminal)
        {
            List<AFuncionarioModoValidacao> lstFuncModosValidacao = new List<AFuncionarioModoValidacao>();
            DataTable myFunc = new DataTable();

            new SqlDataAdapter(@"SELECT * FROM FuncionariosTerminaisModoValidacao WHERE IDTerminal=" + nIDTerminal, myConn).Fill(myFunc);

            foreach (DataRow row in myFunc.Rows)
            {
                // A NULL TipoMarcacao becomes -1, which keeps it apart from a stored 0. Each NULL
                // mode column becomes false, and Convert.ToBoolean turns a non-null bit into its
                // bool value.
                lstFuncModosValidacao.Add(new AFuncionarioModoValidacao()
                {
                    nIDFuncionario = Convert.ToInt32(row["IDFuncionario"]),
                    nTipoMarcacao = row["TipoMarcacao"] == DBNull.Value ? -1 : Convert.ToInt32(row["TipoMarcacao"]),
                    bCartaoAlternativo = row["CartaoAlternativo"] != DBNull.Value && Convert.ToBoolean(row["CartaoAlternativo"]),
                    bCartaoAlternativo1 = row["CartaoAlternativo1"] != DBNull.Value && Convert.ToBoolean(row["CartaoAlternativo1"]),
                    bDedo = row["Dedo"] != DBNull.Value && Convert.ToBoolean(row["Dedo"]),
                    bDedo1 = row["Dedo1"] != DBNull.Value && Convert.ToBoolean(row["Dedo1"]),
                    bFacial = row["Facial"] != DBNull.Value && Convert.ToBoolean(row["Facial"]),
                    bPalma= row["Palma"] != DBNull.Value && Convert.ToBoolean(row["Palma"]),                   
                });
            }

            return lstFuncModosValidacao;
        }
        /// <summary>
        /// Returns only the IDFuncionario values linked to the terminal in FuncionariosTerminais,
        /// in whatever order the server returns them. Repeated IDs in the table are kept, and a
        /// terminal with no links gives an empty list.
        /// </summary>
        public static List<int> GetFuncionariosTerminais(SqlConnection myConn, int nIDTerminal)
        {
            List<int> lst = new List<int>();
            DataTable my = new DataTable();

            new SqlDataAdapter(@"SELECT IDFuncionario FROM FuncionariosTerminais WHERE IDTerminal=" + nIDTerminal, myConn).Fill(my);

            foreach (DataRow row in my.Rows)
            {
                lst.Add(Convert.ToInt32(row["IDFuncionario"]));                
            }

            return lst;
        }
    }
}
