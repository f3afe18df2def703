/*
 * Holds plain data types for employees, biometric templates, users, terminal settings, occupancy
 * and access results, plus two service wrappers. AAzure keeps one static FaceClient shared by
 * every caller. Open must run before any other AAzure method, and Close releases the client. Each
 * AAzure call blocks on its task with a cancellation token and stores any exception text in the
 * shared strError instead of throwing. ASmartClient.Processar posts a scanned code to a URL taken
 * from the terminal's parameters and, on a positive JSON reply, queues access-granted commands in
 * the caller's result object.
 */
using Microsoft.Azure.CognitiveServices.Vision.Face;
using Microsoft.Azure.CognitiveServices.Vision.Face.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SmartTermModel
{
    /// <summary>
    /// Pairs an employee's ID, card and name with one bool per biometric template or photo format;
    /// the type holds no logic, so whatever fills it decides what each flag means.
    /// </summary>
    public class AFuncionarioMinucia
    {
        public int IDFuncionario { get; set; }
        public string Cartao { get; set; }
        public string Nome { get; set; }
        public bool Minucia8k { get; set; }
        public bool FotoFace { get; set; }
        public bool Minucia { get; set; }
        public bool SupremaBioLiteNet { get; set; }
        public bool MinuciaFP8k { get; set; }
        public bool MinuciaZK { get; set; }
        public bool MinuciaZKFace { get; set; }
        public bool MinuciaFP8kII { get; set; }
        public bool FotoFaceII { get; set; }
        public bool MinuciaFaceII { get; set; }
        public bool MinuciaDP { get; set; }
        public bool MinuciaFPIIN { get; set; }
        public bool FingerPrintAPP { get; set; }
        public bool FotoFaceBT { get; set; }
        public bool FotoFaceBT1 { get; set; }
        public bool FotoZKFaceVL { get; set; }
        public bool MinuciaZKPalm { get; set; }
        public bool FotoHIKVision { get; set; }
        public bool FotoAPP { get; set; }
        public bool FotoAPP1 { get; set; }
        public bool FotoAPP2 { get; set; }
    }




    /// <summary>
    /// Carries raw template and photo bytes per format for one enrolled person; several formats
    /// have numbered companions (for example byteMinuciaZKPalm through byteMinuciaZKPalm4) kept as
    /// separate properties, not an array, so code that copies them must name each one.
    /// </summary>
    public class ACollectMinucia
    {
        public int nID { get; set; }
        public int nEnrollNumber { get; set; }
        public string strMinucia { get; set; }
        public byte[] byteMinucia8k { get; set; }
        public byte[] byteMinucia8k1 { get; set; }
        public byte[] byteMinuciaFace8k { get; set; }
        public byte[] byteMinuciaFace8k1 { get; set; }
        public byte[] byteFotoFace { get; set; }


        //Visible Light
        public byte[] byteFotoFaceII { get; set; }
        public byte[] byteMinuciaFaceII { get; set; }
        // Suprema
        public byte[] byteSupremaBioLiteNet { get; set; }
        public byte[] byteSupremaFace { get; set; }
        // ZKTeco
        public byte[] byteMinuciaFP8k { get; set; }
        public byte[] byteMinuciaFP8k1 { get; set; }
        public byte[] byteMinuciaZK { get; set; }
        public byte[] byteMinuciaZK1 { get; set; }
        public byte[] byteMinuciaZKFace { get; set; }
        public byte[] byteMinuciaFP8kII { get; set; }
        public byte[] byteMinuciaFP8kII1 { get; set; }
        // ZKTeco IIN
        public byte[] byteMinuciaCard { get; set; }
        // FingerPrint IIN
        public byte[] byteMinuciaFPIIN { get; set; }
        public byte[] byteMinuciaFPIIN1 { get; set; }
        public byte[] byteFotoFaceBT { get; set; }
        public byte[] byteFotoFaceBT1 { get; set; }
        public byte[] byteFotoZKFaceVL { get; set; }
        public byte[] byteFotoZKFaceVL1 { get; set; }
        public byte[] byteMinuciaZKPalm { get; set; }
        public byte[] byteMinuciaZKPalm1 { get; set; }
        public byte[] byteMinuciaZKPalm2 { get; set; }
        public byte[] byteMinuciaZKPalm3 { get; set; }
        public byte[] byteMinuciaZKPalm4 { get; set; }
        //IP Cameras
        public byte[] byteFotoHIKVision { get; set; }




        /// <summary>
        /// Identity and card fields sit beside the byte arrays; strCartao1 is a second card value
        /// kept separately from strCartao.
        /// </summary>
        public string strPin { get; set; }
        public string strNome { get; set; }
        public bool bTemMinucia { get; set; }
        public string strCartao { get; set; }
        public string strCartao1 { get; set; }

    }

    /// <summary>
    /// Puts each photo flag next to its byte array, so a reader can check the flag before using the
    /// matching btFoto array.
    /// </summary>
    public class AFuncionarioMinuciaTerminal
    {
        public int IDFuncionario { get; set; }
        public bool FotoFace { get; set; }
        public byte[] btFotoFace { get; set; }
        public bool FotoFaceII { get; set; }
        public byte[] btFotoFaceII { get; set; }
        public bool FotoFaceBT { get; set; }
        public byte[] btFotoFaceBT { get; set; }
        public bool FotoFaceBT1 { get; set; }
        public byte[] btFotoFaceBT1 { get; set; }
    }

    /// <summary>
    /// Lists per employee which validation factors are enabled: two alternative cards, two fingers,
    /// face and palm, plus the punch type in nTipoMarcacao.
    /// </summary>
    public class AFuncionarioModoValidacao
    {
        public int nIDFuncionario { get; set; }
        public int nTipoMarcacao { get; set; }
        public bool bCartaoAlternativo { get; set; }
        public bool bCartaoAlternativo1 { get; set; }
        public bool bDedo { get; set; }
        public bool bDedo1 { get; set; }
        public bool bFacial { get; set; }
        public bool bPalma { get; set; }
    }

    /// <summary>
    /// Combines user identity, PIN, access profile and terminal rights with the same template byte
    /// fields as ACollectMinucia, plus extra app photos and an app person ID.
    /// </summary>
    public class AUser
    {
        public int nIDFuncionario { get; set; }
        public string strNome { get; set; }
        public string strNomeAbreviado { get; set; }
        public string strIDUtilizador { get; set; }
        public string strCartao { get; set; }
        public bool bAdicionar { get; set; }
        public string strPIN { get; set; }
        public int nPerfilAcesso { get; set; }

        public string strMinucia { get; set; }
        public byte[] byteMinucia8k { get; set; }
        public byte[] byteMinucia8k1 { get; set; }
        public byte[] byteFotoFace { get; set; }
        

        // Visible Light
        public byte[] byteFotoFaceII { get; set; }
        public byte[] byteMinuciaFaceII { get; set; }

        public byte[] byteMinuciaFace8k { get; set; }
        public byte[] byteMinuciaFace8k1 { get; set; }
        // Suprema
        public byte[] byteSupremaBioLiteNet { get; set; }
        public byte[] byteSupremaFace { get; set; }
        public byte[] byteMinuciaFP8k { get; set; }
        public byte[] byteMinuciaFP8k1 { get; set; }
        public byte[] byteMinuciaZK { get; set; }
        public byte[] byteMinuciaZK1 { get; set; }
        public byte[] byteMinuciaZKFace { get; set; }
        public byte[] byteMinuciaFP8kII { get; set; }
        public byte[] byteMinuciaFP8kII1 { get; set; }
        public byte[] byteMinuciaCard { get; set; }
        // FingerPrint IIN
        public byte[] byteMinuciaFPIIN { get; set; }
        public byte[] byteMinuciaFPIIN1 { get; set; }
        public byte[] byteFotoFaceBT { get; set; }
        public byte[] byteFotoFaceBT1 { get; set; }
        public byte[] byteFotoZKFaceVL { get; set; }
        public byte[] byteFotoZKFaceVL1 { get; set; }
        public byte[] byteMinuciaZKPalm { get; set; }
        public byte[] byteMinuciaZKPalm1 { get; set; }
        public byte[] byteMinuciaZKPalm2 { get; set; }
        public byte[] byteMinuciaZKPalm3 { get; set; }
        public byte[] byteMinuciaZKPalm4 { get; set; }
        public byte[] byteFotoHIKVision { get; set; }

        public byte[] byteFotoAPP { get; set; }
        public byte[] byteFotoAPP1 { get; set; }
        public byte[] byteFotoAPP2 { get; set; }

        /// <summary>
        /// Has the same Guid type that AAzure.CreatePerson returns and DetectAndIdentify lists;
        /// CreatePerson yields Guid.Empty on failure, so an empty value here may mean no person was
        /// created.
        /// </summary>
        public Guid gIDPersonAPP { get; set; }

        
        public bool bAdministradorTerminais { get; set; }
        public bool bValidarAcessos { get; set; }
        public string strCartao1 { get; set; }
        /// <summary>
        /// Has no initializer, so it stays null until something assigns a list.
        /// </summary>
        public List<int> listOutrosAcessosReles { get; set; }
        public bool bEnviarOffline { get; set; }
    }

    /// <summary>
    /// Holds one terminal's configuration: addressing, colours and sounds, door relays, network and
    /// integration settings, and biometric options.
    /// </summary>
    public class ATerminal
    {
        /// <summary>
        /// Nullable; Processar reads it with GetValueOrDefault(0), so a terminal without an ID is
        /// recorded as 0.
        /// </summary>
        public int? IDTerminal { get; set; }
        public int? IDTerminalRondas { get; set; }
        public string Nome { get; set; }
        public string Modelo { get; set; }
        public string Porta { get; set; }
        public string Endereco { get; set; }
        public string NumeroSerie { get; set; }
        public string CodigoRegisto { get; set; }
        public string Grupo { get; set; }
        public string Comunicacao { get; set; }
        public bool ActivarSirene { get; set; }
        public int TempoActivacaoSirene { get; set; }
        public string Toques { get; set; }

        public int TipoRecolha { get; set; }
        public int Marcacoes { get; set; }
        public int TipoMarcacao { get; set; }
        public int ModoValidacao { get; set; }
        public bool ValidarPerfilAcesso { get; set; }
        public string NomePerfilAcesso { get; set; }

        public bool AtivarFusoHorario { get; set; }
        public string FusoHorario { get; set; }

        public int CorAcessoNegado { get; set; }
        public int CorAcessoPermitido { get; set; }
        public int CorCartaoNaoRegistado { get; set; }
        public string CorBaseInicio { get; set; }
        public string CorBaseFim { get; set; }

        public int SomAcessoNegado { get; set; }
        public int SomAcessoPermitido { get; set; }
        public int SomCartaoNaoRegistado { get; set; }

        /// <summary>
        /// Processar reads this as either a numeric terminal ID or an address string, and skips it
        /// only when it is exactly the empty string.
        /// </summary>
        public string EnderecoAlternativo { get; set; }
        
        public int TempoAberturaPorta { get; set; }
        public bool SempreFechado { get; set; }

        public bool SemAntipassback { get; set; }

        public string NomePerfilAcessoLivre { get; set; }
        public bool PerfilLivrePorCartao { get; set; }

        public int IDZonaAcesso { get; set; }

        public string APN { get; set; }
        public string APNUtilizador { get; set; }
        public string APNPassword { get; set; }
        public string ServerIP { get; set; }
        public string ServerDNS { get; set; }
        public string ServerPorta { get; set; }

        public int ModoAberturaPorta { get; set; }
        public int IgnorarLeituras { get; set; }
        public bool DesactivarCardinal { get; set; }
        public string TextoEcran { get; set; }
        public string EnderecoAlternativo1 { get; set; }
        public bool MostrarFoto { get; set; }

        public int TempoReverificacao { get; set; }
        public bool FinalizarVisita { get; set; }
        public string CentroCusto { get; set; }
        public string Local { get; set; }
        public bool IgnorarMarcacoesRepetidas { get; set; }
        public int ReleAberturaPorta { get; set; }
        public int LeitorAberturaPorta { get; set; }
        public int EstadoAberturaPorta { get; set; }
        public bool MinuciaIndividual { get; set; }
        public bool VerificarVisita { get; set; }
        public string EnderecoSmartVisitor { get; set; }
        public bool MarcacoesPortal { get; set; }

        public string Gateway { get; set; }
        public string Mask { get; set; }
        public string ServidorNTP { get; set; }
        public int Brilho { get; set; }
        public bool PerfilLivrePorImpulso { get; set; }
        public bool ReleAtivo { get; set; }
        /// <summary>
        /// Nullable, so null is a distinct "not set" state apart from any date.
        /// </summary>
        public DateTime? IgnorarPerfilLivre { get; set; }
        public bool NaoEnviarBiometrias { get; set; }
        public bool DetetarVeiculo { get; set; }
        public int SemaforoLotacao { get; set; }
        public int SemaforoLotacaoVisitas { get; set; }
        public bool ReleEstatico { get; set; }
        public bool ReleEstaticoEstado { get; set; }
        public int Atraso { get; set; }
        public bool NaoEnviarCartoes { get; set; }
        public int AntipassbackTipo { get; set; }
        public string Integracao { get; set; }
        public string IntegracaoParametros { get; set; }

        public int IntegracaoTerminal { get; set; }
        public int CaracteresValidos { get; set; }
        public int TipoTerminal { get; set; }
        public int ReleAberturaPortaSaida { get; set; }
        public bool VerificarPassagens { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public bool MifareUltralight { get; set; }
        // Novo
        public bool Desconhecidos { get; set; }
        /// <summary>
        /// Stored as float, unlike the integer thresholds around it.
        /// </summary>
        public float TemperaturaMinima { get; set; }
        public bool MostrarTemperatura { get; set; }
        public bool DetetarMascara { get; set; }
        public bool Cloud { get; set; }
        public int SinalEntrada { get; set; }
        public int SinalEntradaTipo { get; set; }
        public int NivelReconhecimento { get; set; }
        public int Sequencia { get; set; }
        public bool AtivarReleAuxiliar { get; set; }
        public bool IgnorarVisitas { get; set; }
        public string NumeroSerieMaster { get; set; }
        public bool ModoSlave { get; set; }
    }
    

    /// <summary>
    /// Uses public fields instead of properties, so code that reflects over properties alone will
    /// not see these three values.
    /// </summary>
    public class ALotacao
    {
        public int nIDZonaAcesso;
        public int nLotacao;
        public int nEntradas;
    }

    /// <summary>
    /// Gathers everything decided about one access event: who, the event type, balance, messages,
    /// whether to open the door, the terminal and optional manual overrides.
    /// </summary>
    public class AResultado
    {
        public TipoEvento eTipoEvento;
        public string strNumero;
        public string strNome;
        public byte[] byFotografia;
        public bool bAniversario;
        public string strPlano;
        public int  nEntradasEfetuadas;
        public string strCodigo;
        //fim do utilizador
        public bool bAvisoRenovacao;
        /// <summary>
        /// A decimal, so balances keep exact base-10 amounts without binary rounding.
        /// </summary>
        public decimal dSaldo;
        public string strAvisoCampoEmFalta;
        public string strNotas;
        public bool bAbrirPorta;
        public string strMensagem;
        public DateTime dtMarcacao;
        /// <summary>
        /// The nullable ints here and below use null to mean no value was supplied, which is
        /// different from zero.
        /// </summary>
        public int? nIDTarifaLinha;
        public string strIDCliente;
        public int? nIDAutorizado;
        public string strIDTitulo;
        public ATerminal obTerminal;
        public bool bSaida;
        /// <summary>
        /// Three states: true, false, or null when nothing was decided about a passage.
        /// </summary>
        public bool? bPassagem;

        /// <summary>
        /// The three manual fields let an operator override the user, entry count and door-open
        /// time for one event; null leaves the normal values in place.
        /// </summary>
        public int? nManualIDUtilizador;
        public int? nManualNumeroEntradas;
        public int? nManualTempoAbertura;

        public int? nModoCiclicoEntradasDisponiveis;
    }

    /// <summary>
    /// A reduced result holding only the code, whether it was valid, and a message.
    /// </summary>
    public class AResultadoCurta
    {
        public string strCodigo;
        public bool bValido;
        public string strMensagem;
    }
    /// <summary>
    /// Every method shares the static client and strError, so one Open configures the client for
    /// all callers in the process, and each failure overwrites the last error text for all of them.
    /// </summary>
    public static class AAzure
    {
        /// <summary>
        /// The group is created with this recognition model and detection requests use it too; the
        /// Face service needs the two to match for Identify to compare faces with the group.
        /// </summary>
        private const string RECOGNITION_MODEL = "recognition_03";
        private const string DETECTION_MODEL = "detection_02";
        private static FaceClient client;
        /// <summary>
        /// Milliseconds; each request is cancelled after this long, and TrainPersonGroup also waits
        /// this long between status polls.
        /// </summary>
        private const int timeout = 5000;
        /// <summary>
        /// Most methods replace this on failure, while CreatePerson appends to it, so callers
        /// should read it straight after a call returns false or an empty value.
        /// </summary>
        public static string strError = "";

        /// <summary>
        /// Builds the client with API-key credentials and an empty handler array; returning true
        /// only means the object was built, because no request is sent here, so a wrong key or
        /// endpoint shows up on the first real call.
        /// </summary>
        public static bool Open(string faceEndpoint, string subscriptionKey)
        {

            try
            {
                 client = new FaceClient(
                         new ApiKeyServiceClientCredentials(subscriptionKey),
                         new System.Net.Http.DelegatingHandler[] { });

                // Every later request goes to this endpoint; it must be the Face resource base
                // address.
                client.Endpoint = faceEndpoint;
                return true;
            }
            catch (Exception ex)
            {
                strError = ex.ToString();
                
            }

            return false;
        }

        /// <summary>
        /// Safe to call twice thanks to the null check; once the client is null, later calls throw
        /// inside their try blocks and come back as false or empty results with strError set.
        /// </summary>
        public static void Close()
        {
            if (client != null)
                client.Dispose();
            client = null;
        }

        /// <summary>
        /// The token cancels the request after 5 s and is passed to Wait as well, so a slow call
        /// ends in an OperationCanceledException, while a service error ends in an
        /// AggregateException; the catch turns either into false.
        /// </summary>
        public static bool CreatePersonGroup(string personGroupID, string personGroupName, string userData)
        {
            try
            {
                var cts = new CancellationTokenSource();
                cts.CancelAfter(timeout);
                var resultTask = client.PersonGroup.CreateAsync(personGroupID, personGroupName, userData, recognitionModel: RECOGNITION_MODEL, cancellationToken: cts.Token);
                // Blocks the calling thread until the task finishes, faults or the token fires.
                resultTask.Wait(cts.Token);

                return true;
            }
            catch (Exception ex)
            {
                strError = ex.ToString();
            }

            return false;
        }

        /// <summary>
        /// Uses the same blocking pattern; it returns true only when the service call completed
        /// without error.
        /// </summary>
        public static bool DeletePersonGroup(string personGroupID)
        {
            try
            {
                var cts = new CancellationTokenSource();
                cts.CancelAfter(timeout);
                var resultTask = client.PersonGroup.DeleteAsync(personGroupID, cancellationToken: cts.Token);
                resultTask.Wait(cts.Token);

                return true;
            }
            catch (Exception ex)
            {
                strError = ex.ToString();
            }

            return false;
        }

        /// <summary>
        /// Starts training, then polls the status every 5 s until it reads Succeeded or Failed; the
        /// method returns nothing, and a Failed status exits without touching strError, so only
        /// exceptions leave a trace.
        /// </summary>
        public static void TrainPersonGroup(string personGroupID)
        {
            try
            {
                var cts = new CancellationTokenSource();
                cts.CancelAfter(timeout);
                var resultTask = client.PersonGroup.TrainAsync(personGroupID, cancellationToken: cts.Token);
                resultTask.Wait(cts.Token);

                // The loop ends only on one of the two final statuses or on an exception thrown by
                // a poll.
                do
                {
                    Task.Delay(timeout).Wait(timeout);
                    // Each poll gets a fresh token, because the first token's 5 s deadline has
                    // already passed after the delay and would cancel every later poll.
                    var cts1 = new CancellationTokenSource();
                    cts1.CancelAfter(timeout);
                    var info = client.PersonGroup.GetTrainingStatusAsync(personGroupID, cancellationToken: cts1.Token);
                    info.Wait(cts1.Token);
                    if (info.Result.Status == TrainingStatusType.Succeeded || info.Result.Status == TrainingStatusType.Failed)
                        break;
                }
                while(true);
            }
            catch (Exception ex)
            {
                strError = ex.ToString();
            }
        }

        /// <summary>
        /// Returns the new PersonId, or Guid.Empty on any failure; callers must check for
        /// Guid.Empty before adding faces.
        /// </summary>
        public static Guid CreatePerson(string personGroupID, string personName, string userData)
        {
            try
            {
                var cts = new CancellationTokenSource();
                cts.CancelAfter(timeout);

               var resultTask = client.PersonGroupPerson.CreateAsync(personGroupID, personName, userData, cancellationToken: cts.Token);
                resultTask.Wait(cts.Token);
                return resultTask.Result.PersonId;
            }
            catch (Exception ex)
            {
                // Appends after a newline instead of replacing, so several failed creations build
                // up a multi-line log until something else overwrites it.
                strError = strError + Environment.NewLine + ex.ToString();
            }

            return Guid.Empty;
        }

        /// <summary>
        /// Succeeds only if the person exists in that group and the call finishes within the
        /// timeout.
        /// </summary>
        public static bool DeletePerson(string personGroupID, Guid PersonId)
        {
            try
            {
                var cts = new CancellationTokenSource();
                cts.CancelAfter(timeout);

                var resultTask = client.PersonGroupPerson.DeleteAsync(personGroupID, PersonId, cancellationToken: cts.Token);
                resultTask.Wait(cts.Token);

                return true;
            }
            catch (Exception ex)
            {
                strError = ex.ToString();
            }

            return false;
        }

        /// <summary>
        /// Adds one face image to a person using the detection model constant; a null data array
        /// makes the MemoryStream constructor throw, which is caught and returns false.
        /// </summary>
        public static bool CreateFace(string personGroupID, Guid PersonId, byte[] data)
        {
            try
            {
                var cts = new CancellationTokenSource();
                cts.CancelAfter(timeout);
                System.IO.Stream ss = new System.IO.MemoryStream(data);

                var resultTask = client.PersonGroupPerson.AddFaceFromStreamAsync(personGroupID, PersonId, ss, null, null, detectionModel: DETECTION_MODEL, cancellationToken: cts.Token);
                resultTask.Wait(cts.Token);

                // True when the service returned a persisted-face object.
                return resultTask.Result != null;
            }
            catch (Exception ex)
            {
                strError = ex.ToString();
            }

            return false;
        }

        /// <summary>
        /// Detects faces in the stream, then identifies each against the person group and returns
        /// the top match of every face that has one. Example: three faces detected, two matched,
        /// gives a list of two Guids. The order follows the service results, and the list is empty
        /// when no face is found or a call fails.
        /// </summary>
        public static List<Guid> DetectAndIdentify(Stream stream, string personGroupId)
        {
            List<Guid> guids = new List<Guid>();

            try
            {

                var cts = new CancellationTokenSource();
                // Allows 10 s here instead of the shared 5 s timeout.
                cts.CancelAfter(10000);

                // Positional arguments: return face IDs, no landmarks, no attributes, the
                // recognition model, do not echo the model, and the detection model; face IDs must
                // be requested or Identify has nothing to match.
                var info = client.Face.DetectWithStreamAsync(stream, true, false, null, RECOGNITION_MODEL, false, DETECTION_MODEL, cts.Token);

                info.Wait(cts.Token);

                // Falls back to an empty list so the count check below never sees null.
                IList<DetectedFace> detectedFaces = info?.Result ?? new List<DetectedFace>();

                
                if (detectedFaces != null && detectedFaces.Count > 0)
                {
                    // We have detected faces, let's proceed to identify them
                    var detectedFaceIds = new List<Guid?>();
                    // FaceId.Value works because face IDs were requested above; a face without an
                    // ID would throw here and end up in strError.
                    foreach (DetectedFace detectedFace in detectedFaces)
                    {
                        // Add to the full list of Detected Face ids
                        detectedFaceIds.Add(detectedFace.FaceId.Value);
                       
                    }

                    // A new token gives identification its own 10 s, independent of the time
                    // detection used.
                    cts = new CancellationTokenSource();
                    cts.CancelAfter(10000);

                    // No large person group, at most one candidate per face, and a null confidence
                    // threshold, so the service applies its own default.
                    var info1 = client.Face.IdentifyAsync(detectedFaceIds, personGroupId, null, 1, null, cts.Token);

                    info1.Wait(cts.Token);

                    IList<IdentifyResult> identifyResults = info1?.Result ?? new List<IdentifyResult>();
                      
                    
                    // Collect the best candidate of each identified face
                    if (identifyResults != null)
                    {
                        foreach (IdentifyResult identifyResult in identifyResults)
                        {
                            // With at most one candidate per face, index 0 is the best match;
                            // faces with no candidate are left out.
                            if (identifyResult.Candidates != null && identifyResult.Candidates.Count > 0)
                                guids.Add(identifyResult.Candidates[0].PersonId);
                           
                        }
                    }
                }



            }
            catch (Exception ex)
            {
                strError = ex.ToString();
            }
            // Returned even after an exception, holding whatever was added before it, which is
            // usually nothing.
            return guids;
        }

       

    }

    /// <summary>
    /// Response and Root mirror a JSON reply shaped as an object whose "response" member has
    /// success and message fields.
    /// </summary>
    public class ASmartClient
    {
        public class Response
        {
            public object ExtensionData { get; set; }
            public object exception { get; set; }
            public string message { get; set; }
            public bool success { get; set; }
        }

        public class Root
        {
            public Response response { get; set; }
        }
        /// <summary>
        /// Splits strParametros on ';' and strips "url=" from the first part to get a base URL,
        /// then appends the terminal serial and the code. Example: "url=X;..." with serial S and
        /// code C posts to X?strID=S&amp;BarCode=C. A non-success HTTP status throws out of this
        /// method; a JSON success queues AcessoPermitido commands and returns true, anything else
        /// adds messages to r and returns false.
        /// </summary>
        public static bool Processar(SqlConnection myConn, string strCodigo, string strParametros, ATerminal obTerminal, ref AResultadoAcesso r)
        {
            // Split always returns at least one element, so ss[0] exists even when strParametros
            // is empty.
            string[] ss = strParametros.Split(new char[] { ';' });
            if (ss.Length >= 0)
            {
                string strUrl = ss[0].Replace("url=", "") + $"?strID={obTerminal.NumeroSerie}&BarCode={strCodigo}";
                Root obResponse = null;
                using (var client = new HttpClient())
                {
                    // The POST carries an empty JSON body; the serial and code travel only in the
                    // query string.
                    HttpContent content = new StringContent("", Encoding.UTF8, "application/json");

                    // .Result blocks the calling thread until the HTTP response arrives.
                    HttpResponseMessage response = client.PostAsync(new Uri(strUrl), content).Result;

                    string responseString = response.Content.ReadAsStringAsync().Result;

                    // The body is read first but dropped on failure; the thrown exception carries
                    // only the reason phrase and is not caught in this method.
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new Exception(response.ReasonPhrase);
                    }

                    obResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<Root>(responseString);
                    
                }

                if (obResponse != null)
                {
                    if (obResponse.response.success)
                    {
                        // If the terminal names a second terminal, it opens too. Digits are looked
                        // up by ID ("12" gives WHERE IDTerminal=12); anything else is matched by
                        // address with single quotes doubled (o'x becomes 'o''x'). A null value
                        // passes the check and searches for an empty address.
                        string ss1 = obTerminal.EnderecoAlternativo;
                        if (ss1 != "")
                        {
                            List<ATerminal> term1 = new List<ATerminal>();
                            int nIDTerminal = 0;
                            if (int.TryParse(ss1, out nIDTerminal))
                                term1 = ABraredexTime.GetTerminais(myConn, "WHERE IDTerminal=" + nIDTerminal);
                            else
                               term1 = ABraredexTime.GetTerminais(myConn, "WHERE Endereco='" + (ss1 ?? "").Replace("'", "''") + "'");

                            // Only the first matching terminal gets a command; when nothing
                            // matches, the second terminal is skipped quietly.
                            if (term1.Count > 0)
                                r.listTerminais.Add(new ATerminalComando { term = term1[0], cmd = Comandos.AcessoPermitido });
                        }
                        // Comes after any alternative terminal's command, so r.listTerminais lists
                        // the alternative first.
                        r.listTerminais.Add(new ATerminalComando { term = obTerminal, cmd = Comandos.AcessoPermitido });
                        r.listMensagens.Add($"ASmartClient: Acesso permitido ao código :{strCodigo}");
                        // Records the time, the terminal ID (0 if null), the code and an empty
                        // string for the last argument.
                        ABraredexTime.InsertTerminaisMarcacoesAcessos(myConn, DateTime.Now, obTerminal.IDTerminal.GetValueOrDefault(0), strCodigo, "");
                        return true;
                    }
                    else
                    {
                        // A denial adds two messages, the second with the service's reason text,
                        // and records no marking.
                        r.listMensagens.Add($"ASmartClient: Acesso negado ao código :{strCodigo}");
                        r.listMensagens.Add($"ASmartClient: message={ obResponse.response.message}");
                    }
                        

                }
            }

            
            return false;
        }

    }
}
