/*
 * Checks SmartProcessor helpers in process: the invoice QR code text decoded back from its PNG,
 * ARGPD encryption round trips, and AWSSmartTicketServerPrinter's tokens and per-device command
 * queues.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using SmartProcessor;
using Xunit;
using static SmartProcessor.AProcessarDocumentos;

namespace SmartSuite.Tests
{
    public class SmartProcessorTests
    {
        [Fact]
        public void SaftQrCodeOfAnInvoiceReadsBackAsTheAtFields()
        {
            // An empty client NIF comes out as B:999999990, and the comma string "2,30" as N:2.30.
            var doc = new AImprimirDocumento { strNIFEntidade = "500000000", strNIFCliente = "", strIDDocumento = "FT A/7", dtDataHora = new DateTime(2024, 1, 15, 10, 30, 0), strValorIva = "2,30", strValorTotal = "12,30", strSaft = "Xy7Qk2Lm" };
            // One normal rate with base 10 and VAT 2.3, decoded as I7:10.00 and I8:2.30 after
            // I1:PT.
            var taxas = new List<TaxaIncidencia> { new TaxaIncidencia { eTipoTaxa = ASAFT_QRCODE.TipoTaxa.NOR, dTaxa = 23, dIncidencia = 10m, dIva = 2.3m } };

            // Returns PNG bytes; Q holds only the first four characters of strSaft.
            byte[] png = ASAFT_QRCODE.GetBarCodeFaturacao(doc, "ABCD1234-7", "PT", "PT", taxas);
            using (var bmp = new Bitmap(new MemoryStream(png)))
                Assert.Equal("A:500000000*B:999999990*C:PT*D:FT*E:N*F:20240115*G:FT A/7*H:ABCD1234-7*I1:PT*I7:10.00*I8:2.30*N:2.30*O:12.30*Q:Xy7Q*R:2726",
                    new ZXing.BarcodeReader().Decode(bmp).Text);
            // A client country outside ISO 3166 stops the code instead of printing a wrong one.
            Assert.Throws<InvalidOperationException>(() => ASAFT_QRCODE.GetBarCodeFaturacao(doc, "ABCD1234-7", "XX", "PT", taxas));
        }

        [Fact]
        public void PersonalDataRoundTripsThroughArgpdWhenOn()
        {
            // Accents, comma and digits test that the round trip keeps every character.
            const string strNome = "João Simões, 912 345 678";
            // bRPGD is static, so it is put back in finally for other tests.
            ARGPD.bRPGD = true;
            try
            {
                string strCifra = ARGPD.Encrypt(strNome);
                Assert.NotEqual(strNome, strCifra);
                Assert.Equal(strNome, ARGPD.Decrypt(strCifra));
            }
            finally { ARGPD.bRPGD = false; }
            // With the flag off, Encrypt returns its input unchanged.
            Assert.Equal(strNome, ARGPD.Encrypt(strNome));
        }

        [Fact]
        public void PrinterRelayTokenHoldsOnlyForTheDaysPasswordAndItsOwnTicks()
        {
            // The password is "SmartTicketWS" plus today's UTC date as yyyyMMdd, reversed
            // character by character.
            string strPass = new string(("SmartTicketWS" + DateTime.UtcNow.ToString("yyyyMMdd")).Reverse().ToArray());
            long nTicks = DateTime.Now.Ticks;
            string strToken = AWSSmartTicketServerPrinter.GenerateToken("SmartTicketWS", strPass, nTicks);
            Assert.True(AWSSmartTicketServerPrinter.IsTokenValid(strToken));

            Assert.Null(AWSSmartTicketServerPrinter.GenerateToken("SmartTicketWS", "wrong", nTicks));
            string[] parts = Encoding.UTF8.GetString(Convert.FromBase64String(strToken)).Split(':');
            // The token is base64 of colon-separated text; changing the ticks by one fails, so the
            // first part is bound to them.
            Assert.False(AWSSmartTicketServerPrinter.IsTokenValid(Convert.ToBase64String(Encoding.UTF8.GetBytes(parts[0] + ":SmartTicketWS:" + (nTicks + 1)))));
            // A token 11 minutes old is rejected.
            Assert.False(AWSSmartTicketServerPrinter.IsTokenValid(AWSSmartTicketServerPrinter.GenerateToken("SmartTicketWS", strPass, DateTime.Now.AddMinutes(-11).Ticks)));
            Assert.False(AWSSmartTicketServerPrinter.IsTokenValid("not a token"));
        }

        [Fact]
        public void PrinterRelayQueuesAreFirstInFirstOutPerDevice()
        {
            string strGUID = Guid.NewGuid().ToString(), strOutro = Guid.NewGuid().ToString();
            // An unknown device has an empty queue, read as null.
            Assert.Null(AWSSmartTicketServerPrinter.GetCommandPrinter(strGUID));

            AWSSmartTicketServerPrinter.SetCommandPrinter(strGUID, "1");
            AWSSmartTicketServerPrinter.SetCommandPrinter(strOutro, "x");
            AWSSmartTicketServerPrinter.SetCommandPrinter(strGUID, "2");
            AWSSmartTicketServerPrinter.SetCommandTerm(strGUID, "t");
            // Commands come back in the order set, and the other device's and the terminal queue
            // are kept apart.
            Assert.Equal("1", AWSSmartTicketServerPrinter.GetCommandPrinter(strGUID));
            Assert.Equal("2", AWSSmartTicketServerPrinter.GetCommandPrinter(strGUID));
            Assert.Null(AWSSmartTicketServerPrinter.GetCommandPrinter(strGUID));
            Assert.Equal("x", AWSSmartTicketServerPrinter.GetCommandPrinter(strOutro));
            Assert.Equal("t", AWSSmartTicketServerPrinter.GetCommandTerm(strGUID));
            // Reading removes the command, so a second read is null.
            Assert.Null(AWSSmartTicketServerPrinter.GetCommandTerm(strGUID));
        }
    }
}
