/*
 * Writes one person's record into the Funcionarios table from a Citizen object: it inserts when
 * the given id is 0 and otherwise updates the row with that IDFuncionario. Both branches fill the
 * same fields the same way: full name, two address lines, postal code, birth and card-expiry dates
 * parsed from day-month-year text, and a 97×101 JPEG thumbnail of the photo. Only the insert looks
 * up the department's IDEntidade first and sets IDDepartamento and Activo; the update leaves those
 * columns as they are. The class also holds two process-wide string-keyed dictionaries that this
 * method does not touch.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SmartTermModel
{
    public partial class ABraredexTime
    {
        /// <summary>
        /// myConn must already be open, since ExecuteScalar and ExecuteNonQuery run on it directly.
        /// Every step that can throw on bad input (date parsing, image decoding) runs before
        /// ExecuteNonQuery, so such input leaves the table unchanged.
        /// </summary>
        public static void SetFuncionario(SqlConnection myConn, Citizen ob, int nIDFuncionario, int nIDDepartamento)
        {

            if (nIDFuncionario == 0)
            {
                // nIDDepartamento is an int, so joining it into the SQL text adds only digits. The
                // result is the first matching IDEntidade, or null when no department has that id.
                object o = new SqlCommand(
                    @"SELECT TOP 1 IDEntidade FROM Departamentos WHERE IDDepartamento=" + nIDDepartamento,
                    myConn
                ).ExecuteScalar();

                SqlCommand cmd = new SqlCommand(
                    @"INSERT INTO Funcionarios(IDEntidade,Activo,Nome,Morada,Morada2,CodigoPostal,Localidade,IDDepartamento,Fotografia,DataNascimento,Sexo,NIF,NSS,CC,CCValidade) 
VALUES(@IDEntidade,1,@Nome,@Morada,@Morada2,@CodigoPostal,@Localidade,@IDDepartamento,@Fotografia,@DataNascimento,@Sexo,@NIF,@NSS,@CC,@CCValidade)",
                    myConn
                );

                cmd.Parameters.AddWithValue("@IDEntidade", o);
                // The two parts are joined with one space: FirstName "Ana" and LastName "Costa"
                // give "Ana Costa".
                cmd.Parameters.AddWithValue("@Nome", ob.FirstName + " " + ob.LastName);
                cmd.Parameters.AddWithValue("@Morada", ob.Address.StreetType + " " + ob.Address.Street);
                // Empty parts keep their separators: Door "12" with empty Floor and Side gives
                // "12" followed by two trailing spaces.
                cmd.Parameters.AddWithValue("@Morada2", ob.Address.Door + " " + ob.Address.Floor + " " + ob.Address.Side);
                cmd.Parameters.AddWithValue("@Localidade", ob.Address.Locality);
                // ZipCode2 comes first: ZipCode2 "4700" and ZipCode1 "123" give "4700-123".
                cmd.Parameters.AddWithValue("@CodigoPostal", ob.Address.ZipCode2 + "-" + ob.Address.ZipCode1);
                cmd.Parameters.AddWithValue("@IDDepartamento", nIDDepartamento);
                // ParseExact needs a two-digit day, a two-digit month and a four-digit year
                // separated by single spaces, so "05 03 1980" is 5 March 1980; any other shape
                // throws FormatException.
                cmd.Parameters.AddWithValue("@DataNascimento", DateTime.ParseExact(ob.BirthDate, "dd MM yyyy", CultureInfo.InvariantCulture));
                cmd.Parameters.AddWithValue("@Sexo", ob.Genre);
                cmd.Parameters.AddWithValue("@NIF", ob.TaxNumber);
                cmd.Parameters.AddWithValue("@NSS", ob.SocialSecurityNumber);
                cmd.Parameters.AddWithValue("@CC", ob.CardNumber);
                cmd.Parameters.AddWithValue("@CCValidade", DateTime.ParseExact(ob.CardExpirationDate, "dd MM yyyy", CultureInfo.InvariantCulture));

                // The photo bytes are decoded, copied into a fresh Bitmap, scaled to exactly
                // 97×101 pixels whatever the source aspect ratio, and re-encoded as JPEG. A null
                // Picture makes the MemoryStream constructor throw.
                using (MemoryStream ms = new MemoryStream(ob.Picture))
                {
                    using (System.Drawing.Image img = new System.Drawing.Bitmap(new System.Drawing.Bitmap(ms)))
                    {
                        using (System.Drawing.Image image = img.GetThumbnailImage(97, 101, null, new IntPtr()))
                        {
                            using (MemoryStream ms2 = new MemoryStream())
                            {
                                image.Save(ms2, ImageFormat.Jpeg);

                                // The type is set explicitly to SqlDbType.Image rather than left
                                // to AddWithValue's inference. ToArray copies the bytes, so the
                                // value stays valid after ms2 is disposed.
                                SqlParameter p = new SqlParameter("@Fotografia", SqlDbType.Image);
                                p.Value = ms2.ToArray();
                                cmd.Parameters.Add(p);
                            }
                        }
                    }
                }

                cmd.ExecuteNonQuery();
            }
            else
            {
                // Only the listed columns change, so IDDepartamento, IDEntidade and Activo keep
                // their stored values. An id that matches no row updates nothing and raises no
                // error.
                SqlCommand cmd = new SqlCommand(
                    @"UPDATE Funcionarios SET Nome=@Nome,Morada=@Morada,Morada2=@Morada2,CodigoPostal=@CodigoPostal,Localidade=@Localidade,Fotografia=@Fotografia,DataNascimento=@DataNascimento,Sexo=@Sexo,NIF=@NIF,NSS=@NSS,CC=@CC,CCValidade=@CCValidade WHERE IDFuncionario=@IDFuncionario",
                    myConn
                );

                cmd.Parameters.AddWithValue("@Nome", ob.FirstName + " " + ob.LastName);
                cmd.Parameters.AddWithValue("@Morada", ob.Address.StreetType + " " + ob.Address.Street);
                cmd.Parameters.AddWithValue("@Morada2", ob.Address.Door + " " + ob.Address.Floor + " " + ob.Address.Side);
                cmd.Parameters.AddWithValue("@Localidade", ob.Address.Locality);
                cmd.Parameters.AddWithValue("@CodigoPostal", ob.Address.ZipCode2 + "-" + ob.Address.ZipCode1);
                cmd.Parameters.AddWithValue("@DataNascimento", DateTime.ParseExact(ob.BirthDate, "dd MM yyyy", CultureInfo.InvariantCulture));
                cmd.Parameters.AddWithValue("@IDFuncionario", nIDFuncionario);
                cmd.Parameters.AddWithValue("@Sexo", ob.Genre);
                cmd.Parameters.AddWithValue("@NIF", ob.TaxNumber);
                cmd.Parameters.AddWithValue("@NSS", ob.SocialSecurityNumber);
                cmd.Parameters.AddWithValue("@CC", ob.CardNumber);
                cmd.Parameters.AddWithValue("@CCValidade", DateTime.ParseExact(ob.CardExpirationDate, "dd MM yyyy", CultureInfo.InvariantCulture));

                // Same thumbnail conversion as the insert branch, so both paths store identical
                // photo data for the same input.
                using (MemoryStream ms = new MemoryStream(ob.Picture))
                {
                    using (System.Drawing.Image img = new System.Drawing.Bitmap(new System.Drawing.Bitmap(ms)))
                    {
                        using (System.Drawing.Image image = img.GetThumbnailImage(97, 101, null, new IntPtr()))
                        {
                            using (MemoryStream ms2 = new MemoryStream())
                            {
                                image.Save(ms2, ImageFormat.Jpeg);

                                SqlParameter p = new SqlParameter("@Fotografia", SqlDbType.Image);
                                p.Value = ms2.ToArray();
                                cmd.Parameters.Add(p);
                            }
                        }
                    }
                }

                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// These are static, so one instance of each dictionary is shared across the whole process,
        /// and Dictionary is not synchronized for concurrent writers.
        /// </summary>
        public static Dictionary<string, DateTime> dicCodigosRepetidos = new Dictionary<string, DateTime>();
        public static Dictionary<string, int> dicCodigosRepetidosTerminal = new Dictionary<string, int>();
    }
}
