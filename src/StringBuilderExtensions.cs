/*
 * Inserts text at a StringBuilder's start and returns the same builder.
 */
using System.Text;

namespace GALLANIX.WebServer.Services
{
    public static class StringBuilderExtensions
    {
        public static StringBuilder Prepend(this StringBuilder sb, string content) => sb.Insert(0, content);
    }
}
