/*
 * Pairs a source string with its replacement, as two internal fields.
 */
namespace GALLANIX.WebServer.Services
{
    internal struct ReplaceStringStruct
    {
        internal string sourceString;
        internal string replaceString;
    }
}
