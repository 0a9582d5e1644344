/*
 * Routes request messages to the event manager, the app manager (optionally with a feature) or the
 * database through a single Send. Send serializes the request, passes it with the user and locale
 * ids to the native SendMessage call, and decodes the reply. The public overloads differ only in
 * target, in the list of expected reply types and in whether throwOnError is given. Each overload
 * passes its caller's member name and line down for logging. The class also reads typed global
 * parameters from the CommServ database with a fallback default and probes a TCP endpoint for
 * reachability.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using GALLANIX.WebServer.Handlers;

namespace GALLANIX.WebServer.Services
{
    /// <summary>
    /// Sends messages to the CommServe through the native messaging wrapper and decodes the reply
    /// into the first expected type whose root tag it carries (any message type when none is
    /// expected). A failed send, or a reply of no expected type, throws a HandlerException when
    /// throwOnError is set (the default) and is returned otherwise.
    /// </summary>
    public class BackendProcessorServiceImpl : IBackendProcessorService
    {
        /// <summary>
        /// Target names handed to SendMessage; the app manager target can carry a feature after a
        /// colon.
        /// </summary>
        private const string EVENT_MANAGER = "EvMgrS";
        private const string APP_MANAGER = "AppMgr";
        private const string DATABASE = "DB";

        private IXMLMessageHelperService XmlHelper { get; }
        private ICVManagedLoggerService Logger { get; }
        private ICommServeRESTApiDBContext CommServDb { get; }

        public BackendProcessorServiceImpl(IXMLMessageHelperService xmlHelper, ICVManagedLoggerService logger, ICommServeRESTApiDBContext commServDb)
        {
            XmlHelper = xmlHelper;
            Logger = logger;
            CommServDb = commServDb;
        }

        (int, ProcessingInfoBase) Send(string target, ProcessingInfoBase request, Type[] expectedResponses, bool throwOnError, int userId, int localeId, string __lM, int __lN)
        {
            // __lM and __lN are the original caller's member name and line, captured by the public
            // overloads and carried into every log and conversion call here.
            string requestXml = XmlHelper.ConvertToString(request, __lM, __lN);
            Logger.Write(Severity.Verbose, $"sending to [{target}] : {requestXml}", __lM, __lN);
            // responseXml is decoded only when the native call returns 0 and the text is not
            // blank; a non-zero result is kept as the returned code.
            int result = AppMgrCppSharp.CVMessageCppSharp.SendMessage(target, requestXml, userId, localeId, out string responseXml);

            ProcessingInfoBase response = null;
            if (result == 0 && !string.IsNullOrWhiteSpace(responseXml))
            {
                // The reply's root element name is mapped to a message type before any decoding.
                // XElement.Parse throws on reply text that is not well-formed XML.
                var tag = XmlManagedMsg.XMLDecoder.TypeOfTag(System.Xml.Linq.XElement.Parse(responseXml).Name.LocalName);
                // An empty expected list accepts any message type and leaves the helper to choose
                // the type from the XML.
                if (expectedResponses.Length == 0)
                    response = XmlHelper.ConvertToObject(responseXml, out _, throwOnError, __lM, __lN);
                else if (expectedResponses.FirstOrDefault(type => type == tag) is Type expected)
                    response = XmlHelper.ConvertToObject(responseXml, (ProcessingInfoBase)Activator.CreateInstance(expected), throwOnError, __lM, __lN);
            }

            // A null response covers a failed send, an empty reply, a reply of an unexpected type,
            // and a conversion that produced null.
            if (response == null)
            {
                Logger.Write(Severity.Error, $"[{target}] returned [{result}] and no expected reply : {responseXml}", __lM, __lN);
                // A successful send with no usable reply is reported as -1, so callers checking
                // only the code see a failure; a non-zero native code is passed through.
                if (result == 0)
                    result = -1;
                // With throwOnError set, the failure becomes an HTTP 500 HandlerException naming
                // the target.
                if (throwOnError)
                    throw new HandlerException(System.Net.HttpStatusCode.InternalServerError, $"unexpected reply from {target}", null, __lM, __lN);
            }
            // Reached on success or with throwOnError false; the pair holds the code and the
            // decoded reply, or null.
            return (result, response);
        }

        /// <summary>
        /// The target is "AppMgr:" followed by the feature; any reply type is accepted.
        /// </summary>
        public (int __retVal, ProcessingInfoBase __repMsg) HandleMessageAppManager(ProcessingInfoBase request, string xmlFeature, bool throwOnError = true, int userId = -1, int localeId = -1, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0)
            => Send(APP_MANAGER + ":" + xmlFeature, request, new Type[0], throwOnError, userId, localeId, __lM, __lN);

        public (int __retVal, ProcessingInfoBase __repMsg) HandleMessageAppManager(ProcessingInfoBase request, bool throwOnError = true, int userId = -1, int localeId = -1, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0)
            => Send(APP_MANAGER, request, new Type[0], throwOnError, userId, localeId, __lM, __lN);

        public (int __retVal, ProcessingInfoBase __repMsg) HandleMessageAppManager(ProcessingInfoBase request, Type expectedResponse, bool throwOnError = true, int userId = -1, int localeId = -1, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0)
            => Send(APP_MANAGER, request, new[] { expectedResponse }, throwOnError, userId, localeId, __lM, __lN);

        public (int __retVal, ProcessingInfoBase __repMsg) HandleMessageAppManager(ProcessingInfoBase request, Type expectedResponse1, Type expectedResponse2, bool throwOnError = true, int userId = -1, int localeId = -1, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0)
            => Send(APP_MANAGER, request, new[] { expectedResponse1, expectedResponse2 }, throwOnError, userId, localeId, __lM, __lN);

        public (int __retVal, ProcessingInfoBase __repMsg) HandleMessageAppManager(ProcessingInfoBase request, Type[] expectedResponses, bool throwOnError = true, int userId = -1, int localeId = -1, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0)
            => Send(APP_MANAGER, request, expectedResponses, throwOnError, userId, localeId, __lM, __lN);

        /// <summary>
        /// The database overloads mirror the app manager ones without a feature suffix.
        /// </summary>
        public (int __retVal, ProcessingInfoBase __repMsg) HandleMessageDB(ProcessingInfoBase request, bool throwOnError = true, int userId = -1, int localeId = -1, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0)
            => Send(DATABASE, request, new Type[0], throwOnError, userId, localeId, __lM, __lN);

        public (int __retVal, ProcessingInfoBase __repMsg) HandleMessageDB(ProcessingInfoBase request, Type expectedResponse, bool throwOnError = true, int userId = -1, int localeId = -1, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0)
            => Send(DATABASE, request, new[] { expectedResponse }, throwOnError, userId, localeId, __lM, __lN);

        public (int __retVal, ProcessingInfoBase __repMsg) HandleMessageDB(ProcessingInfoBase request, Type expectedResponse1, Type expectedResponse2, bool throwOnError = true, int userId = -1, int localeId = -1, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0)
            => Send(DATABASE, request, new[] { expectedResponse1, expectedResponse2 }, throwOnError, userId, localeId, __lM, __lN);

        public (int __retVal, ProcessingInfoBase __repMsg) HandleMessageDB(ProcessingInfoBase request, Type[] expectedResponses, bool throwOnError = true, int userId = -1, int localeId = -1, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0)
            => Send(DATABASE, request, expectedResponses, throwOnError, userId, localeId, __lM, __lN);

        /// <summary>
        /// These four event manager overloads require throwOnError to be given explicitly.
        /// </summary>
        public (int, ProcessingInfoBase) HandleMessage(ProcessingInfoBase request, bool throwOnError, int userId = -1, int localeId = -1, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0)
            => Send(EVENT_MANAGER, request, new Type[0], throwOnError, userId, localeId, __lM, __lN);

        public (int, ProcessingInfoBase) HandleMessage(ProcessingInfoBase request, Type expectedResponse, bool throwOnError, int userId = -1, int localeId = -1, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0)
            => Send(EVENT_MANAGER, request, new[] { expectedResponse }, throwOnError, userId, localeId, __lM, __lN);

        public (int, ProcessingInfoBase) HandleMessage(ProcessingInfoBase request, Type expectedResponse1, Type expectedResponse2, bool throwOnError, int userId = -1, int localeId = -1, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0)
            => Send(EVENT_MANAGER, request, new[] { expectedResponse1, expectedResponse2 }, throwOnError, userId, localeId, __lM, __lN);

        public (int, ProcessingInfoBase) HandleMessage(ProcessingInfoBase request, Type[] expectedResponses, bool throwOnError, int userId = -1, int localeId = -1, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0)
            => Send(EVENT_MANAGER, request, expectedResponses, throwOnError, userId, localeId, __lM, __lN);

        /// <summary>
        /// These overloads pass true for throwOnError, so any failed or unexpected reply throws a
        /// HandlerException.
        /// </summary>
        public (int, ProcessingInfoBase) HandleMessage(ProcessingInfoBase request, int userId = -1, int localeId = -1, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0)
            => Send(EVENT_MANAGER, request, new Type[0], true, userId, localeId, __lM, __lN);

        public (int, ProcessingInfoBase) HandleMessage(ProcessingInfoBase request, Type expectedResponse, int userId = -1, int localeId = -1, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0)
            => Send(EVENT_MANAGER, request, new[] { expectedResponse }, true, userId, localeId, __lM, __lN);

        public (int, ProcessingInfoBase) HandleMessage(ProcessingInfoBase request, Type expectedResponse1, Type expectedResponse2, int userId = -1, int localeId = -1, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0)
            => Send(EVENT_MANAGER, request, new[] { expectedResponse1, expectedResponse2 }, true, userId, localeId, __lM, __lN);

        public (int, ProcessingInfoBase) HandleMessage(ProcessingInfoBase request, Type[] expectedResponses, int userId = -1, int localeId = -1, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0)
            => Send(EVENT_MANAGER, request, expectedResponses, true, userId, localeId, __lM, __lN);

        public string GetGlobalParam(string paramName, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0)
        {
            // The value is returned as the database gives it, possibly null or blank, and is
            // written to the verbose log.
            string value = CommServDb.GetGlobalParamValue(paramName);
            Logger.Write(Severity.Verbose, $"global parameter [{paramName}] is [{value}]", __lM, __lN);
            return value;
        }

        public T GetGlobalParam<T>(string paramName, T @default, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0)
        {
            string value = GetGlobalParam(paramName, __lM, __lN);
            try
            {
                // A null or blank value yields the default without conversion. Example: an empty
                // value with default 5 returns 5.
                return string.IsNullOrWhiteSpace(value) ? @default : CVWebUtil.ConvertToType<T>(value);
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException || ex is ArgumentException)
            {
                // When the conversion throws a format, cast, overflow or argument exception, the
                // default is returned after a warning; any other exception propagates. Example:
                // "abc" read as int returns the default.
                Logger.Write(Severity.Warning, $"global parameter [{paramName}] value [{value}] is not a {typeof(T).Name}", __lM, __lN);
                return @default;
            }
        }

        /// <summary>
        /// True when address:port accepts a TCP connection within five seconds; family
        /// "-UseIPv4" or "-UseIPv6" limits the addresses tried.
        /// </summary>
        public bool CheckCVConnectivity(string address, int port = 8400, string family = "-UseIPAny")
        {
            // Any family string other than the two flags, the default included, leaves the address
            // family unspecified.
            var addressFamily = family == "-UseIPv4" ? AddressFamily.InterNetwork : family == "-UseIPv6" ? AddressFamily.InterNetworkV6 : AddressFamily.Unspecified;
            try
            {
                // The using statement disposes the client when the method returns, whether or not
                // the connect finished.
                using var client = addressFamily == AddressFamily.Unspecified ? new TcpClient() : new TcpClient(addressFamily);
                // A connect still pending after five seconds gives false. Connected is checked
                // too, so a completed task that left no connection also counts as unreachable.
                return client.ConnectAsync(address, port).Wait(TimeSpan.FromSeconds(5)) && client.Connected;
            }
            catch (Exception ex)
            {
                // A failed connect, such as a refused port or an unknown host, makes Wait throw;
                // it is logged at info level and reported as false.
                Logger.Write(Severity.Info, $"[{address}:{port}] is not reachable : {ex.Message}");
                return false;
            }
        }
    }
}
