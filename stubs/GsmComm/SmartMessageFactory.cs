// Stand-in for GsmComm.PduConverter.SmartMessaging.SmartMessageFactory (GsmComm library), which cannot be had.
// Splits a text into SMS parts: one part holds 160 characters, a part of a concatenated message 153
// (the rest of the 140 bytes goes to the concatenation header).
using System;
using System.Collections.Generic;
using GsmComm.PduConverter;

namespace GsmComm.PduConverter.SmartMessaging
{
    public static class SmartMessageFactory
    {
        private const int nSingle = 160;
        private const int nConcat = 153;

        public static SmsSubmitPdu[] CreateConcatTextMessage(string userDataText, string destinationAddress)
        {
            string strText = userDataText ?? "";
            var lstParts = new List<SmsSubmitPdu>();
            if (strText.Length <= nSingle)
            {
                lstParts.Add(new SmsSubmitPdu(strText, destinationAddress));
            }
            else
            {
                for (int i = 0; i < strText.Length; i += nConcat)
                {
                    lstParts.Add(new SmsSubmitPdu(strText.Substring(i, Math.Min(nConcat, strText.Length - i)), destinationAddress));
                }
            }
            for (int i = 0; i < lstParts.Count; i++)
            {
                lstParts[i].PartNumber = i + 1;
                lstParts[i].TotalParts = lstParts.Count;
            }
            return lstParts.ToArray();
        }
    }
}
