/*
 * Appends a line of text, prefixed with the current date and time, to a per-day log file in a Log
 * folder under the application's base directory, creating the folder first if needed; any
 * exception while writing is caught and ignored.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace AutoSmartSync
{
    public class AObjects
    {
        public static void WriteErrorLog(string strTexto)
        {
            DirectoryInfo DI = new DirectoryInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log"));

            if (DI.Exists == false)
            {
                Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log")); //Define o caminho onde o diretório ficará armazenado
                // DirectoryInfo caches Exists, so it is refreshed here; otherwise the check below
                // would still read false and this first message would not be written.
                DI.Refresh();
            }

            if (DI.Exists == true)
            {
                try
                {
                    // One file per day, named from the yyyyMMdd date, opened in append mode.
                    StreamWriter objstreamw = new StreamWriter(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", "AutoSmartSync_" + DateTime.Now.ToString("yyyyMMdd") + ".log"), true);
                    objstreamw.WriteLine(DateTime.Now.ToString() + ": " + strTexto);
                    objstreamw.Flush();
                    objstreamw.Close();


                }
                catch (Exception)
                {

                }
            }

        }
    }



}
