/*
 * Carries a database failure as one of four error categories plus an optional ProcessingInfoBase
 * payload. Every shorter constructor fills in defaults and chains down to the four-argument one,
 * which is the only place the two properties are set.
 */
using System;

namespace GALLANIX.WebServer.Services
{
    public class CVDBException : Exception
    {

        public enum DBErrorType
        {
            AccessDenied,
            NotFound,
            DuplicateEntry,
            GenericError
        }
        public DBErrorType ErrorType { get; }

        public ProcessingInfoBase ErrorData { get; }

        /// <summary>
        /// An omitted message becomes an empty string rather than null, and ErrorData stays null.
        /// </summary>
        public CVDBException(DBErrorType errorType) : this(errorType, "")
        {

        }
        public CVDBException(DBErrorType errorType, ProcessingInfoBase errorData) : this(errorType, "", errorData)
        {
        }

        public CVDBException(DBErrorType errorType, string message) : this(errorType, message, null)
        {
        }
        public CVDBException(DBErrorType errorType, string message, ProcessingInfoBase errorData) : this(errorType, message, errorData, null)
        {
        }
        public CVDBException(DBErrorType errorType, string message, ProcessingInfoBase errorData, Exception innerException) : base(message, innerException)
        {
            ErrorType = errorType;
            ErrorData = errorData;
        }
    }
}
