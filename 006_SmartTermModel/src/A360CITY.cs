using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;

namespace SmartTermModel
{
    /// <summary>
    /// 360City integration: a tag that no employee holds is asked of the 360City service.
    /// </summary>
    public class A360CITY
    {
        /// <summary>
        /// strParametros is "url=...": the tag (hexadecimal) and the terminal's serial number are
        /// posted there, and the answer {"success":bool,"message":string} decides. On true, r
        /// gains the open commands (the terminal in EnderecoAlternativo first, then this one) and
        /// the access is logged.
        /// </summary>
        public static bool Processar(SqlConnection myConn, string strTag, string strParametros, ATerminal obTerminal, ref AResultadoAcesso r)
        {
            string strUrl = strParametros.Split(';')[0].Replace("url=", "") + "?strID=" + Uri.EscapeDataString(obTerminal.NumeroSerie ?? "") + "&Tag=" + Uri.EscapeDataString(strTag);
            JObject obResponse;
            using (var client = new HttpClient())
            {
                HttpResponseMessage response = client.PostAsync(new Uri(strUrl), new StringContent("", Encoding.UTF8, "application/json")).Result;
                if (!response.IsSuccessStatusCode)
                    throw new Exception(response.ReasonPhrase);
                obResponse = JObject.Parse(response.Content.ReadAsStringAsync().Result);
            }

            if (obResponse.Value<bool?>("success") != true)
            {
                r.listMensagens.Add($"A360CITY: Acesso negado à tag :{strTag}");
                r.listMensagens.Add($"A360CITY: message={obResponse.Value<string>("message")}");
                return false;
            }

            string strEnderecoAlternativo = obTerminal.EnderecoAlternativo ?? "";
            if (strEnderecoAlternativo != "")
            {
                List<ATerminal> listTerminais;
                if (int.TryParse(strEnderecoAlternativo, out int nIDTerminal))
                    listTerminais = ABraredexTime.GetTerminais(myConn, "WHERE IDTerminal=" + nIDTerminal);
                else
                    listTerminais = ABraredexTime.GetTerminais(myConn, "WHERE Endereco='" + strEnderecoAlternativo.Replace("'", "''") + "'");
                if (listTerminais.Count > 0)
                    r.listTerminais.Add(new ATerminalComando { term = listTerminais[0], cmd = Comandos.AcessoPermitido });
            }
            r.listTerminais.Add(new ATerminalComando { term = obTerminal, cmd = Comandos.AcessoPermitido });
            r.listMensagens.Add($"A360CITY: Acesso permitido à tag :{strTag}");
            ABraredexTime.InsertTerminaisMarcacoesAcessos(myConn, DateTime.Now, obTerminal.IDTerminal.GetValueOrDefault(0), strTag, "");
            return true;
        }
    }
}
