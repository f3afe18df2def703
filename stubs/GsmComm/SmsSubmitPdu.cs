// Stand-in for GsmComm.PduConverter.SmsSubmitPdu (GsmComm library), which cannot be had.
// One outgoing SMS part: the text it carries, where it goes, and its place in a concatenated message.
namespace GsmComm.PduConverter
{
    public class SmsSubmitPdu
    {
        public SmsSubmitPdu(string userDataText, string destinationAddress)
        {
            UserDataText = userDataText;
            DestinationAddress = destinationAddress;
            PartNumber = 1;
            TotalParts = 1;
        }

        public string UserDataText { get; }
        public string DestinationAddress { get; }
        public int PartNumber { get; internal set; }
        public int TotalParts { get; internal set; }
    }
}
