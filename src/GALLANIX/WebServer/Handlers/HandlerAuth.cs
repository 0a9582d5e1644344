namespace GALLANIX.WebServer.Handlers
{
    /// <summary>
    /// Exit codes a handler returns in place of an HTTP status; they stay below 100 so that
    /// HandlerException can tell them from HTTP codes.
    /// </summary>
    public class HandlerAuth
    {
        public enum ExitCode
        {
            X_OK = 0,
            X_BadRequest = 1,
            X_Forbidden = 2,
            X_NotFound = 3,
            X_Conflict = 4,
            X_ServerError = 5,
            X_RestAPIInternalError = 6
        }
    }
}
