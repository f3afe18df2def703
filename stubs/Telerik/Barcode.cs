// Stand-in for the setting enums of Telerik.Web.UI.RadBarcode (Telerik UI for ASP.NET AJAX), which cannot be had.
namespace Telerik.Web.UI.Barcode.Modes
{
    public enum CodeMode
    {
        Byte
    }

    public enum ErrorCorrectionLevel
    {
        L,
        M,
        Q,
        H
    }
}

namespace Telerik.Web.UI.Barcode.PDF417ClassLibrary
{
    // Kept for PDF417Settings only; this stand-in draws QR codes alone.
    public enum EncodingMode
    {
    }
}
