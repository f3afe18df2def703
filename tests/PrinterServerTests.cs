using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Services;
using System.Web.Services.Protocols;
using SmartProcessor;
using Xunit;

namespace SmartSuite.Tests
{
    /// <summary>007 served by stubs/AspNetHost on a free 127.0.0.1 port for the tests of the class.</summary>
    public sealed class PrinterServerHost : IDisposable
    {
        public readonly string Url;
        /// <summary>
        /// The working directory is the temp folder, and the service folder is passed quoted so a
        /// path with spaces stays one argument.
        /// </summary>
        readonly StandIn host = new StandIn("AspNetHost", "\"" + Path.Combine(DatabaseFixture.Root, "007_SmartTicketPrinterServer") + "\"", workingDirectory: Path.GetTempPath());

        public PrinterServerHost() { Url = "http://127.0.0.1:" + host.Port + "/WSPrinterServer.asmx"; }

        public void Dispose() => host.Dispose();
    }

    public class PrinterServerTests : IClassFixture<PrinterServerHost>
    {
        /// <summary>The suite's client plus the reads that only the devices call.</summary>
        [WebServiceBinding(Name = "WSPrinterServerSoap", Namespace = "http://tempuri.org/")]
        internal class Device : SmartProcessor.WSPrinterServer.WSPrinterServer
        {
            public Device(string url) : base(url) { }
            /// <summary>
            /// The SOAP action must match the service's method, and Invoke returns the response
            /// parts with the return value first.
            /// </summary>
            [SoapDocumentMethod("http://tempuri.org/GetCommandPrinter")]
            public string GetCommandPrinter(string strToken, string strGUID) => (string)Invoke("GetCommandPrinter", new object[] { strToken, strGUID })[0];
            [SoapDocumentMethod("http://tempuri.org/GetCommandCustomerDisplay")]
            public ACustomerDisplay GetCommandCustomerDisplay(string strToken, string strGUID) => (ACustomerDisplay)Invoke("GetCommandCustomerDisplay", new object[] { strToken, strGUID })[0];
            [SoapDocumentMethod("http://tempuri.org/GetCommandTerm")]
            public string GetCommandTerm(string strToken, string strGUID) => (string)Invoke("GetCommandTerm", new object[] { strToken, strGUID })[0];
        }

        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets a fresh GUID and therefore
        /// an empty queue.
        /// </summary>
        readonly string url, token, guid = Guid.NewGuid().ToString();
        readonly Device device;

        public PrinterServerTests(PrinterServerHost host)
        {
            url = host.Url;
            device = new Device(url);
            // The daily password, built as the suite's callers build it.
            token = device.GetToken("SmartTicketWS", new string(("SmartTicketWS" + DateTime.UtcNow.ToString("yyyyMMdd")).Reverse().ToArray()));
        }

        [Fact]
        public void PrinterCommandsComeBackInOrderThenEmpty()
        {
            device.SetCommandPrinter(token, guid, "{\"n\":1}");
            // The POS helper writes to the same queue keyed by GUID, after the command set
            // directly above.
            ASmartProcessorObjects.SendComand("", "9100", "{\"n\":2}", guid, url);
            Assert.Equal("{\"n\":1}", device.GetCommandPrinter(token, guid));
            Assert.Equal("{\"n\":2}", device.GetCommandPrinter(token, guid));
            // Once both commands have been read the queue is empty and the read returns null.
            Assert.Null(device.GetCommandPrinter(token, guid));
        }

        [Fact]
        public void CustomerDisplayFromPosComesBack()
        {
            // The two display lines go under the same GUID, and the one queued display is removed
            // when it is read.
            APos.SetMostradorCliente(new Dictionary<string, object> { ["GUID"] = guid, ["URLPrinterServer"] = url }, "Total", "12,50", true);
            ACustomerDisplay d = device.GetCommandCustomerDisplay(token, guid);
            Assert.Equal("Total", d.strLinha1);
            Assert.Equal("12,50", d.strLinha2);
            Assert.Null(device.GetCommandCustomerDisplay(token, guid));
        }

        [Fact]
        public void BadTokenAndWrongPasswordAreRefused()
        {
            // A token the service never issued is refused with a SOAP fault.
            Assert.Contains("Token inválido", Assert.Throws<SoapException>(() => device.SetCommandPrinter("bad", guid, "x")).Message);
            // The plain user name as password fails, while the reversed daily string used in the
            // constructor passes.
            Assert.Contains("Username ou password inválida", Assert.Throws<SoapException>(() => device.GetToken("SmartTicketWS", "SmartTicketWS")).Message);
        }
    }
}
