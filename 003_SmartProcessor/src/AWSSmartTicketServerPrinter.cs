/*
 * Keeps a first-in, first-out queue per GUID for printer, terminal and customer-display commands,
 * and also issues and checks tokens and writes a file log. Producers call a Set method to add an
 * item to a GUID's queue. Consumers poll the matching Get method, which removes one item at a time
 * or returns null when nothing is waiting. The three static dictionaries are shared across the
 * process, and each is locked on itself, so the three kinds of traffic never block each other.
 * IsTokenValid checks a token by rebuilding it through GenerateToken, which in turn uses
 * GetHashedPassword.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Runtime;
using System.IO;
using System.Linq;



namespace SmartProcessor
{



    public class AWSSmartTicketServerPrinter
    {

        /// <summary>
        /// Maps a GUID to its pending printer commands. A queue is created on the first Set for
        /// that GUID and is never removed, so a drained queue stays behind as an empty entry.
        /// </summary>
        public static Dictionary<String, Queue<String>> dicComandosPrinter = new Dictionary<String, Queue<String>>();

        public static Dictionary<String, Queue<String>> dicComandosTerm = new Dictionary<String, Queue<String>>();

        public static Dictionary<String, Queue<ACustomerDisplay>> dicComandosCustomerDisplay = new Dictionary<String, Queue<ACustomerDisplay>>();


        /// <summary>
        /// Returns null for an unknown GUID and for an empty queue alike, so callers cannot tell
        /// the two apart. Each call removes at most one command, the oldest.
        /// </summary>
        public static string GetCommandPrinter(String strGUID)
        {
            String strCommand = null;
            lock (AWSSmartTicketServerPrinter.dicComandosPrinter)
            {
                if (!dicComandosPrinter.ContainsKey(strGUID) || dicComandosPrinter[strGUID].Count <= 0)
                    return null;
                strCommand = dicComandosPrinter[strGUID].Dequeue();
            }
            return strCommand;

        }

        /// <summary>
        /// Doing the ContainsKey check and the Add under the same lock stops two threads from both
        /// trying to create the queue for one GUID.
        /// </summary>
        public static void SetCommandPrinter(String strGUID, string strJSONData)
        {


            lock (AWSSmartTicketServerPrinter.dicComandosPrinter)
            {
                if (!AWSSmartTicketServerPrinter.dicComandosPrinter.ContainsKey(strGUID))
                    dicComandosPrinter.Add(strGUID, new Queue<string>());

                dicComandosPrinter[strGUID].Enqueue(strJSONData);
                
            }
        }

        /// <summary>
        /// Works like GetCommandPrinter, but on the terminal queues.
        /// </summary>
        public static string GetCommandTerm(String strGUID)
        {
            String strCommand = null;
            lock (AWSSmartTicketServerPrinter.dicComandosTerm)
            {
                if (!dicComandosTerm.ContainsKey(strGUID) || dicComandosTerm[strGUID].Count <= 0)
                    return null;
                strCommand = dicComandosTerm[strGUID].Dequeue();
            }
            return strCommand;


        }

        public static void SetCommandTerm(String strGUID, string strJSONData)
        {


            lock (AWSSmartTicketServerPrinter.dicComandosTerm)
            {
                if (!AWSSmartTicketServerPrinter.dicComandosTerm.ContainsKey(strGUID))
                    dicComandosTerm.Add(strGUID, new Queue<string>());

                dicComandosTerm[strGUID].Enqueue(strJSONData);
            }
        }


        public static ACustomerDisplay GetCommandCustomerDisplay(String strGUID)
        {
            ACustomerDisplay strCommand = null;
            lock (AWSSmartTicketServerPrinter.dicComandosCustomerDisplay)
            {
                if (!dicComandosCustomerDisplay.ContainsKey(strGUID) || dicComandosCustomerDisplay[strGUID].Count <= 0)
                    return null;
                ASmartProcessorObjects.WriteErrorInLog("GetCommandCustomerDisplay: " + strGUID);
                strCommand = dicComandosCustomerDisplay[strGUID].Dequeue();
            }
            return strCommand;


        }

        /// <summary>
        /// ob is read for the log line before the lock is taken, so a null ob throws and nothing is
        /// queued.
        /// </summary>
        public static void SetCommandCustomerDisplay(String strGUID, ACustomerDisplay ob)
        {
            ASmartProcessorObjects.WriteErrorInLog("SetCommandCustomerDisplay: " + strGUID + " | " + ob.strLinha1 + " | " + ob.strLinha2);
            lock (AWSSmartTicketServerPrinter.dicComandosCustomerDisplay)
            {
                if (!AWSSmartTicketServerPrinter.dicComandosCustomerDisplay.ContainsKey(strGUID))
                    dicComandosCustomerDisplay.Add(strGUID, new Queue<ACustomerDisplay>());

                dicComandosCustomerDisplay[strGUID].Enqueue(ob);
            }
        }

        //Generate Key
        private static readonly string _alg = "HmacSHA256";
        private static readonly string _salt = "<SALT_PLACEHOLDER>"; //hardcoded salt key
        private static readonly int _expirationMinutes = 10;

        /// <summary>
        /// Returns null unless username equals the fixed service name and password matches,
        /// ignoring case, that name followed by today's UTC date as yyyyMMdd, reversed character by
        /// character. The accepted password therefore changes at UTC midnight.
        /// </summary>
        public static string GenerateToken(string username, string password, long ticks)
        {
            string strPass = new string(("SmartTicketWS" + DateTime.UtcNow.ToString("yyyyMMdd")).Reverse().ToArray());

            if (username != "SmartTicketWS" || !password.ToLower().Equals(strPass, StringComparison.InvariantCultureIgnoreCase))
                return null;

            // The signed message is "username:ticks". For example, ticks 638000000000000000 give
            // "SmartTicketWS:638000000000000000".
            string hash = string.Join(":", new string[] { username, ticks.ToString() });
            string passHash = "";
            string passHashStep2 = "";

            using (HMAC hmac = HMAC.Create(_alg))
            {
                // Hash the key.
                hmac.Key = Encoding.UTF8.GetBytes(GetHashedPassword(strPass));
                // The HMAC key is the UTF-8 bytes of the Base64 text that GetHashedPassword
                // returns, not the raw hash bytes.
                hmac.ComputeHash(Encoding.UTF8.GetBytes(hash));

                passHash = Convert.ToBase64String(hmac.Hash);

                passHashStep2 = string.Join(":", new string[] { username, ticks.ToString() });
            }

            // The token is Base64 of "passHash:username:ticks". Base64 text never contains a
            // colon, so splitting the decoded token gives exactly three parts.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join(":", new string[] { passHash, passHashStep2 })));
        }

        /// <summary>
        /// Returns, as Base64, an HMAC-SHA256 of "password:salt" keyed with the salt, so the same
        /// password always gives the same string.
        /// </summary>
        public static string GetHashedPassword(string password)
        {
            string key = string.Join(":", new string[] { password, _salt });
            using (HMAC hmac = HMAC.Create(_alg))
            {
                // Hash the key.
                hmac.Key = Encoding.UTF8.GetBytes(_salt);
                hmac.ComputeHash(Encoding.UTF8.GetBytes(key));
                return Convert.ToBase64String(hmac.Hash);
            }
        }

        /// <summary>
        /// Any failure in decoding, in parsing, or in building the DateTime falls into the catch
        /// and yields false.
        /// </summary>
        public static bool IsTokenValid(string token)
        {
            bool result = false;
            try
            {

                string[] decodedParts = Encoding.UTF8.GetString(Convert.FromBase64String(token)).Split(':');
                if (decodedParts.Length == 3)
                {
                    string extractedUsername = decodedParts[1];
                    long extractedTicks = long.Parse(decodedParts[2]);
                    // The ticks become a DateTime that is compared with local DateTime.Now through
                    // Math.Abs, so ticks up to ten minutes ahead of the clock also pass.
                    DateTime extractedExpirationDate = new DateTime(extractedTicks);
                    // Check if the token is expired
                    if (Math.Abs((DateTime.Now - extractedExpirationDate).TotalMinutes) <= _expirationMinutes && extractedUsername == "SmartTicketWS")
                    {
                        // Regenerate hash using the same token ticks and return if both are equal or not
                        string strPass2 = new string(("SmartTicketWS" + DateTime.UtcNow.ToString("yyyyMMdd")).Reverse().ToArray());
                        // The password is rebuilt from the current UTC date, so a token issued
                        // before UTC midnight no longer matches after it, even inside the
                        // ten-minute window.
                        string passHash = GenerateToken(extractedUsername, strPass2, extractedTicks);
                        result = token == passHash;
                    }
                }
            }
            catch
            {
                //Invalid token
            }
            return result;
        }

        /// <summary>
        /// Sends the text to Trace listeners and appends a timestamped line to a daily file. Write
        /// failures are swallowed, and the input is returned unchanged so the call can wrap a value
        /// inline.
        /// </summary>
        public static string WriteErrorLog(string strText)
        {
            if (!Directory.Exists("C:\\Windows\\Temp\\SmartTicketWSPrinter"))
                Directory.CreateDirectory("C:\\Windows\\Temp\\SmartTicketWSPrinter");

            Trace.WriteLine(strText);

            // Naming the file from the local date gives one file per calendar day, named
            // year_month_day.log.
            String strFile = "C:\\Windows\\Temp\\SmartTicketWSPrinter\\" + DateTime.Now.ToString("yyyy_MM_dd") + ".log";

            try
            {
                StreamWriter streamWriter = new StreamWriter(strFile, true);
                streamWriter.WriteLine(DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " : " + strText);
                streamWriter.Flush();
                streamWriter.Close();
            }
            catch (Exception)
            {
            }

            return strText;
        }
    }
}
