// Stand-in for the ASP.NET web server that would host 007 (IIS, or xsp4, which crashes at start on
// this Mono): it does the host's part only. An HttpListener on 127.0.0.1 hands each request to
// ASP.NET through ApplicationHost.CreateApplicationHost and a SimpleWorkerRequest.
// Usage: mono AspNetHost.exe <port> <physical dir of the web app>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace AspNetHost
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            string dir = Path.GetFullPath(args[1]);
            // The application domain loads this host type from the app's bin/.
            string self = typeof(Program).Assembly.Location;
            Directory.CreateDirectory(Path.Combine(dir, "bin"));
            File.Copy(self, Path.Combine(dir, "bin", Path.GetFileName(self)), true);
            Host host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", dir);

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Listening on http://127.0.0.1:" + port + "/");
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Serve(host, port, ctx));
            }
        }

        static void Serve(Host host, int port, HttpListenerContext ctx)
        {
            try
            {
                HttpListenerRequest rq = ctx.Request;
                List<string> headers = new List<string>();
                foreach (string name in rq.Headers.AllKeys)
                {
                    headers.Add(name);
                    headers.Add(rq.Headers[name]);
                }
                MemoryStream body = new MemoryStream();
                rq.InputStream.CopyTo(body);
                string path = rq.Url.AbsolutePath.TrimStart('/');
                string query = rq.Url.Query.TrimStart('?');

                int status;
                string[] outHeaders;
                byte[] outBody = host.Process(rq.HttpMethod, path, query, headers.ToArray(), body.ToArray(), port, out status, out outHeaders);

                HttpListenerResponse rs = ctx.Response;
                rs.StatusCode = status;
                // A header name sent more than once keeps only its last value here, because the
                // indexer replaces it, whereas IIS sends each one (several Set-Cookie headers, for
                // one).
                for (int i = 0; i < outHeaders.Length; i += 2)
                {
                    if (string.Equals(outHeaders[i], "Content-Length", StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (string.Equals(outHeaders[i], "Content-Type", StringComparison.OrdinalIgnoreCase))
                        rs.ContentType = outHeaders[i + 1];
                    else
                        rs.Headers[outHeaders[i]] = outHeaders[i + 1];
                }
                rs.ContentLength64 = outBody.Length;
                rs.OutputStream.Write(outBody, 0, outBody.Length);
                rs.Close();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                try { ctx.Response.StatusCode = 500; ctx.Response.Close(); } catch { }
            }
        }
    }

    // Lives in the ASP.NET application domain; called across domains with plain values.
    public class Host : MarshalByRefObject
    {
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public byte[] Process(string verb, string page, string query, string[] headers, byte[] body, int port, out int status, out string[] outHeaders)
        {
            Request wr = new Request(verb, page, query, headers, body, port);
            HttpRuntime.ProcessRequest(wr);
            wr.Done.WaitOne();
            status = wr.Status;
            outHeaders = wr.OutHeaders.ToArray();
            return wr.Output.ToArray();
        }
    }

    public class Request : SimpleWorkerRequest
    {
        readonly string verb;
        readonly string[] headers;
        readonly byte[] body;
        readonly int port;
        readonly string page;
        public readonly ManualResetEvent Done = new ManualResetEvent(false);
        public readonly MemoryStream Output = new MemoryStream();
        public readonly List<string> OutHeaders = new List<string>();
        public int Status = 200;

        public Request(string verb, string page, string query, string[] headers, byte[] body, int port)
            : base(page, query, TextWriter.Null)
        {
            this.verb = verb;
            this.headers = headers;
            this.body = body;
            this.port = port;
            this.page = page;
        }

        // The whole path names the file (SimpleWorkerRequest alone takes what follows the first
        // folder as path info, so pages in sub-folders could not be served).
        public override string GetUriPath() { return HttpRuntime.AppDomainAppVirtualPath.TrimEnd('/') + "/" + page; }
        public override string GetFilePath() { return GetUriPath(); }
        /// <summary>
        /// Path info is always empty, so a URL such as Service.asmx/Method maps to a file with that
        /// whole name, unlike IIS, which passes the part after .asmx to the handler as path info.
        /// </summary>
        public override string GetPathInfo() { return ""; }
        public override string GetFilePathTranslated() { return Path.Combine(HttpRuntime.AppDomainAppPath, page.Replace('/', Path.DirectorySeparatorChar)); }

        string Header(string name)
        {
            for (int i = 0; i < headers.Length; i += 2)
                if (string.Equals(headers[i], name, StringComparison.OrdinalIgnoreCase))
                    return headers[i + 1];
            return null;
        }

        public override string GetHttpVerbName() { return verb; }
        public override int GetLocalPort() { return port; }
        public override string GetKnownRequestHeader(int index) { return Header(GetKnownRequestHeaderName(index)); }
        public override string GetUnknownRequestHeader(string name) { return Header(name); }

        public override string[][] GetUnknownRequestHeaders()
        {
            List<string[]> list = new List<string[]>();
            for (int i = 0; i < headers.Length; i += 2)
                if (GetKnownRequestHeaderIndex(headers[i]) < 0)
                    list.Add(new[] { headers[i], headers[i + 1] });
            return list.ToArray();
        }

        public override byte[] GetPreloadedEntityBody() { return body; }
        public override int GetPreloadedEntityBodyLength() { return body.Length; }
        public override int GetTotalEntityBodyLength() { return body.Length; }
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }
        public override int ReadEntityBody(byte[] buffer, int size) { return 0; }

        /// <summary>
        /// The status description is dropped, so the listener sends its own default reason phrase
        /// for the code.
        /// </summary>
        public override void SendStatus(int statusCode, string statusDescription) { Status = statusCode; }
        public override void SendKnownResponseHeader(int index, string value) { OutHeaders.Add(GetKnownResponseHeaderName(index)); OutHeaders.Add(value); }
        public override void SendUnknownResponseHeader(string name, string value) { OutHeaders.Add(name); OutHeaders.Add(value); }
        public override void SendResponseFromMemory(byte[] data, int length) { Output.Write(data, 0, length); }

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (FileStream fs = File.OpenRead(filename))
            {
                fs.Seek(offset, SeekOrigin.Begin);
                byte[] buf = new byte[length < 0 ? fs.Length - offset : length];
                int n = fs.Read(buf, 0, buf.Length);
                Output.Write(buf, 0, n);
            }
        }

        /// <summary>
        /// Nothing is sent on flush: the response stays in Output and goes out only after
        /// EndOfRequest, while IIS can send flushed parts early.
        /// </summary>
        public override void FlushResponse(bool finalFlush) { }
        public override void EndOfRequest() { Done.Set(); }
    }
}
