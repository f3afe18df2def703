/*
 * Runs a TCP listener on port 9091 on every interface and turns each connection into one print
 * job. A background thread accepts clients and hands each one to a thread-pool task. That task
 * reads the whole message, decodes it as UTF-8 JSON into an ACommandPrinter, and waits while
 * StartSTATask prints it on a new STA thread. The printer names and the ticket URL are shared
 * static fields that the print dispatch reads, so they should be set before commands arrive.
 * OnStartListener creates the listener and the accept thread; OnStopListener clears the loop flag
 * and closes the socket.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Net;

using Newtonsoft.Json;
using System.Data.SqlClient;
using System.Data;
using CrystalDecisions.Shared;
using CrystalDecisions.CrystalReports.Engine;
using System.Management;
using CommandType = SmartTermModel.CommandType;

namespace SmartProcessor
{
    public class AServicePrinter
    {
        /// <summary>
        /// Read by the accept loop on every pass; OnStopListener clears it so the loop ends once
        /// the pending accept returns or throws.
        /// </summary>
        private static bool blistening = false;


        /// <summary>
        /// Printer names are chosen per command type in StartSTATask; for documents, the command's
        /// ePrinterFormat picks between the A4 and 80mm names.
        /// </summary>
        public static string strImpressoraBilhetes = "";
        public static string strImpressoraDocumentos80mm = "";
        public static string strImpressoraDocumentosA4 = "";
        public static string strImpressoraFechoCaixa = "";
        /// <summary>
        /// Passed to both ticket and document printing, but not to cash-close printing.
        /// </summary>
        public static string strUrlSmartTicket = "";

        private static TcpListener tcpListener;
        private static Thread listenThread;

        public static void OnStartListener()
        {
            try
            {
                blistening = true;
                // The listener is only created here; ListenForClients calls Start on the new
                // thread, so a bind failure such as a port already in use is traced there and is
                // not caught here.
                tcpListener = new TcpListener(IPAddress.Any, 9091);
                listenThread = new Thread(new ThreadStart(ListenForClients));
                // Marked as a background thread so it does not keep the process alive at shutdown.
                listenThread.IsBackground = true;
                listenThread.Start();
            }
            catch (Exception e)
            {
                Trace.WriteLine("Error starting openning port:" + e.Message);
            }

        }

        public static void OnStopListener()
        {
            try
            {
                blistening = false;
                if (tcpListener != null)
                {
                    // Stop listening for new clients.
                    if (tcpListener.Server != null) tcpListener.Server.Close();
                    // Closing the socket makes a blocked AcceptTcpClient throw; the loop swallows
                    // that exception, sees blistening is false and exits.
                    tcpListener.Stop();
                }

                // Join waits at most 500 ms, and the method returns whether or not the thread has
                // finished.
                if (listenThread != null && listenThread.IsAlive)
                {
                    try
                    {
                        // Wait for server to stop.
                        listenThread.Join(500);
                    }
                    catch
                    {
                    }

                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("OnStopListener: " + ex.Message);
            }
        }

        static void ListenForClients()
        {
            try
            {
                tcpListener.Start();

                while (blistening)
                {
                    try
                    {
                        //blocks until a client has connected to the server
                        TcpClient client = tcpListener.AcceptTcpClient();


                        // Each client runs on its own task, so the loop goes straight back to
                        // accepting and several clients can be served at once.
                        Task.Factory.StartNew(() =>
                        {
                            //handle communication with connected client
                            HandleClientComm(client);
                        });


                    }
                    catch (ThreadAbortException)
                    {

                    }
                    catch (Exception)
                    {

                    }

                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("Error ListenForClients : " + e.Message);

            }

        }

        static void HandleClientComm(object client)
        {
            TcpClient tcpClient = null;
            try
            {
                tcpClient = (TcpClient)client;

                NetworkStream nsStream = tcpClient.GetStream();

                if (nsStream.CanRead)
                {
                    byte[] myReadBuffer = new byte[1024];

                    using (MemoryStream ms = new MemoryStream())
                    {
                        int numberOfBytesRead = 0;
                        // Incoming message may be larger than the buffer size.
                        do
                        {
                            // Read returns 0 only when the client shuts down its sending side, so
                            // the message ends at connection shutdown rather than at a length or
                            // terminator. For example, a 2500-byte message is read as 1024, 1024,
                            // 452, then 0.
                            numberOfBytesRead = nsStream.Read(myReadBuffer, 0, myReadBuffer.Length);

                            ms.Write(myReadBuffer, 0, numberOfBytesRead);

                        } while (numberOfBytesRead > 0);


                        // The whole buffer is decoded at once, so UTF-8 characters split across
                        // reads are decoded intact. No reply is written, and the connection stays
                        // open until printing ends.
                        OnProcessarCommand(Encoding.UTF8.GetString(ms.ToArray()));
                    }
                }


                nsStream.Close();
                tcpClient.Close();
                // Set to null so the finally block does not close the client a second time; that
                // cleanup runs only after an exception.
                tcpClient = null;

            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error reading " + ex.Message);
            }
            finally
            {
                if (tcpClient != null)
                {
                    tcpClient.GetStream().Close();
                    tcpClient.Close();
                    tcpClient = null;
                }
            }
        }

        /// <summary>
        /// A TaskCompletionSource links the print thread to the returned Task: it completes with
        /// "Done" on success or faults with the thrown exception. SetApartmentState must be called
        /// before Start, or it throws.
        /// </summary>
        static Task<object> StartSTATask(ACommandPrinter client)
        {
            var tcs = new TaskCompletionSource<object>();
            var thread = new Thread(() =>
            {
                try
                {
                    // A new dictionary is created for each command and passed by ref to the print
                    // calls.
                    Dictionary<string, Stream> dicImpressorasPDF = new Dictionary<string, Stream>();

                    // A command type that matches no case prints nothing but still completes with
                    // "Done".
                    switch (client.etype)
                    {
                        case CommandType.Titulos:
                            ASmartProcessorObjects.WriteErrorInLog(string.Format("Imprimir {0} Titulos na impressora {1}", client.listTitulos.Count, strImpressoraBilhetes));
                            AProcessarTitulos.Imprimir(client.listTitulos, client.listTemplates, strImpressoraBilhetes, client.strUtilizador, strUrlSmartTicket, false, ref dicImpressorasPDF);
                            break;
                        case CommandType.Documento:
                            ASmartProcessorObjects.WriteErrorInLog("Imprimir documento..." + (client.ePrinterFormat == PrinterFormat.FormatoA4 ? strImpressoraDocumentosA4 : strImpressoraDocumentos80mm));
                            // Only FormatoA4 selects the A4 printer; any other format uses the
                            // 80mm printer.
                            AProcessarDocumentos.Imprimir(client.listDocumentos, client.bTemplateFatura, client.ePrinterFormat, client.ePrinterFormat == PrinterFormat.FormatoA4? strImpressoraDocumentosA4:strImpressoraDocumentos80mm, client.strUtilizador, strUrlSmartTicket, false, ref dicImpressorasPDF);
                            break;
                        case CommandType.FechoCaixa:
                            ASmartProcessorObjects.WriteErrorInLog("Imprimir fecho de caixa...");
                            AProcessarDocumentos.ImprimirFechoCaixa(client.obFechoCaixa, client.bTemplateFechoCaixa, strImpressoraFechoCaixa);
                            break;

                    }

                    tcs.SetResult("Done");
                    
                }
                catch (Exception ex)
                {
                    ASmartProcessorObjects.WriteErrorInLog(ex.ToString());

                    // When OnProcessarCommand reads the task's Result, this exception comes back
                    // wrapped in an AggregateException.
                    tcs.SetException(ex);
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();

            return tcs.Task;
        }


        public static void OnProcessarCommand(string strMessage)
        {
            try
            {

                // A null result from deserialization skips printing without logging anything.
                var json = JsonConvert.DeserializeObject<ACommandPrinter>(strMessage);

                if (json != null)
                {
                    var res = StartSTATask(json);

                    // Result blocks the connection's task until the STA thread finishes. On
                    // failure it throws, and the catch below logs only the message, since the full
                    // exception was already logged on the print thread.
                    if (res.Result != null)
                    {
                        res.Result.ToString();

                        GC.Collect();
                    }
                }

            }
            catch (Exception ex)
            {
                ASmartProcessorObjects.WriteErrorInLog(ex.Message);
            }

        }

        

    }
}
