// Stand-in for the maker's XML message library: the base message types and the XML encoder.
namespace XmlManagedMsg
{
    public abstract class CSMessageBase
    {
    }

    public class ProcessingInfoBase : CSMessageBase
    {
    }

    public class XMLEncoder
    {
        public bool Indent { get; private set; } = true;

        public void SetNoIndent() => Indent = false;
    }
}
