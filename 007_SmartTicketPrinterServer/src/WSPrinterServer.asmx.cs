/*
 * SOAP web service that hands out a token for a username and password, then relays command data
 * for a printer, a terminal and a customer display between clients and
 * SmartProcessor.AWSSmartTicketServerPrinter, passing the caller's GUID along. Every method except
 * GetToken first checks the token and stops with a SOAP server fault if it is rejected, so clients
 * must call GetToken before anything else. Each Set method forwards its data and returns an empty
 * string, and the matching Get method reads data back through the same static class.
 */
using System;
using System.Web;
using System.Web.Services;
using System.Net;
using System.Web.Services.Protocols;

namespace SmartTicketPrinterServer
{
    /// <summary>
    /// Descrição resumida de WSPrinterServer
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class WSPrinterServer : System.Web.Services.WebService
    {
        [WebMethod]
        public string GetToken(string strUsername, string strPassword)
        {
            // The current tick count is passed along with the credentials, so the token generator
            // also receives the time of the request.
            string strToken = SmartProcessor.AWSSmartTicketServerPrinter.GenerateToken(strUsername, strPassword, DateTime.Now.Ticks);

            // A null or empty token means the login was refused; the client receives a server
            // fault rather than an empty string.
            if (string.IsNullOrEmpty(strToken))
            {
                throw new SoapException("Username ou password inválida", SoapException.ServerFaultCode);
            }

            return strToken;
        }

        [WebMethod]
        public string GetCommandPrinter(string strToken, string strGUID)
        {
            // The token is checked before the GUID is used, so an invalid token never reaches the
            // command lookup.
            if (!SmartProcessor.AWSSmartTicketServerPrinter.IsTokenValid(strToken))
            {
                throw new SoapException("Token inválido", SoapException.ServerFaultCode);
            }

            return SmartProcessor.AWSSmartTicketServerPrinter.GetCommandPrinter(strGUID);
        }

        [WebMethod]
        public string SetCommandPrinter(string strToken, string strGUID, string strJSONData)
        {
            if (!SmartProcessor.AWSSmartTicketServerPrinter.IsTokenValid(strToken))
            {
                throw new SoapException("Token inválido", SoapException.ServerFaultCode);
            }

            SmartProcessor.AWSSmartTicketServerPrinter.SetCommandPrinter(strGUID, strJSONData);

            // An empty string signals success; failures reach the client only as SOAP faults.
            return "";
        }

        [WebMethod]
        public string GetCommandTerm(string strToken, string strGUID)
        {
            if (!SmartProcessor.AWSSmartTicketServerPrinter.IsTokenValid(strToken))
            {
                throw new SoapException("Token inválido", SoapException.ServerFaultCode);
            }

            return SmartProcessor.AWSSmartTicketServerPrinter.GetCommandTerm(strGUID);
        }

        [WebMethod]
        public string SetCommandTerm(string strToken, string strGUID, string strJSONData)
        {
            if (!SmartProcessor.AWSSmartTicketServerPrinter.IsTokenValid(strToken))
            {
                throw new SoapException("Token inválido", SoapException.ServerFaultCode);
            }

            SmartProcessor.AWSSmartTicketServerPrinter.SetCommandTerm(strGUID, strJSONData);

            return "";
        }

        [WebMethod]
        public SmartProcessor.ACustomerDisplay GetCommandCustomerDisplay(string strToken, string strGUID)
        {
            if (!SmartProcessor.AWSSmartTicketServerPrinter.IsTokenValid(strToken))
            {
                throw new SoapException("Token inválido", SoapException.ServerFaultCode);
            }

            return SmartProcessor.AWSSmartTicketServerPrinter.GetCommandCustomerDisplay(strGUID);
        }

        [WebMethod]
        public string SetCustomerDisplay(string strToken, string strGUID, string strLinha1, string strLinha2)
        {
            if (!SmartProcessor.AWSSmartTicketServerPrinter.IsTokenValid(strToken))
            {
                throw new SoapException("Token inválido", SoapException.ServerFaultCode);
            }

            // The two display lines are wrapped in one ACustomerDisplay object, which is also the
            // type GetCommandCustomerDisplay returns.
            SmartProcessor.AWSSmartTicketServerPrinter.SetCommandCustomerDisplay(strGUID, new SmartProcessor.ACustomerDisplay() 
            {
                strLinha1 = strLinha1,
                strLinha2 = strLinha2
            });


            return "";
        }
    }
}
