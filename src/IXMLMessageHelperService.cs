/*
 * Contract for turning XML into ProcessingInfoBase message objects and back into strings.
 * ConvertToObject accepts a string, StringBuilder or FileInfo source in three forms each: untyped
 * with the detected Type as out, generic T, or generic T filling a supplied instance. throwOnError
 * defaults to true throughout.
 */
using System;
using System.Text;
using System.IO;
using System.Runtime.CompilerServices;

namespace GALLANIX.WebServer.Services
{
    public interface IXMLMessageHelperService
    {

        /// <summary>
        /// __lM and __lN carry CallerMemberName and CallerLineNumber, so when left out they become
        /// the calling member's name and source line; callers normally omit them.
        /// </summary>
        ProcessingInfoBase ConvertToObject(string xml, out Type type, bool throwOnError = true, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0);
        /// <summary>
        /// The new() constraint lets an implementation create T itself when no instance is given.
        /// </summary>
        T ConvertToObject<T>(string xml, bool throwOnError = true, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0) where T : ProcessingInfoBase, new();
        T ConvertToObject<T>(string xml, T instance, bool throwOnError = true, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0) where T : ProcessingInfoBase, new();

        ProcessingInfoBase ConvertToObject(StringBuilder sb, out Type type, bool throwOnError = true, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0);
        T ConvertToObject<T>(StringBuilder sb, bool throwOnError = true, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0) where T : ProcessingInfoBase, new();
        T ConvertToObject<T>(StringBuilder sb, T instance, bool throwOnError = true, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0) where T : ProcessingInfoBase, new();

        ProcessingInfoBase ConvertToObject(FileInfo file, out Type type, bool throwOnError = true, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0);
        T ConvertToObject<T>(FileInfo file, bool throwOnError = true, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0) where T : ProcessingInfoBase, new();
        T ConvertToObject<T>(FileInfo file, T instance, bool throwOnError = true, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0) where T : ProcessingInfoBase, new();

        string ConvertToString(ProcessingInfoBase @object, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0);

        /// <summary>
        /// Takes a CSMessageBase rather than the ProcessingInfoBase that ConvertToString takes.
        /// </summary>
        string ConvertToLoggableString(CSMessageBase @object, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0);

        T GetInstance<T>([CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0) where T : ProcessingInfoBase, new();

        /// <summary>
        /// Returns the tag type as a plain Enum, so callers must cast to the concrete enum.
        /// </summary>
        Enum GetTagType(string xml);
    }
}
