namespace GALLANIX.WebServer.Request
{
    /// <summary>
    /// Names of request headers the web server reads.
    /// </summary>
    public struct HeaderKeys
    {
        public const string HEADER_LOGIN = "Username";
        public const string HEADER_PASSWORD = "Password";
    }
}
