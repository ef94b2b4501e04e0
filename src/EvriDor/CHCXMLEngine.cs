using System.Xml;

namespace EvriDor
{
    /// <summary>
    /// Builds the XML messages sent to the client, one document per message.
    /// </summary>
    public class CHCXMLEngine
    {
        XmlDocument xmlDoc = new XmlDocument();

        public XmlNode AddNode(string name, string value)
        {
            XmlNode node = xmlDoc.CreateElement(name);
            node.InnerText = value;
            xmlDoc.AppendChild(node);
            return node;
        }

        public XmlNode AddNode(string name, string value, ref XmlNode parent)
        {
            XmlNode node = xmlDoc.CreateElement(name);
            node.InnerText = value;
            parent.AppendChild(node);
            return node;
        }
    }
}
