/*
 * Turns XML message text into typed message objects and back. Incoming text, whether from a
 * string, a StringBuilder or a file whose lines are joined with spaces, goes to _StringToObject.
 * That method reads the root element name, maps it to a type name and resolves the type through a
 * shared name-to-type cache kept in the application cache, then creates an instance and fills it
 * from the XML. The public overloads add type checks and choose between returning null and
 * throwing XMLMessageException, passing the original caller's member name and line through each
 * layer. Outgoing objects are encoded as XML, and for logging, certain credential messages are
 * replaced by short summaries from a static handler table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace GALLANIX.WebServer.Services
{
    public class XMLMessageHelperServiceImpl : IXMLMessageHelperService
    {
        ICVManagedLoggerService Logger { get; }
        IApplicationCacheService Cache { get; }
        XmlManagedMsg.XMLEncoder Encoder { get; }
        XmlManagedMsg.XMLDecoder Decoder { get; }

        /// <summary>
        /// Keyed by exact runtime type; it is filled once in the static constructor and afterwards
        /// only read, by ConvertToLoggableString.
        /// </summary>
        static IDictionary<Type, Func<CSMessageBase, ICVManagedLoggerService, string>> ConditionalDataHandlers { get; }
        /// <summary>
        /// Guards the check-and-create of the shared type cache, so only one thread builds and
        /// stores it.
        /// </summary>
        static readonly object MessageTypeCacheLock = new object();


        #region .cctor
        static XMLMessageHelperServiceImpl()
        {
            ConditionalDataHandlers = new Dictionary<Type, Func<CSMessageBase, ICVManagedLoggerService, string>>();
            ConditionalDataHandlers.Add(
                typeof(DM2ContentIndexingMsg.CheckCredentialReq),
                (pr, logger) => 
                {
                    // The request summary names only the user and leaves out the rest of the login
                    // request.
                    DM2ContentIndexingMsg.CheckCredentialReq credentialReq = (DM2ContentIndexingMsg.CheckCredentialReq)pr;
                    return $"Login request from [{credentialReq.username ?? "<unspecified>"}] username";
                });

            ConditionalDataHandlers.Add(
                typeof(DM2ContentIndexingMsg.CheckCredentialResp),
                (pr, logger) =>
                {
                    // Reports failure when no token came back, quoting the first error's log
                    // message if there is one, and otherwise names the user; the token itself
                    // never appears in the output. A failure while building the summary is logged
                    // and returned as text instead of thrown.
                    try
                    {
                        DM2ContentIndexingMsg.CheckCredentialResp credentialResp = (DM2ContentIndexingMsg.CheckCredentialResp)pr;
                        if (String.IsNullOrEmpty(credentialResp.token))
                            return $"Login failed [{credentialResp.errList?.FirstOrDefault()?.errLogMessage}]";
                        else
                            return $"Login is successful for user [{credentialResp.userName}]";
                    }
                    catch (Exception ex)
                    {
                        logger.Write(Severity.Error, ex);
                        return $"Error logging response [{ex.Message}]";
                    }
                });
        }
        #endregion

        #region ctor
        public XMLMessageHelperServiceImpl(IApplicationCacheService cache, ICVManagedLoggerService logger)
        {
            Logger = logger;
            Cache = cache;
            Encoder = new XmlManagedMsg.XMLEncoder();
            Decoder = new XmlManagedMsg.XMLDecoder();
        }
        #endregion

        #region private
        /// <summary>
        /// Returns null when the text is empty, has no usable root element, names no known type, or
        /// decodes to an object that is not a ProcessingInfoBase; each of these cases logs an error
        /// except the last. _type is still set whenever the type was found.
        /// </summary>
        ProcessingInfoBase _StringToObject(string _xml, out Type _type)
        {
            object obj = null;
            _type = null;
            // Null input becomes empty, so the checks below need no null test.
            string xml = _xml?.Trim() ?? String.Empty;
            if (!String.IsNullOrWhiteSpace(xml))
            {
                // Skips an XML declaration by cutting everything up to its first '>'; the decoder
                // later reads the original _xml, declaration included.
                if (xml.StartsWith("<?"))
                {
                    int index = xml.IndexOf('>') + 1;
                    xml = xml.Substring(index, xml.Length - index).Trim();
                }
                if (xml.Length > 0 && xml[0] == '<')
                {
                    // The root name ends at the first space, '/' or '>'. Example: for
                    // <App_GenericResp errorCode="0"/> the space is at index 16, so typeName is
                    // the 15 characters App_GenericResp. If none of those characters occurs, the
                    // length is 0 and the empty name falls through to the error branch.
                    int index = xml.IndexOfAny(new char[] { ' ', '/', '>' });
                    string typeName = xml.Substring(1, index == -1 ? 0 : index - 1);
                    if (!String.IsNullOrWhiteSpace(typeName))
                    {
                        // Only the first underscore is rewritten, so App_GenericResp becomes
                        // AppMsg.GenericResp, the qualified name used as the cache key and for the
                        // assembly lookup; a name with no underscore is rejected.
                        if ((index = typeName.IndexOf('_')) != -1)
                        {
                            typeName = typeName.Substring(0, index) + @"Msg." + typeName.Substring(index + 1);

                            #region local message type cache
                            Dictionary<string, Type> messageTypeCache;

                            // The cache lives in the application cache under MessageTypeCache with
                            // a permanent rule, so every instance of this service shares one
                            // dictionary; it is seeded with seven names resolved directly from
                            // their types.
                            lock (MessageTypeCacheLock)
                            if (!Cache.TryGet("MessageTypeCache", out messageTypeCache))
                            {
                                messageTypeCache = new Dictionary<string, Type>(1024);
                                messageTypeCache.Add("AppMsg.GenericResp", new AppMsg.GenericResp().GetType());
                                messageTypeCache.Add("CVInstallManagerMsg.ActiveDirectory", new CVInstallManagerMsg.ActiveDirectory().GetType());
                                messageTypeCache.Add("EVGuiMsg.GenericResp", new EVGuiMsg.GenericResp().GetType());
                                messageTypeCache.Add("TMMsgMsg.GenericResp", new TMMsgMsg.GenericResp().GetType());
                                messageTypeCache.Add("WorkflowMsg.GenericResp", new WorkflowMsg.GenericResp().GetType());
                                messageTypeCache.Add("WebReportMsg.CCClient", new WebReportMsg.CCClient().GetType());
                                messageTypeCache.Add("QSDKLoginMsg.QHeaderMsg", new QSDKLoginMsg.QHeaderMsg().GetType());
                                Cache.Set("MessageTypeCache", messageTypeCache, ApplicationCacheEvictionRule.Permanent);
                            };

                            // This first lookup also runs under the lock, because Dictionary gives
                            // no guarantee for a reader overlapping a writer; the second lookup
                            // under the lock keeps two threads from both scanning and adding the
                            // same name, which would throw on the duplicate key.
                            bool cachedType;
                            lock (messageTypeCache)
                                cachedType = messageTypeCache.TryGetValue(typeName, out _type);
                            if (!cachedType)
                            {
                                lock (messageTypeCache)
                                {
                                    if (!messageTypeCache.TryGetValue(typeName, out _type))
                                    {
                                        Logger.Write(Severity.Verbose, $"[{typeName}] type definition not found in local cache, searching...");
                                        // On a miss, only assemblies whose full name starts with
                                        // CVXmlManagedMsg, ignoring case, are searched, and the
                                        // first one containing the name wins and is cached. A name
                                        // found nowhere is not cached, so each later request for
                                        // it scans again.
                                        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                                        {
                                            if (assembly.FullName.StartsWith("CVXmlManagedMsg", StringComparison.InvariantCultureIgnoreCase))
                                            {
                                                if ((_type = assembly.GetType(typeName, false)) != null)
                                                {
                                                    Logger.Write(Severity.Verbose, $"[{typeName}] type definition found : [{assembly.FullName}]");
                                                    messageTypeCache.Add(typeName, _type);
                                                    break;
                                                }
                                                else
                                                {
                                                    Logger.Write(Severity.Trace, $"assembly [{assembly.FullName}] does not contain [{typeName}] type definition.");
                                                }
                                            }
                                        }

                                    }
                                }
                            }
                            else
                                Logger.Write(Severity.Verbose, $"[{typeName}] type definition found in local cache, instantiating...");

                            if (_type == null)
                            {
                                Logger.Write(Severity.Error, $"unable to find type definition for [{typeName}]");
                            }
                            // Creating the instance needs a public parameterless constructor; the
                            // object is then filled by decoding the untrimmed _xml into it.
                            if (_type != null)
                            {
                                obj = Activator.CreateInstance(_type);
                                XmlManagedMsg.XMLDecoder.Unserialize(_xml, obj);
                            }
                            #endregion 
                        }
                        else
                            Logger.Write(Severity.Error, $"incorrect type definition : [{typeName}]");
                    }
                    else
                        Logger.Write(Severity.Error, $"incorrect type definition : [{typeName}]");
                }
            }

            if (obj == null)
                Logger.Write(Severity.Error, $"unable to instantiate object for message : {_xml}.");

            // An object that is not a ProcessingInfoBase comes back as null without the error log
            // above.
            return obj as ProcessingInfoBase;
        }
        #endregion

        #region public
        /// <summary>
        /// CallerMemberName and CallerLineNumber fill __lM and __lN with the caller's member and
        /// line. The overloads below forward these values, so the exception names the first outside
        /// caller rather than a wrapper.
        /// </summary>
        public ProcessingInfoBase ConvertToObject(string xml, out Type type, bool throwOnError = true, [System.Runtime.CompilerServices.CallerMemberName] string __lM = "", [System.Runtime.CompilerServices.CallerLineNumber] int __lN = 0)
        {
            ProcessingInfoBase obj = _StringToObject(xml, out type);
            if (obj == null)
            {
                if (throwOnError)
                    throw new XMLMessageException(xml, __lM, __lN);
            }

            return obj;
        }
        public T ConvertToObject<T>(string xml, bool throwOnError = true, [System.Runtime.CompilerServices.CallerMemberName] string __lM = "", [System.Runtime.CompilerServices.CallerLineNumber] int __lN = 0) where T : ProcessingInfoBase, new() 
        {
            ProcessingInfoBase obj = ConvertToObject(xml, out Type type, throwOnError, __lM, __lN);

            // Requires exactly T, so a subclass of T or any other message is rejected; the result
            // is set to null, and with throwOnError the exception names the expected type. With
            // throwOnError true, a failed parse has already thrown inside the call above.
            if (type == null || !type.Equals(typeof(T)))
            {
                obj = null;
                if (throwOnError)
                    throw new XMLMessageException(typeof(T), xml, __lM, __lN);
            }

            return obj as T;
        }
        /// <summary>
        /// Reads into the caller's instance instead of resolving the type from the root element. A
        /// result that is not a T becomes null, and a decoder exception is either turned into null
        /// or rethrown with its original stack trace.
        /// </summary>
        public T ConvertToObject<T>(string xml, T instance, bool throwOnError = true, [System.Runtime.CompilerServices.CallerMemberName] string __lM = "", [System.Runtime.CompilerServices.CallerLineNumber] int __lN = 0) where T : ProcessingInfoBase, new() 
        {
            T t = null;
            try
            {
                t = XmlManagedMsg.XMLDecoder.ReadXml(xml, instance) as T;
            }
            catch
            {
                t = null;
                if (throwOnError)
                    throw;
            }

            return t;
        }
        public ProcessingInfoBase ConvertToObject(StringBuilder sb, out Type type, bool throwOnError = true, [System.Runtime.CompilerServices.CallerMemberName] string __lM = "", [System.Runtime.CompilerServices.CallerLineNumber] int __lN = 0)
        {
            return ConvertToObject(sb.ToString(), out type, throwOnError, __lM, __lN);
        }
        public T ConvertToObject<T>(StringBuilder sb, bool throwOnError = true, [System.Runtime.CompilerServices.CallerMemberName] string __lM = "", [System.Runtime.CompilerServices.CallerLineNumber] int __lN = 0) where T : ProcessingInfoBase, new() 
        {
            return ConvertToObject<T>(sb.ToString(), throwOnError, __lM, __lN);
        }
        public T ConvertToObject<T>(StringBuilder sb, T instance, bool throwOnError = true, [System.Runtime.CompilerServices.CallerMemberName] string __lM = "", [System.Runtime.CompilerServices.CallerLineNumber] int __lN = 0) where T : ProcessingInfoBase, new() 
        {
            return ConvertToObject(sb.ToString(), instance, throwOnError, __lM, __lN);
        }
        /// <summary>
        /// File lines are joined with single spaces, so line breaks inside text content become
        /// spaces. If the read fails and throwOnError is false, the empty string goes on to the
        /// string overload, which logs and returns null.
        /// </summary>
        public ProcessingInfoBase ConvertToObject(FileInfo file, out Type type, bool throwOnError = true, [System.Runtime.CompilerServices.CallerMemberName] string __lM = "", [System.Runtime.CompilerServices.CallerLineNumber] int __lN = 0) 
        {
            type = null;
            string xml = String.Empty;
            try
            {
                xml = String.Join(" ", File.ReadAllLines(file.FullName));
            }
            catch (Exception ex)
            {
                type = null;
                if (throwOnError)
                    throw new XMLMessageException(file, ex, __lM, __lN);
            }
            return ConvertToObject(xml, out type, throwOnError, __lM, __lN);
        }
        /// <summary>
        /// Same file read as above, followed by the exact-type check of the generic string
        /// overload.
        /// </summary>
        public T ConvertToObject<T>(FileInfo file, bool throwOnError = true, [System.Runtime.CompilerServices.CallerMemberName] string __lM = "", [System.Runtime.CompilerServices.CallerLineNumber] int __lN = 0) where T : ProcessingInfoBase, new() 
        {
            string xml = String.Empty;
            try
            {
                xml = String.Join(" ", File.ReadAllLines(file.FullName));
            }
            catch (Exception ex)
            {
                if (throwOnError)
                    throw new XMLMessageException(file, ex, __lM, __lN);
            }

            return ConvertToObject<T>(xml, throwOnError, __lM, __lN);
        }
        public T ConvertToObject<T>(FileInfo file, T instance, bool throwOnError = true, [System.Runtime.CompilerServices.CallerMemberName] string __lM = "", [System.Runtime.CompilerServices.CallerLineNumber] int __lN = 0) where T : ProcessingInfoBase, new() 
        {
            string xml = String.Empty;
            try
            {
                xml = String.Join(" ", File.ReadAllLines(file.FullName));
            }
            catch (Exception ex)
            {
                if (throwOnError)
                    throw new XMLMessageException(file, ex, __lM, __lN);
            }
            return ConvertToObject(xml, instance, throwOnError, __lM, __lN);
        }

        /// <summary>
        /// Encoding failures are rethrown as XMLMessageException carrying the encoder's message and
        /// the caller's member and line.
        /// </summary>
        public string ConvertToString(ProcessingInfoBase @object, [System.Runtime.CompilerServices.CallerMemberName] string __lM = "", [System.Runtime.CompilerServices.CallerLineNumber] int __lN = 0)
        {
            try
            {
                return XmlManagedMsg.XMLEncoder.encode(@object);
            }
            catch (Exception ex)
            {
                throw new XMLMessageException((CSMessageBase)@object, ex.Message, __lM, __lN);
            }

        }

        /// <summary>
        /// A message whose type has a handler in ConditionalDataHandlers is replaced by that
        /// handler's summary. Every other message is written as unindented XML by a new encoder
        /// created for each call.
        /// </summary>
        public string ConvertToLoggableString(CSMessageBase @object, [System.Runtime.CompilerServices.CallerMemberName] string __lM = "", [System.Runtime.CompilerServices.CallerLineNumber] int __lN = 0)
        {
            try
            {
                if (ConditionalDataHandlers.TryGetValue(@object.GetType(), out Func<CSMessageBase, ICVManagedLoggerService, string> handler))
                    return handler(@object, Logger);

                XmlManagedMsg.XMLEncoder encoder = new XmlManagedMsg.XMLEncoder();
                encoder.SetNoIndent();
                return encoder.write(@object, false, true);
            }
            catch (Exception ex)
            {
                throw new XMLMessageException(@object, ex.Message, __lM, __lN);
            }
        }

        /// <summary>
        /// Only creates T with its parameterless constructor and logs a trace line; nothing is
        /// decoded into it.
        /// </summary>
        public T GetInstance<T>([System.Runtime.CompilerServices.CallerMemberName] string __lM = "", [System.Runtime.CompilerServices.CallerLineNumber] int __lN = 0) where T : ProcessingInfoBase, new() 
        {
            T t = new T();
            Logger.Write(Severity.Trace, $"type {typeof(T)} object instantiated successfully.");
            return t;
        }
        /// <summary>
        /// Passes the text straight to the decoder's tag-type lookup.
        /// </summary>
        public Enum GetTagType(string xml)
        {
            return XmlManagedMsg.XMLDecoder.getTagType(xml);
        }
        #endregion
    }
}
