// Stand-in for the hotel PMS API (the WCF service behind 006's SmartTermModel.HostWS.ApiServiceClient,
// asked by AHost); that server is not in this repo. A plain HttpListener on 127.0.0.1 that answers the
// two operations AHost calls, TestConnection and GetVehiclePlate, as SOAP 1.2 with WS-Addressing
// (AHost's WSHttpBinding without security). It decides on its own data: the text file named by
// HOSTPMS_DATA, read at start, one fact a line:
//   Ligacao <connectionName> <apiKey>                                        a connection the API accepts
//   Reserva <número> <estado> <checkin yyyy-MM-dd> <checkout yyyy-MM-dd> <parque 0|1> <matrícula>
// A plate is looked up upper-cased, without '-' or spaces; the hotel date is today.
// Usage: mono HostPms.exe <port>   (URL http://127.0.0.1:<port>/ApiService.svc)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace HostPms
{
    public static class Program
    {
        static readonly XNamespace S = "http://www.w3.org/2003/05/soap-envelope", A = "http://www.w3.org/2005/08/addressing",
            T = "http://tempuri.org/", M = "http://schemas.datacontract.org/2004/07/Host10.Interfaces.Api.Models",
            I = "http://www.w3.org/2001/XMLSchema-instance";
        static List<string[]> facts;

        public static void Main(string[] args)
        {
            facts = File.ReadAllLines(Environment.GetEnvironmentVariable("HOSTPMS_DATA"))
                .Select(l => l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)).Where(f => f.Length > 0 && !f[0].StartsWith("#")).ToList();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("HostPms listening on http://127.0.0.1:" + args[0] + "/");
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
            }
        }

        static string Plate(string s) => (s ?? "").Replace("-", "").Replace(" ", "").ToUpperInvariant();
        static DateTime Day(string s) => DateTime.ParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        static string Xml(DateTime d) => XmlConvert.ToString(d, XmlDateTimeSerializationMode.Unspecified);

        static void Serve(HttpListenerContext ctx)
        {
            XElement body;
            int status = 200;
            XDocument rq = XDocument.Load(ctx.Request.InputStream);
            XElement op = rq.Root.Element(S + "Body").Elements().First();
            Func<string, string> arg = n => (string)op.Element(T + n);
            bool ligado = facts.Any(f => f[0] == "Ligacao" && f.Length == 3 && f[1] == arg("connectionName") && f[2] == arg("apiKey"));
            if (op.Name == T + "TestConnection")
                body = new XElement(T + "TestConnectionResponse", new XElement(T + "TestConnectionResult", new XAttribute(XNamespace.Xmlns + "a", M),
                    new XElement(M + "Message", ligado ? "OK" : "Ligação ou chave inválida: " + arg("connectionName")),
                    new XElement(M + "Success", ligado)));
            else if (op.Name == T + "GetVehiclePlate" && ligado)
                body = new XElement(T + "GetVehiclePlateResponse", new XElement(T + "GetVehiclePlateResult", new XAttribute(XNamespace.Xmlns + "a", M),
                    facts.Where(f => f[0] == "Reserva" && f.Length == 7 && Plate(f[6]) == Plate(arg("plateNumber"))).Select(f =>
                        new XElement(M + "VehiclePlate",
                            new XElement(M + "CheckinDate", Xml(Day(f[3]))),
                            new XElement(M + "CheckoutDate", Xml(Day(f[4]))),
                            new XElement(M + "EffectiveDate", Xml(DateTime.Today)),
                            new XElement(M + "ExistsInCardex", true),
                            new XElement(M + "HasParking", f[5] == "1"),
                            new XElement(M + "LicensePlate", f[6]),
                            new XElement(M + "ReservationNumber", f[1]),
                            new XElement(M + "ReservationStatus", int.Parse(f[2]))))));
            else
            {
                status = 500;
                body = new XElement(S + "Fault", new XElement(S + "Code", new XElement(S + "Value", "s:Receiver")),
                    new XElement(S + "Reason", new XElement(S + "Text", new XAttribute(XNamespace.Xml + "lang", "pt-PT"), ligado ? "Operação não suportada: " + op.Name.LocalName : "Ligação ou chave inválida")));
            }
            string action = status == 200 ? "http://tempuri.org/IApiService/" + op.Name.LocalName + "Response" : "http://www.w3.org/2005/08/addressing/soap/fault";
            var rs = new XDocument(new XElement(S + "Envelope", new XAttribute(XNamespace.Xmlns + "s", S), new XAttribute(XNamespace.Xmlns + "i", I),
                new XElement(S + "Header",
                    new XElement(A + "Action", new XAttribute(S + "mustUnderstand", "1"), action),
                    new XElement(A + "RelatesTo", (string)rq.Root.Element(S + "Header")?.Element(A + "MessageID"))),
                new XElement(S + "Body", body)));
            byte[] b = Encoding.UTF8.GetBytes(rs.ToString(SaveOptions.DisableFormatting));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/soap+xml; charset=utf-8";
            ctx.Response.ContentLength64 = b.Length;
            ctx.Response.OutputStream.Write(b, 0, b.Length);
            ctx.Response.Close();
        }
    }
}
