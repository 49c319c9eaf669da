/*
 * Returns a new XmlDocumentWrapper on every call, so no two callers share a loaded document.
 */
namespace CommonUtils.OsFiles.XmlDocumentWrapper
{
    public class XmlDocumentWrapperProvider : IXmlDocumentWrapperProvider
    {
        public IXmlDocumentWrapper GetXmlDocumentWrapper()
        {
            return new XmlDocumentWrapper();
        }
    }
}
