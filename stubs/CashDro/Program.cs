// Stand-in for the CashDro cash machine's HTTP interface (/Cashdro3WS/index.php) that 003's
// APos.SetCashDro_StartPaymentOperation calls; no machine can be had. Only the operations that
// call makes: startOperation (opens an operation of the given type, posid, posuser and the
// amount in cents from the parameters JSON; answers {"code":1,"data":"<operationId>"}) and
// acknowledgeOperationId (the machine then carries the operation out). Every request must carry
// the user and password the machine was started with. Its operations are kept in memory and
// written to CASHDRO_DATA/operations.txt (default <temp>/CashDro), one a line, tab-separated:
// operationId, type, posid, posuser, amount in cents, state (started, acknowledged).
// Usage: mono CashDro.exe <port> <user> <password>
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;

namespace CashDro
{
    public static class Program
    {
        class Operation { public int Id; public string Type, PosId, PosUser, State; public long Amount; }

        static readonly List<Operation> operations = new List<Operation>();
        static readonly JavaScriptSerializer json = new JavaScriptSerializer();

        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            string user = args[1], password = args[2];
            string dir = Environment.GetEnvironmentVariable("CASHDRO_DATA") ?? Path.Combine(Path.GetTempPath(), "CashDro");
            Directory.CreateDirectory(dir);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("CashDro listening on http://127.0.0.1:" + port + "/");
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                int status = 200;
                string answer;
                if (ctx.Request.Url.AbsolutePath != "/Cashdro3WS/index.php")
                {
                    status = 404;
                    answer = "Not found";
                }
                else
                    answer = json.Serialize(Answer(HttpUtility.ParseQueryString(ctx.Request.Url.Query), user, password));
                lock (operations)
                    File.WriteAllLines(Path.Combine(dir, "operations.txt"), operations.Select(o => string.Join("\t", o.Id, o.Type, o.PosId, o.PosUser, o.Amount, o.State)));
                byte[] body = Encoding.UTF8.GetBytes(answer);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.ContentLength64 = body.Length;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
        }

        static object Answer(NameValueCollection q, string user, string password)
        {
            if (q["name"] != user || q["password"] != password)
                return new { code = -1, data = "Invalid user or password" };
            lock (operations)
            {
                switch (q["operation"])
                {
                    case "startOperation":
                        long amount;
                        var p = q["parameters"] == null ? null : json.DeserializeObject(q["parameters"]) as Dictionary<string, object>;
                        if (string.IsNullOrEmpty(q["type"]) || p == null || !p.ContainsKey("amount") || !long.TryParse(Convert.ToString(p["amount"]), out amount) || amount <= 0)
                            return new { code = -3, data = "Invalid type or amount" };
                        var o = new Operation { Id = operations.Count + 1, Type = q["type"], PosId = q["posid"] ?? "", PosUser = q["posuser"] ?? "", Amount = amount, State = "started" };
                        operations.Add(o);
                        return new { code = 1, data = o.Id.ToString() };
                    case "acknowledgeOperationId":
                        Operation op = operations.FirstOrDefault(x => x.Id.ToString() == q["operationId"]);
                        if (op == null || op.State != "started")
                            return new { code = -2, data = "Operation not found or already acknowledged" };
                        op.State = "acknowledged";
                        return new { code = 1, data = "" };
                    default:
                        return new { code = 0, data = "Unknown operation " + q["operation"] };
                }
            }
        }
    }
}
