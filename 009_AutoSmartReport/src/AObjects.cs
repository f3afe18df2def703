using System;
using System.IO;

namespace AutoSmartReport
{
    public class AObjects
    {
        public static void WriteErrorLog(string strTexto)
        {
            // Logs go to a Log folder beside the service; write failures are swallowed.
            try
            {
                Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log"));
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", "AutoSmartReport_" + DateTime.Now.ToString("yyyyMMdd") + ".log"), DateTime.Now.ToString() + ": " + strTexto + Environment.NewLine);
            }
            catch (Exception)
            {

            }
        }
    }
}
