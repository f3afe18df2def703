/*
 * Copies the biometric templates, face photos, card number and PIN that a terminal collected for
 * one employee into SQL Server tables, and keeps the rows that link employees to terminals.
 * SetFuncionarioMinucia first makes sure the employee has a FuncionariosMinucias row. It then
 * writes each non-null field of the ACollectMinucia object with its own UPDATE, so any field the
 * object leaves null keeps its stored value. Related columns are cleared together before they are
 * rewritten, so each group is replaced as a whole. When the terminal's MinuciaIndividual flag is
 * set, face photos are also stored per terminal in FuncionariosMinuciasTerminais. Every statement
 * runs on the caller's open connection, in the order written, and none of them sets a transaction
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace SmartTermModel
{
    public partial class ABraredexTime
    {
     

        /// <summary>
        /// Uses ob.nID as the employee key in every statement. From t it reads only IDTerminal,
        /// with null becoming 0, and MinuciaIndividual. The biometric block runs only when
        /// bTemMinucia is set. The card, PIN and access-link steps at the end run either way, so a
        /// call with bTemMinucia false can still change Funcionarios and FuncionariosTerminais.
        /// </summary>
        static public void SetFuncionarioMinucia( SqlConnection myConn, ACollectMinucia ob, ATerminal t, bool bConfigurarAcessos)
        {
            if (ob.bTemMinucia)
            {
                // ExecuteScalar returns null when no row matches, which is why both null and
                // DBNull are checked. The INSERT creates a row that holds only IDFuncionario.
                // Every later step is an UPDATE that never inserts, so without this row those
                // writes would change zero rows and fail silently.
                var o = new SqlCommand( "SELECT TOP 1 IDFuncionario FROM FuncionariosMinucias WHERE IDFuncionario=" + ob.nID, myConn).ExecuteScalar();
                if (o == null || o == System.DBNull.Value)
                {
                    new SqlCommand("INSERT INTO FuncionariosMinucias(IDFuncionario) VALUES(" + ob.nID + ")", myConn).ExecuteNonQuery();

                }

                // Only null is skipped here. An empty string is written as it is, and unlike the
                // grouped columns below, nothing is cleared first.
                if (ob.strMinucia != null)
                {
                    var cmd = new SqlCommand("UPDATE FuncionariosMinucias SET Minucia=@Minucia WHERE IDFuncionario=@IDFuncionario", myConn);
                    cmd.Parameters.AddWithValue("@IDFuncionario", ob.nID);
                    cmd.Parameters.AddWithValue("@Minucia", ob.strMinucia);
                    cmd.ExecuteNonQuery();

                }

                // Both 8k columns are set to NULL first, and then only the supplied ones are
                // written. For example, if only byteMinucia8k arrives, Minucia8k1 ends up NULL
                // instead of keeping an older second template, so the two columns always come from
                // the same capture.
                if (ob.byteMinucia8k != null || ob.byteMinucia8k1 != null)
                {
                    new SqlCommand("UPDATE FuncionariosMinucias SET Minucia8k=NULL,Minucia8k1=NULL WHERE IDFuncionario=" + ob.nID, myConn).ExecuteNonQuery();

                    if (ob.byteMinucia8k != null)
                    {
                        var cmd = new SqlCommand("UPDATE FuncionariosMinucias SET Minucia8k=@Minucia8k WHERE IDFuncionario=@IDFuncionario", myConn);
                        cmd.Parameters.AddWithValue("@IDFuncionario", ob.nID);
                        cmd.Parameters.AddWithValue("@Minucia8k", ob.byteMinucia8k);
                        cmd.ExecuteNonQuery();

                    }
                    if (ob.byteMinucia8k1 != null)
                    {
                        var cmd = new SqlCommand("UPDATE FuncionariosMinucias SET Minucia8k1=@Minucia8k1 WHERE IDFuncionario=@IDFuncionario", myConn);
                        cmd.Parameters.AddWithValue("@IDFuncionario", ob.nID);
                        cmd.Parameters.AddWithValue("@Minucia8k1", ob.byteMinucia8k1);
                        cmd.ExecuteNonQuery();

                    }
                }

                if (ob.byteFotoFaceBT!=null)
                {
                    // When MinuciaIndividual is false, the shared FotoFaceBT column is simply
                    // overwritten. When it is true, the photo goes to the per-terminal table, and
                    // the shared column is filled only if it is still empty.
                    if (!t.MinuciaIndividual)
                    {
                        var cmd = new SqlCommand("UPDATE FuncionariosMinucias SET FotoFaceBT=@FotoFaceBT WHERE IDFuncionario=@IDFuncionario", myConn);
                        cmd.Parameters.AddWithValue("@IDFuncionario", ob.nID);
                        cmd.Parameters.AddWithValue("@FotoFaceBT", ob.byteFotoFaceBT);
                        cmd.ExecuteNonQuery();

                    }
                    else
                    {
                        // Example: the employee already has photo A in FuncionariosMinucias, and
                        // terminal 5 sends photo B. The SELECT returns A, so the shared column
                        // keeps A, while the FuncionariosMinuciasTerminais row for this employee
                        // and terminal 5 receives B.
                        var o1 = new SqlCommand("SELECT TOP 1 FotoFaceBT FROM FuncionariosMinucias WHERE IDFuncionario=" + ob.nID, myConn).ExecuteScalar();
                        if (o1 == null || o1 == System.DBNull.Value)
                        {
                            var cmd = new SqlCommand("UPDATE FuncionariosMinucias SET FotoFaceBT=@FotoFaceBT WHERE IDFuncionario=@IDFuncionario", myConn);
                            cmd.Parameters.AddWithValue("@IDFuncionario", ob.nID);
                            cmd.Parameters.AddWithValue("@FotoFaceBT", ob.byteFotoFaceBT);
                            cmd.ExecuteNonQuery();
                        }

                        // UPDATE and INSERT go to the server as one batch. @@ROWCOUNT reports the
                        // rows changed by the UPDATE just before it, so the INSERT runs only when
                        // no row exists for this employee and terminal. This gives at most one new
                        // row per call.
                        var cmd1 = new SqlCommand( @"UPDATE FuncionariosMinuciasTerminais SET FotoFaceBT=@FotoFaceBT WHERE IDFuncionario=@IDFuncionario AND IDTerminal=@IDTerminal
                                                    IF @@ROWCOUNT = 0
                                                        INSERT INTO FuncionariosMinuciasTerminais(FotoFaceBT,IDFuncionario,IDTerminal) VALUES(@FotoFaceBT,@IDFuncionario,@IDTerminal)", myConn);

                   
                        {
                            cmd1.Parameters.AddWithValue("@IDFuncionario", ob.nID);
                            cmd1.Parameters.AddWithValue("@FotoFaceBT", ob.byteFotoFaceBT);
                            // A terminal whose IDTerminal is null is stored under terminal 0. All
                            // such terminals therefore share a single per-terminal row per
                            // employee.
                            cmd1.Parameters.AddWithValue("@IDTerminal", t.IDTerminal.GetValueOrDefault(0));
                            cmd1.ExecuteNonQuery();
                        }
                    }

                }

                // Follows the same rule as FotoFaceBT. It overwrites the shared column when
                // MinuciaIndividual is false. Otherwise it fills the shared column only if it is
                // empty and upserts the per-terminal FotoFaceBT1.
                if (ob.byteFotoFaceBT1 != null)
                {
                    if (!t.MinuciaIndividual)
                    {
                        var cmd = new SqlCommand("UPDATE FuncionariosMinucias SET FotoFaceBT1=@FotoFaceBT1 WHERE IDFuncionario=@IDFuncionario", myConn);
                        cmd.Parameters.AddWithValue("@IDFuncionario", ob.nID);
                        cmd.Parameters.AddWithValue("@FotoFaceBT1", ob.byteFotoFaceBT1);
                        cmd.ExecuteNonQuery();
                    }
                    else
                    {
                        // Reads the current shared FotoFaceBT1 so that an existing shared photo is
                        // not replaced by one terminal's capture.
                        var o1 = new SqlCommand("SELECT TOP 1 FotoFaceBT1 FROM FuncionariosMinucias WHERE IDFuncionario=" + ob.nID, myConn).ExecuteScalar();
                        if (o1 == null || o1 == System.DBNull.Value)
                        {
                            var cmd = new SqlCommand("UPDATE FuncionariosMinucias SET FotoFaceBT1=@FotoFaceBT1 WHERE IDFuncionario=@IDFuncionario", myConn);
                            cmd.Parameters.AddWithValue("@IDFuncionario", ob.nID);
                            cmd.Parameters.AddWithValue("@FotoFaceBT1", ob.byteFotoFaceBT1);
                            cmd.ExecuteNonQuery();
                        }

                        // Upserts the per-terminal FotoFaceBT1, using the same @@ROWCOUNT test as
                        // the FotoFaceBT batch above.
                        var cmd1 = new SqlCommand(@"UPDATE FuncionariosMinuciasTerminais SET FotoFaceBT1=@FotoFaceBT1 WHERE IDFuncionario=@IDFuncionario AND IDTerminal=@IDTerminal
                                                    IF @@ROWCOUNT = 0
                                                        INSERT INTO FuncionariosMinuciasTerminais(FotoFaceBT1,IDFuncionario,IDTerminal) VALUES(@FotoFaceBT1,@IDFuncionario,@IDTerminal)", myConn);


                   
                        {
                            cmd1.Parameters.AddWithValue("@IDFuncionario", ob.nID);
                            cmd1.Parameters.AddWithValue("@FotoFaceBT1", ob.byteFotoFaceBT1);
                            cmd1.Parameters.AddWithValue("@IDTerminal", t.IDTerminal.GetValueOrDefault(0));
                            cmd1.ExecuteNonQuery();
                        }
                    }
                }

                // The two ZKFaceVL columns are written independently and never cleared as a pair.
                // Sending only byteFotoZKFaceVL leaves any stored FotoZKFaceVL1 as it was.
                if (ob.byteFotoZKFaceVL != null)
                {
                    var cmd = new SqlCommand("UPDATE FuncionariosMinucias SET FotoZKFaceVL=@FotoZKFaceVL WHERE IDFuncionario=@IDFuncionario", myConn);
                    cmd.Parameters.AddWithValue("@IDFuncionario", ob.nID);
                    cmd.Parameters.AddWithValue("@FotoZKFaceVL", ob.byteFotoZKFaceVL);
                    cmd.ExecuteNonQuery();

                }

                if (ob.byteFotoZKFaceVL1 != null)
                {
                    var cmd = new SqlCommand("UPDATE FuncionariosMinucias SET FotoZKFaceVL1=@FotoZKFaceVL1 WHERE IDFuncionario=@IDFuncionario", myConn);
                    cmd.Parameters.AddWithValue("@IDFuncionario", ob.nID);
                    cmd.Parameters.AddWithValue("@FotoZKFaceVL1", ob.byteFotoZKFaceVL1);
                    cmd.ExecuteNonQuery();

                }

                // Only the first palm template decides whether this runs. If it is present, all
                // five palm columns are written together, and any of templates 1 to 4 that is null
                // becomes DBNull, clearing the stored value. If byteMinuciaZKPalm is null, none of
                // the five columns change, even when later palm templates are present.
                if (ob.byteMinuciaZKPalm != null)
                {
                    var cmd = new SqlCommand("UPDATE FuncionariosMinucias SET MinuciaZKPalm=@MinuciaZKPalm,MinuciaZKPalm1=@MinuciaZKPalm1,MinuciaZKPalm2=@MinuciaZKPalm2,MinuciaZKPalm3=@MinuciaZKPalm3,MinuciaZKPalm4=@MinuciaZKPalm4 WHERE IDFuncionario=@IDFuncionario", myConn);
                    cmd.Parameters.AddWithValue("@IDFuncionario", ob.nID);
                    cmd.Parameters.AddWithValue("@MinuciaZKPalm", ob.byteMinuciaZKPalm);
                    // The object cast is needed so the null-coalescing operator can mix a byte
                    // array with DBNull.Value. Passing a plain null would leave the parameter
                    // without a value.
                    cmd.Parameters.AddWithValue("@MinuciaZKPalm1", (object)ob.byteMinuciaZKPalm1 ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@MinuciaZKPalm2", (object)ob.byteMinuciaZKPalm2 ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@MinuciaZKPalm3", (object)ob.byteMinuciaZKPalm3 ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@MinuciaZKPalm4", (object)ob.byteMinuciaZKPalm4 ?? DBNull.Value);
                    cmd.ExecuteNonQuery();

                }


                // A single column with no per-terminal variant. A non-null photo always overwrites
                // the stored one.
                if (ob.byteFotoHIKVision!=null)
                {
                    var cmd = new SqlCommand("UPDATE FuncionariosMinucias SET FotoHIKVision=@FotoHIKVision WHERE IDFuncionario=@IDFuncionario", myConn);
                    cmd.Parameters.AddWithValue("@IDFuncionario", ob.nID);
                    cmd.Parameters.AddWithValue("@FotoHIKVision", ob.byteFotoHIKVision);
                    cmd.ExecuteNonQuery();

                }

                if (ob.byteFotoFace!=null)
                {
                    // The same shared versus per-terminal rule as FotoFaceBT, applied to the
                    // FotoFace column.
                    if (!t.MinuciaIndividual)
                    {
                        var cmd = new SqlCommand("UPDATE FuncionariosMinucias SET FotoFace=@FotoFace WHERE IDFuncionario=@IDFuncionario", myConn);
                        cmd.Parameters.AddWithValue("@IDFuncionario", ob.nID);
                        cmd.Parameters.AddWithValue("@FotoFace", ob.byteFotoFace);
                        cmd.ExecuteNonQuery();

                    }
                    else
                    {
                        // The shared FotoFace is written only when the current value is null or
                        // DBNull. A photo already stored from another terminal stays in place.
                        var o1 = new SqlCommand("SELECT TOP 1 FotoFace FROM FuncionariosMinucias WHERE IDFuncionario=" + ob.nID, myConn).ExecuteScalar();
                        if (o1 == null || o1 == System.DBNull.Value)
                        {
                            var cmd = new SqlCommand("UPDATE FuncionariosMinucias SET FotoFace=@FotoFace WHERE IDFuncionario=@IDFuncionario", myConn);
                            cmd.Parameters.AddWithValue("@IDFuncionario", ob.nID);
                            cmd.Parameters.AddWithValue("@FotoFace", ob.byteFotoFace);
                            cmd.ExecuteNonQuery();
                        }

                        // Upserts this terminal's FotoFace, inserting a row only when the UPDATE
                        // changed none.
                        var cmd1 = new SqlCommand(@"UPDATE FuncionariosMinuciasTerminais SET FotoFace=@FotoFace WHERE IDFuncionario=@IDFuncionario AND IDTerminal=@IDTerminal
                                                    IF @@ROWCOUNT = 0
                                                        INSERT INTO FuncionariosMinuciasTerminais(FotoFace,IDFuncionario,IDTerminal) VALUES(@FotoFace,@IDFuncionario,@IDTerminal)", myConn);


                   
                        {
                            cmd1.Parameters.AddWithValue("@IDFuncionario", ob.nID);
                            cmd1.Parameters.AddWithValue("@FotoFace", ob.byteFotoFace);
                            cmd1.Parameters.AddWithValue("@IDTerminal", t.IDTerminal.GetValueOrDefault(0));
                            cmd1.ExecuteNonQuery();
                        }
                    }
                }

                // MinuciaFaceII is cleared when either the FaceII photo or the FaceII template
                // arrives. If only byteFotoFaceII is sent, the stored template is left NULL
                // because the template write below is skipped.
                if (ob.byteFotoFaceII!=null || ob.byteMinuciaFaceII!=null)
                {
                    new SqlCommand("UPDATE FuncionariosMinucias SET MinuciaFaceII=NULL WHERE IDFuncionario=" + ob.nID, myConn).ExecuteNonQuery();

                    if (ob.byteFotoFaceII != null)
                    {
                        // In the shared mode the column is set to NULL and then to the new photo,
                        // so the net effect is an overwrite.
                        if (!t.MinuciaIndividual)
                        {
                            new SqlCommand("UPDATE FuncionariosMinucias SET FotoFaceII=NULL WHERE IDFuncionario=" + ob.nID, myConn).ExecuteNonQuery();

                            var cmd = new SqlCommand("UPDATE FuncionariosMinucias SET FotoFaceII=@FotoFaceII WHERE IDFuncionario=@IDFuncionario", myConn);
                            cmd.Parameters.AddWithValue("@IDFuncionario", ob.nID);
                            cmd.Parameters.AddWithValue("@FotoFaceII", ob.byteFotoFaceII);
                            cmd.ExecuteNonQuery();
                        }
                        else
                        {
                            // In the per-terminal mode, the "only if empty" test for the shared
                            // column is part of the first UPDATE, through FotoFaceII IS NULL,
                            // instead of a separate SELECT. The batch then upserts the
                            // per-terminal row. Here @@ROWCOUNT refers to the second UPDATE, not
                            // the first.
                            var cmd1 = new SqlCommand(@"UPDATE FuncionariosMinucias SET FotoFaceII=@FotoFaceII WHERE IDFuncionario=@IDFuncionario AND FotoFaceII IS NULL;
                                                   UPDATE FuncionariosMinuciasTerminais SET FotoFaceII=@FotoFaceII WHERE IDFuncionario=@IDFuncionario AND IDTerminal=@IDTerminal
                                                    IF @@ROWCOUNT = 0
                                                        INSERT INTO FuncionariosMinuciasTerminais(FotoFaceII,IDFuncionario,IDTerminal) VALUES(@FotoFaceII,@IDFuncionario,@IDTerminal)", myConn);


                   
                            {
                                cmd1.Parameters.AddWithValue("@IDFuncionario", ob.nID);
                                cmd1.Parameters.AddWithValue("@FotoFaceII", ob.byteFotoFaceII);
                                cmd1.Parameters.AddWithValue("@IDTerminal", t.IDTerminal.GetValueOrDefault(0));
                                cmd1.ExecuteNonQuery();
                            }
                        }

                    }

                    // Writes the template after the clear above, so a supplied template always
                    // replaces the old one.
                    if (ob.byteMinuciaFaceII != null)
                    {
                        var cmd = new SqlCommand("UPDATE FuncionariosMinucias SET MinuciaFaceII=@MinuciaFaceII WHERE IDFuncionario=@IDFuncionario", myConn);
                        cmd.Parameters.AddWithValue("@IDFuncionario", ob.nID);
                        cmd.Parameters.AddWithValue("@MinuciaFaceII", ob.byteMinuciaFaceII);
                        cmd.ExecuteNonQuery();

                    }
                }

                // The card template is a single column and is overwritten whenever it is supplied.
                if ( ob.byteMinuciaCard!=null)
                {
               

                    var cmd = new SqlCommand("UPDATE FuncionariosMinucias SET MinuciaCard=@MinuciaCard WHERE IDFuncionario=@IDFuncionario", myConn);
                    cmd.Parameters.AddWithValue("@IDFuncionario", ob.nID);
                    cmd.Parameters.AddWithValue("@MinuciaCard", ob.byteMinuciaCard);
                    cmd.ExecuteNonQuery();

                }
                // The two face 8k columns are handled as a pair: both are cleared, then only the
                // supplied ones are written back.
                if (ob.byteMinuciaFace8k != null || ob.byteMinuciaFace8k1 != null )
                {
                    new SqlCommand("UPDATE FuncionariosMinucias SET MinuciaFace8k=NULL,MinuciaFace8k1=NULL WHERE IDFuncionario=" + ob.nID, myConn).ExecuteNonQuery();

                    if (ob.byteMinuciaFace8k != null)
                    {
                        var cmd = new SqlCommand("UPDATE FuncionariosMinucias SET MinuciaFace8k=@MinuciaFace8k WHERE IDFuncionario=@IDFuncionario", myConn);
                        cmd.Parameters.AddWithValue("@IDFuncionario", ob.nID);
                        cmd.Parameters.AddWithValue("@MinuciaFace8k", ob.byteMinuciaFace8k);
                        cmd.ExecuteNonQuery();

                    }
                    if (ob.byteMinuciaFace8k1 != null)
                    {
                        var cmd = new SqlCommand("UPDATE FuncionariosMinucias SET MinuciaFace8k1=@MinuciaFace8k1 WHERE IDFuncionario=@IDFuncionario", myConn);
                        cmd.Parameters.AddWithValue("@IDFuncionario", ob.nID);
                        cmd.Parameters.AddWithValue("@MinuciaFace8k1", ob.byteMinuciaFace8k1);
                        cmd.ExecuteNonQuery();

                    }
                }

                

                // Each Suprema column is written on its own, and only when its array is non-null.
                if (ob.byteSupremaBioLiteNet!=null)
                {
                    var cmd = new SqlCommand("UPDATE FuncionariosMinucias SET SupremaBioLiteNet=@SupremaBioLiteNet WHERE IDFuncionario=@IDFuncionario", myConn);
                    cmd.Parameters.AddWithValue("@IDFuncionario", ob.nID);
                    cmd.Parameters.AddWithValue("@SupremaBioLiteNet", ob.byteSupremaBioLiteNet);
                    cmd.ExecuteNonQuery();

                }

                if (ob.byteSupremaFace != null)
                {
                    var cmd = new SqlCommand("UPDATE FuncionariosMinucias SET SupremaFace=@SupremaFace WHERE IDFuncionario=@IDFuncionario", myConn);
                    cmd.Parameters.AddWithValue("@IDFuncionario", ob.nID);
                    cmd.Parameters.AddWithValue("@SupremaFace", ob.byteSupremaFace);
                    cmd.ExecuteNonQuery();

                }
                // A fingerprint 8k pair. Sending only byteMinuciaFP8k1 leaves MinuciaFP8k NULL.
                if (ob.byteMinuciaFP8k != null || ob.byteMinuciaFP8k1 != null)
                {
                    new SqlCommand("UPDATE FuncionariosMinucias SET MinuciaFP8k=NULL,MinuciaFP8k1=NULL WHERE IDFuncionario=" + ob.nID, myConn).ExecuteNonQuery();

                    if (ob.byteMinuciaFP8k != null)
                    {
                        var cmd = new SqlCommand("UPDATE FuncionariosMinucias SET MinuciaFP8k=@MinuciaFP8k WHERE IDFuncionario=@IDFuncionario", myConn);
                        cmd.Parameters.AddWithValue("@IDFuncionario", ob.nID);
                        cmd.Parameters.AddWithValue("@MinuciaFP8k", ob.byteMinuciaFP8k);
                        cmd.ExecuteNonQuery();

                    }

                    if (ob.byteMinuciaFP8k1 != null)
                    {
                        var cmd = new SqlCommand("UPDATE FuncionariosMinucias SET MinuciaFP8k1=@MinuciaFP8k1 WHERE IDFuncionario=@IDFuncionario", myConn);
                        cmd.Parameters.AddWithValue("@IDFuncionario", ob.nID);
                        cmd.Parameters.AddWithValue("@MinuciaFP8k1", ob.byteMinuciaFP8k1);
                        cmd.ExecuteNonQuery();
                    }
                }
                // These three ZK columns form one group. Supplying any of them clears all three.
                // For example, sending only byteMinuciaZKFace leaves MinuciaZK and MinuciaZK1
                // NULL.
                if (ob.byteMinuciaZK != null || ob.byteMinuciaZK1 != null || ob.byteMinuciaZKFace != null)
                {
                    new SqlCommand("UPDATE FuncionariosMinucias SET MinuciaZK=NULL,MinuciaZK1=NULL,MinuciaZKFace=NULL WHERE IDFuncionario=" + ob.nID, myConn).ExecuteNonQuery();

                    if (ob.byteMinuciaZK != null)
                    {
                        var cmd = new SqlCommand("UPDATE FuncionariosMinucias SET MinuciaZK=@MinuciaZK WHERE IDFuncionario=@IDFuncionario", myConn);
                        cmd.Parameters.AddWithValue("@IDFuncionario", ob.nID);
                        cmd.Parameters.AddWithValue("@MinuciaZK", ob.byteMinuciaZK);
                        cmd.ExecuteNonQuery();

                    }

                    if (ob.byteMinuciaZK1 != null)
                    {
                        var cmd = new SqlCommand("UPDATE FuncionariosMinucias SET MinuciaZK1=@MinuciaZK1 WHERE IDFuncionario=@IDFuncionario", myConn);
                        cmd.Parameters.AddWithValue("@IDFuncionario", ob.nID);
                        cmd.Parameters.AddWithValue("@MinuciaZK1", ob.byteMinuciaZK1);
                        cmd.ExecuteNonQuery();
                    }

                    if (ob.byteMinuciaZKFace != null)
                    {
                        var cmd = new SqlCommand("UPDATE FuncionariosMinucias SET MinuciaZKFace=@MinuciaZKFace WHERE IDFuncionario=@IDFuncionario", myConn);
                        cmd.Parameters.AddWithValue("@IDFuncionario", ob.nID);
                        cmd.Parameters.AddWithValue("@MinuciaZKFace", ob.byteMinuciaZKFace);
                        cmd.ExecuteNonQuery();
                    }
                }
                // The FP8kII pair follows the same clear-then-write pattern as the other template
                // pairs.
                if (ob.byteMinuciaFP8kII != null || ob.byteMinuciaFP8kII1 != null)
                {
                    new SqlCommand("UPDATE FuncionariosMinucias SET MinuciaFP8kII=NULL,MinuciaFP8kII1=NULL WHERE IDFuncionario=" + ob.nID, myConn).ExecuteNonQuery();

                    if (ob.byteMinuciaFP8kII != null)
                    {
                        var cmd = new SqlCommand("UPDATE FuncionariosMinucias SET MinuciaFP8kII=@MinuciaFP8kII WHERE IDFuncionario=@IDFuncionario", myConn);
                        cmd.Parameters.AddWithValue("@IDFuncionario", ob.nID);
                        cmd.Parameters.AddWithValue("@MinuciaFP8kII", ob.byteMinuciaFP8kII);
                        cmd.ExecuteNonQuery();

                    }

                    if (ob.byteMinuciaFP8kII1 != null)
                    {
                        var cmd = new SqlCommand("UPDATE FuncionariosMinucias SET MinuciaFP8kII1=@MinuciaFP8kII1 WHERE IDFuncionario=@IDFuncionario", myConn);
                        cmd.Parameters.AddWithValue("@IDFuncionario", ob.nID);
                        cmd.Parameters.AddWithValue("@MinuciaFP8kII1", ob.byteMinuciaFP8kII1);
                        cmd.ExecuteNonQuery();
                    }
                }
                // The FPIIN pair also follows the clear-then-write pattern, so a partial capture
                // removes the missing half.
                if (ob.byteMinuciaFPIIN != null || ob.byteMinuciaFPIIN1 != null)
                {
                    new SqlCommand("UPDATE FuncionariosMinucias SET MinuciaFPIIN=NULL,MinuciaFPIIN1=NULL WHERE IDFuncionario=" + ob.nID, myConn).ExecuteNonQuery();

                    if (ob.byteMinuciaFPIIN != null)
                    {
                        var cmd = new SqlCommand("UPDATE FuncionariosMinucias SET MinuciaFPIIN=@MinuciaFPIIN WHERE IDFuncionario=@IDFuncionario", myConn);
                        cmd.Parameters.AddWithValue("@IDFuncionario", ob.nID);
                        cmd.Parameters.AddWithValue("@MinuciaFPIIN", ob.byteMinuciaFPIIN);
                        cmd.ExecuteNonQuery();

                    }

                    if (ob.byteMinuciaFPIIN1 != null)
                    {
                        var cmd = new SqlCommand("UPDATE FuncionariosMinucias SET MinuciaFPIIN1=@MinuciaFPIIN1 WHERE IDFuncionario=@IDFuncionario", myConn);
                        cmd.Parameters.AddWithValue("@IDFuncionario", ob.nID);
                        cmd.Parameters.AddWithValue("@MinuciaFPIIN1", ob.byteMinuciaFPIIN1);
                        cmd.ExecuteNonQuery();
                    }
                }
            }

            // This runs whether or not bTemMinucia is set. The WHERE clause lets the terminal's
            // card fill CartaoAlternativo only when that column is null, empty, or equal to the
            // Numero column. For example, if Numero is 123 and CartaoAlternativo is already 999,
            // the incoming card is ignored.
            if (ob.strCartao!=null && ob.strCartao.Length>0)
            {
                var cmd = new SqlCommand("UPDATE Funcionarios SET CartaoAlternativo=@CartaoAlternativo WHERE IDFuncionario=@IDFuncionario AND (ISNULL(CartaoAlternativo,'')='' OR CartaoAlternativo=Numero)", myConn);
                cmd.Parameters.AddWithValue("@IDFuncionario", ob.nID);
                cmd.Parameters.AddWithValue("@CartaoAlternativo", ob.strCartao);
                cmd.ExecuteNonQuery();
            }

            // A null or empty PIN leaves the stored PIN unchanged. Any other value overwrites it,
            // with no condition on the current value.
            if (ob.strPin != null && ob.strPin.Length > 0)
            {
                var cmd = new SqlCommand("UPDATE Funcionarios SET PIN=@PIN WHERE IDFuncionario=@IDFuncionario", myConn);
                cmd.Parameters.AddWithValue("@IDFuncionario", ob.nID);
                cmd.Parameters.AddWithValue("@PIN", ob.strPin);
                cmd.ExecuteNonQuery();
                
            }

            // The DELETE followed by the INSERT in one batch leaves exactly one link row for this
            // employee and terminal. This holds whether zero, one or several rows existed before.
            // Rows for other terminals are not touched.
            if (bConfigurarAcessos)
            {

               var cmd = new SqlCommand(@"DELETE FROM FuncionariosTerminais WHERE IDTerminal=@IDTerminal AND IDFuncionario=@IDFuncionario;
                                                           INSERT INTO FuncionariosTerminais(IDTerminal,IDFuncionario) VALUES(@IDTerminal,@IDFuncionario)",myConn);

                cmd.Parameters.AddWithValue("@IDFuncionario", ob.nID);
                cmd.Parameters.AddWithValue("@IDTerminal",t.IDTerminal.GetValueOrDefault(0));
                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Removes every FuncionariosTerminaisAlteracoes row for the given terminal, whatever
        /// employee it refers to. The ID is an int, so it is written into the statement as a plain
        /// number.
        /// </summary>
        public static void DeleteFuncionariosTerminaisAlteracoes(SqlConnection myConn, int nIDTerminal)
        {
            new SqlCommand("DELETE FROM FuncionariosTerminaisAlteracoes WHERE IDTerminal=" + nIDTerminal, myConn).ExecuteNonQuery();
        }
        /// <summary>
        /// Removes the link rows between the listed employees and one terminal. The list needs at
        /// least one ID, because an empty list produces IN (), which SQL Server rejects as a syntax
        /// error.
        /// </summary>
        public static void DeleteFuncionariosTerminais(SqlConnection myConn, int nIDTerminal, List<int> lIDsFuncionario)
        {
            // string.Join builds the comma-separated list. For example, IDs 3 and 7 with terminal
            // 5 give IN (3,7) AND IDTerminal=5. Duplicate IDs in the list are harmless inside IN.
            new SqlCommand("DELETE FROM FuncionariosTerminais WHERE IDFuncionario IN (" + string.Join(",", lIDsFuncionario) + ") AND IDTerminal="+nIDTerminal, myConn).ExecuteNonQuery();
        }
    }
}
