/*
 * Appends timestamped lines to a per-day log file in a Log folder under the application's base
 * directory, creating the folder first if needed.
 */
using System;
using System.IO;

namespace AutoSmartUpdate
{
    public class AObjects
    {
        /// <summary>
        /// Função que escreve o texto para o log
        /// </summary>
        public static void WriteErrorLog(string strTexto)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log"));

            if (!dirInfo.Exists)
            {
                Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log"));
                // Refresh is needed because DirectoryInfo caches Exists, so without it the check
                // below would still read false and nothing would be written.
                dirInfo.Refresh();
            }

            if (dirInfo.Exists)
            {
                // Any write failure is swallowed, so logging never throws back into its callers.
                try
                {
                    // The second argument opens the file in append mode, so every call on the same
                    // day adds to one file, and a new file starts when the date changes.
                    StreamWriter sw = new StreamWriter(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", "AutoSmartUpdate_" + DateTime.Now.ToString("yyyyMMdd") + ".log"), true);

                    sw.WriteLine(DateTime.Now.ToString() + ": " + strTexto);
                    sw.Flush();
                    sw.Close();
                }
                catch { }
            }
        }
    }
}
