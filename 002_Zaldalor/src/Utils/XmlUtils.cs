/*
 * Small XmlDocument helpers: parse a string, walk down by child indexes, make an element with
 * text, and write a document out with indentation.
 */
using System.IO;
using System.Xml;

namespace Zaldalor.Utils
{
    public static class XmlUtils
    {
        public static XmlDocument LoadText(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc;
        }

        /// <summary>Walks down from node, taking the child at each index of childPath in turn.</summary>
        public static XmlNode GetNode(XmlNode node, int[] childPath)
        {
            // An empty path returns node itself. Indexes count every child node, including text
            // and comment nodes.
            foreach (int i in childPath) node = node.ChildNodes[i];
            return node;
        }

        public static XmlElement MakeElement(XmlDocument doc, string name, string text)
        {
            XmlElement e = doc.CreateElement(name);
            e.InnerText = text;
            return e;
        }

        public static string ToIndentedString(XmlDocument doc)
        {
            var sw = new StringWriter();
            // Disposing the writer flushes it into sw before sw is read.
            using (var xw = new XmlTextWriter(sw) { Formatting = Formatting.Indented })
            {
                doc.WriteTo(xw);
            }
            return sw.ToString();
        }
    }
}
