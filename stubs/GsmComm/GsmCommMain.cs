// Stand-in for GsmComm.GsmCommunication.GsmCommMain (GsmComm library), which cannot be had.
// No modem: opening the port marks it open, and each message asked to be sent is appended to
// <temp>/GsmComm/<port name>.txt as "time<TAB>number<TAB>part/total<TAB>text" (line breaks of the text as \n).
using System;
using System.IO;
using GsmComm.PduConverter;

namespace GsmComm.GsmCommunication
{
    public class GsmCommMain
    {
        private readonly string strPortName;
        private bool bOpen;

        public GsmCommMain(string portName, int baudRate, int timeout)
        {
            strPortName = portName;
        }

        public int ConnectionCheckDelay { get; set; }

        public bool IsOpen()
        {
            return bOpen;
        }

        public void Open()
        {
            bOpen = true;
        }

        public void Close()
        {
            bOpen = false;
        }

        public bool IsConnected()
        {
            return bOpen;
        }

        public void SendMessages(SmsSubmitPdu[] pdus)
        {
            if (!bOpen)
            {
                throw new InvalidOperationException("Port " + strPortName + " is not open.");
            }
            string strFolder = Path.Combine(Path.GetTempPath(), "GsmComm");
            Directory.CreateDirectory(strFolder);
            string strFile = Path.Combine(strFolder, Path.GetFileName(strPortName) + ".txt");
            foreach (SmsSubmitPdu pdu in pdus)
            {
                File.AppendAllText(strFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + pdu.DestinationAddress + "\t" + pdu.PartNumber + "/" + pdu.TotalParts + "\t" + pdu.UserDataText.Replace("\r", "").Replace("\n", "\\n") + Environment.NewLine);
            }
        }
    }
}
