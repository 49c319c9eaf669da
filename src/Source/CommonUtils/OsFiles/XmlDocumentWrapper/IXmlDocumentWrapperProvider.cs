/*
 * Supplies IXmlDocumentWrapper instances to code that reads XML.
 */
namespace CommonUtils.OsFiles.XmlDocumentWrapper
{
    public interface IXmlDocumentWrapperProvider
    {
        IXmlDocumentWrapper GetXmlDocumentWrapper();
    }
}
