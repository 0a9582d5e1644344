/*
 * Carries structured details of XML message failures: each constructor fixes ErrType to one of
 * four kinds and stores an Argument, the Site and Line passed as __lM and __lN, and a
 * RequestedType set only for type mismatches.
 */
using System;
using System.IO;

namespace GALLANIX.WebServer.Services
{
    public class XMLMessageException : Exception
    {
        public ErrorType ErrType { get; }
        public object Argument { get; }
        public string Site { get; }
        public int Line { get; }
        public Type RequestedType { get; }

        public XMLMessageException(CSMessageBase @object, string message, string __lM, int __lN) : base(message)
        {
            ErrType = ErrorType.Serialization;
            Argument = @object.GetType();
            RequestedType = null;
            Site = __lM;
            Line = __lN;
        }

        public XMLMessageException(string argument, string __lM, int __lN) : base("")
        {
            ErrType = ErrorType.Deserialization;
            Argument = argument;
            RequestedType = null;
            Site = __lM;
            Line = __lN;
        }

        public XMLMessageException(Type requestedType, string argument, string __lM, int __lN) : base("")
        {
            ErrType = ErrorType.TypeMismatch;
            Argument = argument;
            RequestedType = requestedType;
            Site = __lM;
            Line = __lN;
        }

        /// <summary>
        /// Keeps the file as Argument and wraps the underlying exception as InnerException.
        /// </summary>
        public XMLMessageException(FileInfo argument, Exception inner, string __lM, int __lN) : base(string.Empty, inner)
        {
            ErrType = ErrorType.BadFile;
            Argument = argument;
            RequestedType = null;
            Site = __lM;
            Line = __lN;
        }

        public enum ErrorType
        {
            Serialization = 0,
            Deserialization = 1,
            TypeMismatch = 2,
            BadFile = 3
        }
    }
}
