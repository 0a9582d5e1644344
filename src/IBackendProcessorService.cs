/*
 * Declares how callers send ProcessingInfoBase requests to a backend and receive an int status
 * paired with a reply message, plus reads of global parameters and a connectivity check. The
 * request overloads differ in target, AppManager, DB or unnamed, and in how many expected response
 * types they take: none, one, two, or an array. Every request and parameter method also takes
 * caller name and line number parameters filled in by the compiler.
 */
using GALLANIX.WebServer.Services;
using System;
using System.Runtime.CompilerServices;

namespace GALLANIX.WebServer.Services
{
    /// <summary>
    /// Each request overload returns a tuple with the int first and the ProcessingInfoBase reply
    /// second. The [CallerMemberName] and [CallerLineNumber] parameters are filled by the compiler
    /// with the calling member's name and line, so callers leave them out. userId and localeId
    /// default to -1 when not passed. HandleMessageAppManager and HandleMessageDB default
    /// throwOnError to true, while the HandleMessage overloads that take throwOnError require it
    /// and the rest of the HandleMessage overloads have no such parameter.
    /// </summary>
    public interface IBackendProcessorService
    {
        (int __retVal, ProcessingInfoBase __repMsg) HandleMessageAppManager(ProcessingInfoBase request, string xmlFeature, bool throwOnError = true, int userId = -1, int localeId = -1, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0);
        (int __retVal, ProcessingInfoBase __repMsg) HandleMessageAppManager(ProcessingInfoBase request, bool throwOnError = true, int userId = -1, int localeId = -1, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0);
        (int __retVal, ProcessingInfoBase __repMsg) HandleMessageAppManager(ProcessingInfoBase request, Type expectedResponse, bool throwOnError = true, int userId = -1, int localeId = -1, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0);
        (int __retVal, ProcessingInfoBase __repMsg) HandleMessageAppManager(ProcessingInfoBase request, Type expectedResponse1, Type expectedResponse2, bool throwOnError = true, int userId = -1, int localeId = -1, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0);
        (int __retVal, ProcessingInfoBase __repMsg) HandleMessageAppManager(ProcessingInfoBase request, Type[] expectedResponses, bool throwOnError = true, int userId = -1, int localeId = -1, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0);
        (int __retVal, ProcessingInfoBase __repMsg) HandleMessageDB(ProcessingInfoBase request, bool throwOnError = true, int userId = -1, int localeId = -1, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0);
        (int __retVal, ProcessingInfoBase __repMsg) HandleMessageDB(ProcessingInfoBase request, Type expectedResponse, bool throwOnError = true, int userId = -1, int localeId = -1, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0);
        (int __retVal, ProcessingInfoBase __repMsg) HandleMessageDB(ProcessingInfoBase request, Type expectedResponse1, Type expectedResponse2, bool throwOnError = true, int userId = -1, int localeId = -1, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0);
        (int __retVal, ProcessingInfoBase __repMsg) HandleMessageDB(ProcessingInfoBase request, Type[] expectedResponses, bool throwOnError = true, int userId = -1, int localeId = -1, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0);
        (int, ProcessingInfoBase) HandleMessage(ProcessingInfoBase request, bool throwOnError, int userId = -1, int localeId = -1, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0);
        (int, ProcessingInfoBase) HandleMessage(ProcessingInfoBase request, Type expectedResponse, bool throwOnError, int userId = -1, int localeId = -1, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0);
        (int, ProcessingInfoBase) HandleMessage(ProcessingInfoBase request, Type expectedResponse1, Type expectedResponse2, bool throwOnError, int userId = -1, int localeId = -1, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0);
        (int, ProcessingInfoBase) HandleMessage(ProcessingInfoBase request, Type[] expectedResponses, bool throwOnError, int userId = -1, int localeId = -1, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0);
        (int, ProcessingInfoBase) HandleMessage(ProcessingInfoBase request, int userId = -1, int localeId = -1, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0);
        (int, ProcessingInfoBase) HandleMessage(ProcessingInfoBase request, Type expectedResponse, int userId = -1, int localeId = -1, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0);
        (int, ProcessingInfoBase) HandleMessage(ProcessingInfoBase request, Type expectedResponse1, Type expectedResponse2, int userId = -1, int localeId = -1, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0);
        (int, ProcessingInfoBase) HandleMessage(ProcessingInfoBase request, Type[] expectedResponses, int userId = -1, int localeId = -1, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0);
        /// <summary>
        /// Returns the named parameter as a string; its caller name and line parameters are filled
        /// by the compiler like those of the request methods.
        /// </summary>
        string GetGlobalParam(string paramName, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0);
        T GetGlobalParam<T>(string paramName, T @default, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0);
        /// <summary>
        /// Only address is required; port defaults to 8400 and family to the string "-UseIPAny".
        /// </summary>
        bool CheckCVConnectivity(string address, int port = 8400, string family = "-UseIPAny");
    }
}
