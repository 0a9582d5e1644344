// Stand-in for the maker's XML message library: the base message types, and the encoder and
// decoder that turn messages into XML and back. A message's root tag is its family prefix and its
// class name (AppMsg.GenericResp is <App_GenericResp>); simple members are attributes, objects and
// list items are child elements named after the member.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace XmlManagedMsg
{
    public abstract class CSMessageBase
    {
        /// <summary>
        /// The attributes and child elements of the decoded XML that no member of the type names;
        /// the encoder writes them back.
        /// </summary>
        internal readonly List<XObject> Unnamed = new List<XObject>();
    }

    public class ProcessingInfoBase : CSMessageBase
    {
        public CvEntitiesMsg.ProcessingInstructionInfo processinginstructioninfo;
    }

    /// <summary>
    /// The message family a root tag names.
    /// </summary>
    public enum MessageFamily
    {
        Unknown, App, Api, CvEntities, CVGui, EVGui, TMMsg, WebReport, Ida, DM2ContentIndexing,
        StorageProvisioning, LogMonitoring, JobManager, Workflow, Common, BlockReplication, databrowse, VirtualServer
    }

    public class XMLEncoder
    {
        public bool Indent { get; private set; } = true;

        public void SetNoIndent() => Indent = false;

        public static string encode(object message) => new XMLEncoder().write(message, false, false);

        public static string encodeForLogging(object message)
        {
            var encoder = new XMLEncoder();
            encoder.SetNoIndent();
            return encoder.write(message, false, true);
        }

        public string encodeObject(object message) => write(message, false, false);

        /// <summary>
        /// Writes the message; with declaration the XML declaration comes first, and forLogging
        /// writes one line whatever the indent setting.
        /// </summary>
        public string write(object message, bool declaration, bool forLogging)
        {
            if (message == null)
                return string.Empty;
            var element = ToElement(TagName(message.GetType()), message);
            var settings = new XmlWriterSettings { OmitXmlDeclaration = !declaration, Indent = Indent && !forLogging };
            var sb = new StringBuilder();
            using (var writer = XmlWriter.Create(sb, settings))
                element.WriteTo(writer);
            return sb.ToString();
        }

        public static string TagName(Type type)
        {
            string ns = type.Namespace ?? string.Empty;
            ns = ns.Substring(ns.LastIndexOf('.') + 1);
            string prefix = ns.EndsWith("Msg") ? ns.Substring(0, ns.Length - 3) : ns;
            return prefix.Length == 0 ? type.Name : prefix + "_" + type.Name;
        }

        static XElement ToElement(string name, object value)
        {
            var element = new XElement(name);
            foreach (var member in XmlMember.Of(value.GetType()))
            {
                object item = member.Get(value);
                if (item == null)
                    continue;
                if (XmlMember.IsSimple(item.GetType()))
                    element.SetAttributeValue(member.Name, XmlMember.Format(item));
                else if (item is IEnumerable list && !(item is string))
                {
                    foreach (var entry in list)
                    {
                        if (entry == null)
                            continue;
                        element.Add(XmlMember.IsSimple(entry.GetType())
                            ? new XElement(member.Name, XmlMember.Format(entry))
                            : ToElement(member.Name, entry));
                    }
                }
                else
                    element.Add(ToElement(member.Name, item));
            }
            if (value is CSMessageBase message)
                foreach (var unnamed in message.Unnamed)
                    element.Add(unnamed is XAttribute attribute ? new XAttribute(attribute) : new XElement((XElement)unnamed));
            return element;
        }
    }

    public class XMLDecoder
    {
        /// <summary>
        /// Fills instance from the XML; with no instance, the root tag picks the message type.
        /// Returns the filled object, or null when no type fits the root tag. With namespaces,
        /// the root tag's class is looked for in those namespaces as well. An empty text leaves the
        /// instance as it was handed. Of several elements (FOR XML PATH rows) the first is read.
        /// </summary>
        public static object ReadXml(string xml, object instance = null, params string[] namespaces)
        {
            if (string.IsNullOrEmpty(xml))
                return instance;
            using var reader = XmlReader.Create(new System.IO.StringReader(xml), new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment });
            reader.MoveToContent();
            var root = (XElement)XNode.ReadFrom(reader);
            instance ??= CreateByTag(root.Name.LocalName, namespaces);
            if (instance != null)
                Fill(root, instance);
            return instance;
        }

        public static object Unserialize(string xml, object instance = null) => ReadXml(xml, instance);

        public static Enum getTagType(string xml)
        {
            string tag = XElement.Parse(xml).Name.LocalName;
            int index = tag.IndexOf('_');
            return index > 0 && Enum.TryParse(tag.Substring(0, index), out MessageFamily family) ? family : MessageFamily.Unknown;
        }

        /// <summary>
        /// The type named by a root tag such as App_GenericResp (AppMsg.GenericResp), among the
        /// loaded message assemblies.
        /// </summary>
        public static Type TypeOfTag(string tag, params string[] namespaces)
        {
            int index = tag.IndexOf('_');
            var names = new List<string> { index == -1 ? tag : tag.Substring(0, index) + "Msg." + tag.Substring(index + 1) };
            names.AddRange(namespaces.Select(ns => ns + "." + tag.Substring(index + 1)));
            return names.SelectMany(name => AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name, false))).FirstOrDefault(t => t != null);
        }

        static object CreateByTag(string tag, string[] namespaces)
        {
            var type = TypeOfTag(tag, namespaces);
            return type == null ? null : Activator.CreateInstance(type);
        }

        static void Fill(XElement element, object target)
        {
            var members = XmlMember.Of(target.GetType()).ToList();
            if (target is CSMessageBase message)
                message.Unnamed.AddRange(element.Attributes().Cast<XObject>().Concat(element.Elements())
                    .Where(node => !members.Any(m => string.Equals(m.Name, node is XAttribute a ? a.Name.LocalName : ((XElement)node).Name.LocalName, StringComparison.OrdinalIgnoreCase))));
            foreach (var member in members)
            {
                var attribute = element.Attributes().FirstOrDefault(a => string.Equals(a.Name.LocalName, member.Name, StringComparison.OrdinalIgnoreCase));
                var children = element.Elements().Where(e => string.Equals(e.Name.LocalName, member.Name, StringComparison.OrdinalIgnoreCase)).ToList();
                Type type = member.Type;
                if (XmlMember.IsSimple(Nullable.GetUnderlyingType(type) ?? type))
                {
                    string text = attribute?.Value ?? children.FirstOrDefault()?.Value;
                    if (text != null)
                        member.Set(target, XmlMember.Parse(text, type));
                }
                else if (type.IsArray || (typeof(IList).IsAssignableFrom(type) && type.IsGenericType))
                {
                    if (children.Count == 0)
                        continue;
                    Type itemType = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                    var items = children.Select(c => XmlMember.IsSimple(itemType) ? XmlMember.Parse(c.Value, itemType) : FillNew(c, itemType)).ToList();
                    if (type.IsArray)
                    {
                        var array = Array.CreateInstance(itemType, items.Count);
                        for (int i = 0; i < items.Count; i++)
                            array.SetValue(items[i], i);
                        member.Set(target, array);
                    }
                    else
                    {
                        var list = (IList)Activator.CreateInstance(type);
                        foreach (var item in items)
                            list.Add(item);
                        member.Set(target, list);
                    }
                }
                else if (children.Count > 0 && !type.IsAbstract && !type.IsInterface)
                    member.Set(target, FillNew(children[0], type));
            }
        }

        static object FillNew(XElement element, Type type)
        {
            object value = Activator.CreateInstance(type);
            Fill(element, value);
            return value;
        }
    }

    /// <summary>
    /// A public field or settable property of a message.
    /// </summary>
    class XmlMember
    {
        public string Name;
        public Type Type;
        public Func<object, object> Get;
        public Action<object, object> Set;

        public static IEnumerable<XmlMember> Of(Type type)
        {
            foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
                yield return new XmlMember { Name = field.Name, Type = field.FieldType, Get = field.GetValue, Set = field.SetValue };
            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                if (property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0)
                    yield return new XmlMember { Name = property.Name, Type = property.PropertyType, Get = property.GetValue, Set = property.SetValue };
        }

        public static bool IsSimple(Type type) =>
            type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(Guid);

        public static string Format(object value) => value switch
        {
            bool b => b ? "true" : "false",
            DateTime d => d.ToString("o", CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()
        };

        public static object Parse(string text, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string))
                return text;
            if (type.IsEnum)
                return Enum.Parse(type, text, true);
            if (type == typeof(bool))
                return text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
            if (type == typeof(Guid))
                return Guid.Parse(text);
            if (type == typeof(DateTime))
                return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}

namespace XmlManagedMsg.QCommonMsg
{
    /// <summary>
    /// Result codes of the native calls; zero is success.
    /// </summary>
    public enum QRESULT
    {
        Q_SUCCESS = 0
    }
}
