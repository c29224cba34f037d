// A plain stand-in for the host framework's SensitiveString: only what the environment calls.
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace CloudStairsFramework.Domain.Data
{
    /// <summary>
    /// A string that XmlSerializer writes as the element's text; an empty element reads back as "".
    /// </summary>
    public class SensitiveString : IXmlSerializable
    {
        private string _value = "";

        public static implicit operator SensitiveString(string value)
        {
            return new SensitiveString { _value = value ?? "" };
        }

        public override string ToString()
        {
            return _value;
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            _value = reader.ReadElementContentAsString();
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteString(_value);
        }
    }
}
