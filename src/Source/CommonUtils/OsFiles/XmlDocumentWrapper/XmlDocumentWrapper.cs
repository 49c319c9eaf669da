/*
 * Forwards Load and SelectNodes to one XmlDocument created with the wrapper. Each Load replaces
 * the document's content, so later queries see only the most recently loaded file.
 */
using System.Xml;

namespace CommonUtils.OsFiles.XmlDocumentWrapper
{
    public class XmlDocumentWrapper : IXmlDocumentWrapper
    {
        private XmlDocument m_xmlDocument;

        public XmlDocumentWrapper()
        {
            m_xmlDocument = new XmlDocument();
        }

        public void Load(string path)
        {
            m_xmlDocument.Load(path);
        }

        public XmlNodeList SelectNodes(string xpath)
        {
            return m_xmlDocument.SelectNodes(xpath);
        }
    }
}
