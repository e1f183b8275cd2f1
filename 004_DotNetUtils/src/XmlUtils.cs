/*
 * Converts between the System.Xml DOM types and the LINQ to XML types by reading one side through
 * an XmlReader into the other. It also adds two small lookup and append helpers for XmlDocument.
 */
using System.Xml;
using System.Xml.Linq;

namespace DotNetUtils
{
    public static class XmlUtils
    {
        public static XElement ToXElement(this XmlNode xmlElement)
        {
            // ReadSubtree limits the reader to this node and its descendants, so only that element
            // is copied.
            return XElement.Load(xmlElement.CreateNavigator().ReadSubtree());
        }

        public static XmlDocument ToXmlDocument(this XElement xElement)
        {
            XmlDocument xmlDocument = new XmlDocument();
            using (var xmlReader = xElement.CreateReader())
            {
                xmlDocument.Load(xmlReader);
            }

            return xmlDocument;
        }

        public static XmlDocument ToXmlDocument(this XDocument xDocument)
        {
            XmlDocument xmlDocument = new XmlDocument();
            using (var xmlReader = xDocument.CreateReader())
            {
                xmlDocument.Load(xmlReader);
            }

            return xmlDocument;
        }

        public static XDocument ToXDocument(this XmlDocument xmlDocument)
        {
            using (var nodeReader = new XmlNodeReader(xmlDocument))
            {
                // MoveToContent skips the declaration, comments and whitespace before the root, so
                // these are not carried into the XDocument.
                nodeReader.MoveToContent();
                return XDocument.Load(nodeReader);
            }
        }

        public static string SelectSingleNodeInnerTextOrDefault(this XmlElement node, string name, string def)
        {
            // name is an XPath expression relative to node. With no match def is returned, and a
            // match with no text gives "".
            var subNode = node.SelectSingleNode(name);
            return subNode == null ? def : subNode.InnerText;
        }

        public static XmlElement CreateAddElementWithStringText(this XmlDocument doc, string name, string value,
            XmlNode parent)
        {
            // The element has no namespace and is added as the last child of parent.
            XmlElement newElem = (XmlElement) doc.CreateNode(XmlNodeType.Element, name, "");
            newElem.InnerText = value;
            parent.AppendChild(newElem);
            return newElem;
        }
    }
}
