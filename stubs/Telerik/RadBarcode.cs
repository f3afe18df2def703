// Stand-in for Telerik.Web.UI.RadBarcode (Telerik UI for ASP.NET AJAX), which cannot be had.
// Only what SmartProcessor calls: a QR code drawn by QRCoder and returned as a System.Drawing.Image.
using System;
using System.IO;
using System.Drawing;
using QRCoder;
using QRCoder.Exceptions;
using Telerik.Web.UI.Barcode.Modes;

namespace Telerik.Web.UI
{
    // Only QRCode is named by the callers; 23 is the ticket barcode default (AProcessarTitulos),
    // which also sets the QR code settings.
    public enum BarcodeType
    {
        QRCode = 23
    }

    public enum BarcodeOutputType
    {
        EmbeddedPNG
    }

    public class QRCodeSettings
    {
        // Pixels per module; 0 (not set) draws 4.
        public int DotSize { get; set; }
        // QRCoder picks the encoding mode from the text, so the mode is kept but not forced.
        public CodeMode Mode { get; set; }
        // 0 (not set) lets the smallest version that fits be chosen.
        public int Version { get; set; }
        public ErrorCorrectionLevel ErrorCorrectionLevel { get; set; } = ErrorCorrectionLevel.M;
    }

    public class PDF417Settings
    {
        public Telerik.Web.UI.Barcode.PDF417ClassLibrary.EncodingMode EncodingMode { get; set; }
    }

    public class RadBarcode
    {
        public BarcodeType Type { get; set; }
        public BarcodeOutputType OutputType { get; set; }
        public string Text { get; set; }
        public QRCodeSettings QRCodeSettings { get; } = new QRCodeSettings();
        public PDF417Settings PDF417Settings { get; } = new PDF417Settings();

        // Returns null when the text does not fit the requested QR version.
        public Image GetImage()
        {
            if (Type != BarcodeType.QRCode)
                throw new NotSupportedException("Barcode type " + (int)Type + " is not supported by this stand-in.");

            QRCodeGenerator.ECCLevel ecc;
            switch (QRCodeSettings.ErrorCorrectionLevel)
            {
                case ErrorCorrectionLevel.L: ecc = QRCodeGenerator.ECCLevel.L; break;
                case ErrorCorrectionLevel.Q: ecc = QRCodeGenerator.ECCLevel.Q; break;
                case ErrorCorrectionLevel.H: ecc = QRCodeGenerator.ECCLevel.H; break;
                default: ecc = QRCodeGenerator.ECCLevel.M; break;
            }

            QRCodeData data;
            try
            {
                using (QRCodeGenerator generator = new QRCodeGenerator())
                    data = generator.CreateQrCode(Text ?? "", ecc, false, false, QRCodeGenerator.EciMode.Default, QRCodeSettings.Version > 0 ? QRCodeSettings.Version : -1);
            }
            catch (DataTooLongException)
            {
                return null;
            }

            // Drawn as PNG by QRCoder itself: drawing through libgdiplus misplaces modules under Mono.
            using (data)
                return Image.FromStream(new MemoryStream(new PngByteQRCode(data).GetGraphic(QRCodeSettings.DotSize > 0 ? QRCodeSettings.DotSize : 4)));
        }
    }
}
