/*
 * Loads an XML file, then answers XPath node queries over it.
 */
using System.Xml;

namespace CommonUtils.OsFiles.XmlDocumentWrapper
{
    public interface IXmlDocumentWrapper
    {
        void Load(string path);

        XmlNodeList SelectNodes(string xpath);
    }
}
