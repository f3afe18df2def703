// Stand-in for CrystalDecisions.Shared (Crystal Reports runtime), which cannot be had: the enums and logon classes SmartProcessor uses.
namespace CrystalDecisions.Shared
{
    public enum OpenReportMethod
    {
        OpenReportByTempCopy
    }

    public enum ExportFormatType
    {
        PortableDocFormat
    }

    public enum ReportObjectKind
    {
        SubreportObject
    }

    public class ConnectionInfo
    {
        public string ServerName { get; set; }
        public string DatabaseName { get; set; }
        public string UserID { get; set; }
        public string Password { get; set; }
    }

    public class TableLogOnInfo
    {
        public ConnectionInfo ConnectionInfo { get; set; } = new ConnectionInfo();
    }
}
