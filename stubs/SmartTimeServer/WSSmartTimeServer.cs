// Stand-in for the time-and-attendance server (wssmarttimeserver.asmx) that 006's access rules ask
// through SmartTermModel.WSSmartTimeServer.WSSmartTimeServer; that server is not in this repo. Only
// the operations the client calls. It decides on its own data: the text file named by
// SMARTTIMESERVER_DATA, read at start, one fact a line (days Monday=1 … Sunday=7):
//   Plano <IDPlanoHorarios> <Linha> <DiaInicial>-<DiaFinal> <HH:mm>-<HH:mm>   access window of a schedule line (last minute included)
//   Feriado <IDMunicipio> <yyyy-MM-dd>                                      municipal holiday: no schedule access
//   Ausencia <IDFuncionario> <yyyy-MM-dd> <yyyy-MM-dd>                      absence, both days included
//   Entrada <IDEntidade> <IDFuncionario> <HH:mm>                            start of work; a punch after it is late
// Served by stubs/AspNetHost.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace SmartTimeServer
{
    [XmlType(Namespace = "http://tempuri.org/")]
    public class Token
    {
        public string strToken { get; set; }
    }

    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(Name = "WSSmartTimeServerSoap")]
    public class WSSmartTimeServer : WebService
    {
        static readonly HashSet<string> tokens = new HashSet<string>();
        static readonly List<string[]> facts = File.ReadAllLines(Environment.GetEnvironmentVariable("SMARTTIMESERVER_DATA"))
            .Select(l => l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)).Where(f => f.Length > 0 && !f[0].StartsWith("#")).ToList();

        static IEnumerable<string[]> Facts(string kind, params object[] keys) =>
            facts.Where(f => f[0] == kind && f.Length > keys.Length && keys.Select((k, i) => f[i + 1] == k.ToString()).All(b => b));

        static DateTime Day(string s) => DateTime.ParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        static TimeSpan Time(string s) => TimeSpan.ParseExact(s, @"hh\:mm", CultureInfo.InvariantCulture);
        static int Weekday(DateTime d) => d.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)d.DayOfWeek;

        static void Check(string strToken)
        {
            lock (tokens)
                if (strToken == null || !tokens.Contains(strToken))
                    throw new SoapException("Token inválido", SoapException.ServerFaultCode);
        }

        /// <summary>The daily password is "SmartTimeWS" + UTC yyyyMMdd, reversed; otherwise an empty token.</summary>
        [WebMethod]
        public Token GetToken(string strUser, string strPassword)
        {
            if (strUser != "SmartTimeWS" || strPassword != new string(("SmartTimeWS" + DateTime.UtcNow.ToString("yyyyMMdd")).Reverse().ToArray()))
                return new Token { strToken = "" };
            string strToken = Guid.NewGuid().ToString("N");
            lock (tokens)
                tokens.Add(strToken);
            return new Token { strToken = strToken };
        }

        /// <summary>True when now lies in a window of the employee's schedule line and is no holiday of the municipality.</summary>
        [WebMethod]
        public bool ValidarAcessosPorHorario(string strToken, int nIDFuncionario, int nIDMunicipio, int nPlanosHorariosLinha, int nIDPlanoHorarios)
        {
            Check(strToken);
            DateTime dtAgora = DateTime.Now;
            if (Facts("Feriado", nIDMunicipio).Any(f => Day(f[2]) == dtAgora.Date))
                return false;
            return Facts("Plano", nIDPlanoHorarios, nPlanosHorariosLinha).Any(f =>
            {
                string[] d = f[3].Split('-'), h = f[4].Split('-');
                return Weekday(dtAgora) >= int.Parse(d[0]) && Weekday(dtAgora) <= int.Parse(d[1])
                    && dtAgora.TimeOfDay >= Time(h[0]) && dtAgora.TimeOfDay < Time(h[1]).Add(TimeSpan.FromMinutes(1));
            });
        }

        /// <summary>False while the employee has an absence today.</summary>
        [WebMethod]
        public bool ValidarAcessosAusencias(string strToken, int nIDFuncionario)
        {
            Check(strToken);
            return !Facts("Ausencia", nIDFuncionario).Any(f => Day(f[2]) <= DateTime.Today && DateTime.Today <= Day(f[3]));
        }

        /// <summary>True when now is past the employee's start of work.</summary>
        [WebMethod]
        public bool IsFuncionarioAtrasado(string strToken, int nIDEntidade, int nIDFuncionario)
        {
            Check(strToken);
            return Facts("Entrada", nIDEntidade, nIDFuncionario).Any(f => DateTime.Now.TimeOfDay > Time(f[3]));
        }
    }
}
