/*
 * Keeps the seat grid of one sector in the EspacosCadeiras table, where each row is a cell
 * addressed by zero-based Linha and Coluna. UpdateMatriz builds or trims the grid to a given size,
 * LoadMatriz reads it back, and the other methods edit one grid row or one cell. A cell is a gap
 * when Cadeira is NULL, a restored seat awaiting a number when it is 0, and a numbered seat when
 * it is above 0; the type, rotation and level edits touch only numbered seats. The ExecuteNonQuery
 * and ExecuteScalar calls need the caller's connection to be open already.
 */
using System.Data;
using System.Data.SqlClient;

namespace SmartProcessor
{
    public class AEspacos
    {
        /// <summary>
        /// Makes the sector's grid exactly nLinhas by nColunas cells, adding missing cells and
        /// deleting those outside the bounds, while cells that already exist keep their contents.
        /// </summary>
        public static void UpdateMatriz(SqlConnection myConn, int nIDEspacoSetor, int nLinhas, int nColunas)
        {
            for (int nLinha = 0; nLinha < nLinhas; nLinha++)
                for (int nColuna = 0; nColuna < nColunas; nColuna++)
                {
                    // The UPDATE writes Linha back to its own value, so it changes nothing and
                    // only sets @@ROWCOUNT: only a missing cell gets inserted. One command runs
                    // per cell, so a 20 by 30 grid makes 600 round trips.
                    SqlCommand myCommand = new SqlCommand(@"UPDATE EspacosCadeiras SET Linha=@Linha WHERE IDEspacoSetor=@IDEspacoSetor AND Linha=@Linha AND Coluna=@Coluna
                        IF @@ROWCOUNT = 0 
                            INSERT INTO EspacosCadeiras(IDEspacoSetor,Linha,Coluna,Fila,Cadeira) VALUES(@IDEspacoSetor,@Linha,@Coluna,@Fila,@Cadeira)", myConn);
                    myCommand.Parameters.AddWithValue("@IDEspacoSetor", nIDEspacoSetor);
                    myCommand.Parameters.AddWithValue("@Linha", nLinha);
                    myCommand.Parameters.AddWithValue("@Coluna", nColuna);
                    // New cells get one-based labels: the cell at Linha 1, Coluna 2 is inserted as
                    // Fila 2, Cadeira 3.
                    myCommand.Parameters.AddWithValue("@Fila", (nLinha + 1));
                    myCommand.Parameters.AddWithValue("@Cadeira", (nColuna + 1));
                    myCommand.ExecuteNonQuery();
                }

            // Shrinking a 5 by 5 grid to 2 by 3 drops rows 2 to 4 here and then columns 3 and 4 of
            // the remaining rows. With nLinhas or nColunas of 0, nothing is inserted and the
            // matching delete removes every cell of the sector.
            SqlCommand myCommandDel = new SqlCommand("DELETE FROM EspacosCadeiras WHERE IDEspacoSetor=@IDEspacoSetor AND Linha>=@Linhas", myConn);
            myCommandDel.Parameters.AddWithValue("@IDEspacoSetor", nIDEspacoSetor);
            myCommandDel.Parameters.AddWithValue("@Linhas", nLinhas);
            myCommandDel.ExecuteNonQuery();
            SqlCommand myCommandDel2 = new SqlCommand("DELETE FROM EspacosCadeiras WHERE IDEspacoSetor=@IDEspacoSetor AND Coluna>=@Colunas", myConn);
            myCommandDel2.Parameters.AddWithValue("@IDEspacoSetor", nIDEspacoSetor);
            myCommandDel2.Parameters.AddWithValue("@Colunas", nColunas);
            myCommandDel2.ExecuteNonQuery();
        }

        public static DataTable LoadMatriz(SqlConnection myConn, int nIDEspacoSetor)
        {
            DataTable myDataTable = new DataTable();
            // There is no ORDER BY, so callers must place cells by their Linha and Coluna values,
            // not by their position in the table.
            SqlDataAdapter myDA = new SqlDataAdapter("SELECT * FROM EspacosCadeiras WHERE IDEspacoSetor=@IDEspacoSetor", myConn);
            myDA.SelectCommand.Parameters.AddWithValue("@IDEspacoSetor", nIDEspacoSetor);

            // Fill opens and closes the connection itself when it is closed.
            myDA.Fill(myDataTable);
            return myDataTable;
        }

        /// <summary>
        /// Sets the same Fila label on every cell of one grid row, gaps included, because the
        /// filter has no condition on Cadeira.
        /// </summary>
        public static void GravarFilas(SqlConnection myConn, int nIDEspacoSetor, int nLinha, string strFila)
        {
            SqlCommand myCommand = new SqlCommand("UPDATE EspacosCadeiras SET Fila=@Fila WHERE IDEspacoSetor=@IDEspacoSetor AND Linha=@Linha", myConn);
            myCommand.Parameters.AddWithValue("@IDEspacoSetor", nIDEspacoSetor);
            myCommand.Parameters.AddWithValue("@Linha", nLinha);
            myCommand.Parameters.AddWithValue("@Fila", strFila);
            myCommand.ExecuteNonQuery();
        }

        public static void AdicionarCadeiras(SqlConnection myConn, int nIDEspacoSetor, int nLinha, int nColuna)
        {
            SqlCommand myCommandMax = new SqlCommand("SELECT MAX(Coluna) FROM EspacosCadeiras WHERE IDEspacoSetor=@IDEspacoSetor AND Linha=@Linha", myConn);
            myCommandMax.Parameters.AddWithValue("@IDEspacoSetor", nIDEspacoSetor);
            myCommandMax.Parameters.AddWithValue("@Linha", nLinha);
            object oMaxColuna = myCommandMax.ExecuteScalar();

            // The row's label is taken from any one of its cells, which relies on all cells of a
            // row sharing Fila, as GravarFilas leaves them.
            SqlCommand myCommandMax2 = new SqlCommand("SELECT TOP 1 Fila FROM EspacosCadeiras WHERE IDEspacoSetor=@IDEspacoSetor AND Linha=@Linha", myConn);
            myCommandMax2.Parameters.AddWithValue("@IDEspacoSetor", nIDEspacoSetor);
            myCommandMax2.Parameters.AddWithValue("@Linha", nLinha);
            object oFila = myCommandMax2.ExecuteScalar();

            // Restores a gap by setting Cadeira to 0 instead of a number, and the IS NULL filter
            // leaves a cell that already holds a seat unchanged. A real number can be written
            // later through AlterarCadeira, whose filter accepts the 0.
            SqlCommand myCommand = new SqlCommand("UPDATE EspacosCadeiras SET Cadeira=@Cadeira,Fila=@Fila WHERE IDEspacoSetor=@IDEspacoSetor AND Linha=@Linha AND Coluna=@Coluna AND Cadeira IS NULL", myConn);

            myCommand.Parameters.AddWithValue("@IDEspacoSetor", nIDEspacoSetor);
            myCommand.Parameters.AddWithValue("@Linha", nLinha);
            myCommand.Parameters.AddWithValue("@Coluna", nColuna);
            myCommand.Parameters.AddWithValue("@Cadeira", 0);
            myCommand.Parameters.AddWithValue("@Fila", oFila);
            myCommand.ExecuteNonQuery();
        }

        public static void ExcluirCadeiras(SqlConnection myConn, int nIDEspacoSetor, int nLinha, int nColuna)
        {
            SqlCommand myCommandMax = new SqlCommand("SELECT MAX(Coluna) FROM EspacosCadeiras WHERE IDEspacoSetor=@IDEspacoSetor AND Linha=@Linha", myConn);
            myCommandMax.Parameters.AddWithValue("@IDEspacoSetor", nIDEspacoSetor);
            myCommandMax.Parameters.AddWithValue("@Linha", nLinha);
            object oMaxColuna = myCommandMax.ExecuteScalar();

            // Turns the cell into a gap by clearing its number together with its type, level and
            // rotation.
            SqlCommand myCommand = new SqlCommand("UPDATE EspacosCadeiras SET Cadeira=@Cadeira,IDEspacoCadeiraTipo=@IDEspacoCadeiraTipo,Nivel=@Nivel,Rotacao=@Rotacao WHERE IDEspacoSetor=@IDEspacoSetor AND Linha=@Linha AND Coluna=@Coluna", myConn);
            myCommand.Parameters.AddWithValue("@IDEspacoSetor", nIDEspacoSetor);
            myCommand.Parameters.AddWithValue("@Linha", nLinha);
            myCommand.Parameters.AddWithValue("@Coluna", nColuna);
            myCommand.Parameters.AddWithValue("@Cadeira", System.DBNull.Value);
            myCommand.Parameters.AddWithValue("@IDEspacoCadeiraTipo", System.DBNull.Value);
            myCommand.Parameters.AddWithValue("@Nivel", System.DBNull.Value);
            myCommand.Parameters.AddWithValue("@Rotacao", System.DBNull.Value);
            myCommand.ExecuteNonQuery();

            //atualizar posição das Cadeiras

            for (int n = nColuna + 1; n <= System.Convert.ToInt32(oMaxColuna); n++)
            {
                // Runs once for each column to the right, up to the row's highest column read
                // before the clear, and lowers each numbered seat by one so the numbering stays
                // contiguous. Example: columns 0 to 4 numbered 1 to 5, deleting column 2 leaves 1,
                // 2, NULL, 3, 4. Gaps and seats at 0 are skipped.
                SqlCommand myCommand2 = new SqlCommand(@"UPDATE EspacosCadeiras SET Cadeira=Cadeira-1 WHERE IDEspacoSetor=@IDEspacoSetor AND Linha=@Linha AND Coluna=@Coluna AND Cadeira>0", myConn);

                myCommand2.Parameters.AddWithValue("@IDEspacoSetor", nIDEspacoSetor);
                myCommand2.Parameters.AddWithValue("@Linha", nLinha);
                myCommand2.Parameters.AddWithValue("@Coluna", n);
                myCommand2.ExecuteNonQuery();
            }
        }

        public static void AlterarTipoCadeira(SqlConnection myConn, int nIDEspacoSetor, int nLinha, int nColuna, int nIDEspacoCadeiraTipo)
        {
            // Cadeira>0 limits the change to numbered seats. For a gap the comparison with NULL is
            // not true, so no row is updated and no error is raised.
            SqlCommand myCommand = new SqlCommand("UPDATE EspacosCadeiras SET IDEspacoCadeiraTipo=@IDEspacoCadeiraTipo WHERE IDEspacoSetor=@IDEspacoSetor AND Linha=@Linha AND Coluna=@Coluna AND Cadeira>0", myConn);

            myCommand.Parameters.AddWithValue("@IDEspacoSetor", nIDEspacoSetor);
            myCommand.Parameters.AddWithValue("@Linha", nLinha);
            myCommand.Parameters.AddWithValue("@Coluna", nColuna);
            myCommand.Parameters.AddWithValue("@IDEspacoCadeiraTipo", nIDEspacoCadeiraTipo);
            myCommand.ExecuteNonQuery();
        }

        public static void AlterarRotacao(SqlConnection myConn, int nIDEspacoSetor, int nLinha, int nColuna, int nRotacao)
        {
            // Same numbered-seat filter as the type change, so rotating a gap or a seat at 0 does
            // nothing.
            SqlCommand myCommand = new SqlCommand(@"UPDATE EspacosCadeiras SET Rotacao=@Rotacao WHERE IDEspacoSetor=@IDEspacoSetor AND Linha=@Linha AND Coluna=@Coluna AND Cadeira>0", myConn);

            myCommand.Parameters.AddWithValue("@IDEspacoSetor", nIDEspacoSetor);
            myCommand.Parameters.AddWithValue("@Linha", nLinha);
            myCommand.Parameters.AddWithValue("@Coluna", nColuna);
            myCommand.Parameters.AddWithValue("@Rotacao", nRotacao);
            myCommand.ExecuteNonQuery();
        }

        public static void AlterarNivel(SqlConnection myConn, int nIDEspacoSetor, int nLinha, int nColuna, int nNivel)
        {
            // Same numbered-seat filter, so a level can only be set once the seat has a number
            // above 0.
            SqlCommand myCommand = new SqlCommand("UPDATE EspacosCadeiras SET Nivel=@Nivel WHERE IDEspacoSetor=@IDEspacoSetor AND Linha=@Linha AND Coluna=@Coluna AND Cadeira>0", myConn);

            myCommand.Parameters.AddWithValue("@IDEspacoSetor", nIDEspacoSetor);
            myCommand.Parameters.AddWithValue("@Linha", nLinha);
            myCommand.Parameters.AddWithValue("@Coluna", nColuna);
            myCommand.Parameters.AddWithValue("@Nivel", nNivel);
            myCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Writes a seat number chosen by the caller into one cell. Nothing here checks that the
        /// number is unique within the row.
        /// </summary>
        public static void AlterarCadeira(SqlConnection myConn, int nIDEspacoSetor, int nLinha, int nColuna, int nCadeira)
        {
            // Cadeira>=0 takes numbered seats and freshly restored ones (Cadeira 0); gaps stay
            // as they are.
            SqlCommand myCommand = new SqlCommand("UPDATE EspacosCadeiras SET Cadeira=@Cadeira WHERE IDEspacoSetor=@IDEspacoSetor AND Linha=@Linha AND Coluna=@Coluna AND Cadeira>=0", myConn);

            myCommand.Parameters.AddWithValue("@IDEspacoSetor", nIDEspacoSetor);
            myCommand.Parameters.AddWithValue("@Linha", nLinha);
            myCommand.Parameters.AddWithValue("@Coluna", nColuna);
            myCommand.Parameters.AddWithValue("@Cadeira", nCadeira);
            myCommand.ExecuteNonQuery();
        }
    }
}
