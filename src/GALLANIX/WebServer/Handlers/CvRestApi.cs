/*
 * Defines the exception that request handlers throw to end a request with an HTTP status and an
 * optional response body. Every constructor ends in the (int, string, Exception) one. That
 * constructor records the calling member and line supplied by the caller-info attributes and
 * normalizes the code through GetHttpStatusCodeFromExitCode. HandlerError values pass through a
 * fixed map first. QSDKErrors holds two numeric error codes.
 */
using System;
using System.Net;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Security.Cryptography;
using CvEntitiesMsg;
using System.Net.Http;
using static GALLANIX.WebServer.Handlers.HandlerAuth;
using System.Net.Sockets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GALLANIX.WebServer.Handlers
{
    public class QSDKErrors
    {
        public QSDKErrors() { }

        /// <summary>
        /// These are static readonly rather than const, so they cannot serve as case labels or
        /// attribute arguments.
        /// </summary>
        public static readonly int QERROR_DB_FETCH_USER_FAILED = 1288;
        public static readonly int QERROR_SERVER_INVALIDSESSID = 5;
    }

    public class HandlerException : Exception
    {
        #region Public Members

        public int HttpStatusCode { get; }
        public string Site { get; }
        public int Line { get; }
        /// <summary>
        /// The response body for the error. It stays null for constructors that take neither an
        /// application error code nor a returnObject.
        /// </summary>
        public ProcessingInfoBase xmlMessage { get; }

        /// <summary>
        /// A code below 100 is treated as an exit code and mapped here. The chained constructor
        /// maps it again, which leaves an already valid status unchanged. Example: 404 passes
        /// through both steps as 404.
        /// </summary>
        public HandlerException(int code, [CallerMemberName]string __lM = "", [CallerLineNumber]int __lN = 0)
            : this(code < 100 ? (int)GetHttpStatusCodeFromExitCode(code) : code, string.Empty, null, __lM, __lN) { }

        public HandlerException(HttpStatusCode code, [CallerMemberName]string __lM = "", [CallerLineNumber]int __lN = 0)
            : this(code, string.Empty, null, __lM, __lN) { }

        public HandlerException(HttpStatusCode code, string message, Exception innerException, [CallerMemberName]string __lM = "", [CallerLineNumber]int __lN = 0)
            : this((int)code, message, innerException, __lM, __lN) { }

        /// <summary>
        /// The message reaches only the GenericResp body. The exception's own Message is empty,
        /// because this constructor chains through the status-only one. A HandlerError absent from
        /// the map makes the dictionary lookup throw KeyNotFoundException before the body is built.
        /// </summary>
        public HandlerException(HandlerError error, int errorCode, string message, GenericEntity genericEntity = null, [CallerMemberName]string __lM = "", [CallerLineNumber]int __lN = 0)
            : this(HandlerErrorToHttpStatusMap[error], __lM, __lN)
        {
            xmlMessage = new ApiMsg.GenericResp()
            {
                errorCode = errorCode,
                errorMessage = message ?? "",
                entity = genericEntity,
            };
        }

        public HandlerException(HandlerError error, ProcessingInfoBase returnObject, string message, [CallerMemberName]string __lM = "", [CallerLineNumber]int __lN = 0)
            : this(HandlerErrorToHttpStatusMap[error], message, null, __lM, __lN)
        {
            xmlMessage = returnObject;
        }

        public HandlerException(HttpStatusCode httpStatusCode, int appErrorCode, string message, GenericEntity genericEntity = null, [CallerMemberName]string __lM = "", [CallerLineNumber]int __lN = 0)
            : this(httpStatusCode, message, null, __lM, __lN)
        {
            xmlMessage = new ApiMsg.GenericResp()
            {
                errorCode = appErrorCode,
                errorMessage = message ?? "",
                entity = genericEntity,
            };
        }

        public HandlerException(HttpStatusCode httpStatusCode, ProcessingInfoBase returnObject, string message, [CallerMemberName]string __lM = "", [CallerLineNumber]int __lN = 0)
            : this(httpStatusCode, message, null, __lM, __lN)
        {
            xmlMessage = returnObject;
        }

        public HandlerException(int code, ProcessingInfoBase returnObject, string message, [CallerMemberName]string __lM = "", [CallerLineNumber]int __lN = 0)
            : this(code, message, null, __lM, __lN)
        {
            xmlMessage = returnObject;
        }

        /// <summary>
        /// Site and Line name the member and line that created the exception, unless a caller
        /// passes them explicitly.
        /// </summary>
        public HandlerException(int code, string message, Exception innerException, [CallerMemberName]string __lM = "", [CallerLineNumber]int __lN = 0)
           : base(message, innerException)
        {
            Site = __lM;
            Line = __lN;
            HttpStatusCode = (int)GetHttpStatusCodeFromExitCode(code);
        }

        #endregion Public Members

        #region Private Members

        private static Dictionary<HandlerError, HttpStatusCode> HandlerErrorToHttpStatusMap = new Dictionary<HandlerError, HttpStatusCode>() {
            { HandlerError.Success, System.Net.HttpStatusCode.OK },
            { HandlerError.AccessDenied, System.Net.HttpStatusCode.Forbidden },
            { HandlerError.ServiceError, System.Net.HttpStatusCode.InternalServerError },
            { HandlerError.EntityWithSuchNameAlreadyExists, System.Net.HttpStatusCode.Conflict },
            { HandlerError.EntityWithSuchIdAlreadyExists, System.Net.HttpStatusCode.Conflict },
            { HandlerError.OperationNotPermittedByObjectState, System.Net.HttpStatusCode.Forbidden },
            { HandlerError.UserHasNoCapabilitiesOnEntity, System.Net.HttpStatusCode.Forbidden},
            { HandlerError.OperationNotSupported, System.Net.HttpStatusCode.BadRequest },
        };

        /// <summary>
        /// A value that names a defined HttpStatusCode is returned as that status. Otherwise it is
        /// matched against the listed ExitCode values, and anything else becomes 500. Example: 404
        /// returns NotFound directly, while an undefined value that matches no case returns
        /// InternalServerError.
        /// </summary>
        public static HttpStatusCode GetHttpStatusCodeFromExitCode(int code)
        {
            // Enum.IsDefined checks only named members, so a number such as 299, though it lies in
            // the success range, is not defined and falls to the switch.
            if (!Enum.IsDefined(typeof(HttpStatusCode), code))
            {
                switch (code)
                {
                    case (int)ExitCode.X_BadRequest: return System.Net.HttpStatusCode.BadRequest;
                    case (int)ExitCode.X_Forbidden: return System.Net.HttpStatusCode.Forbidden;
                    case (int)ExitCode.X_NotFound: return System.Net.HttpStatusCode.NotFound;
                    case (int)ExitCode.X_Conflict: return System.Net.HttpStatusCode.Conflict;
                    case (int)ExitCode.X_ServerError: return System.Net.HttpStatusCode.InternalServerError;
                    case (int)ExitCode.X_RestAPIInternalError: return System.Net.HttpStatusCode.InternalServerError;
                    case (int)ExitCode.X_OK: return System.Net.HttpStatusCode.OK;
                    default: return System.Net.HttpStatusCode.InternalServerError;
                }
            }
            return (HttpStatusCode)code;
        }

        #endregion Private Members
    }
}
