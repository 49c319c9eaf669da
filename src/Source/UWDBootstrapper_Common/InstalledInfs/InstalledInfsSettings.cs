/*
 * Reads the INF cache XML during construction. Each /Infs/Inf element becomes an InstalledInf
 * holding its Name and PublishedName texts, kept in document order, and an empty <Infs /> gives an
 * empty list. The list is filled only in the constructor.
 */
using System.Collections.Generic;
using System.Xml;
using CommonUtils.OsFiles.XmlDocumentWrapper;

namespace UWDBootstrapper_Common.InstalledInfs
{
    // The INF cache file: <Infs> holding an <Inf><ID/><Name/><PublishedName/></Inf> for each installed INF
    public class InstalledInfsSettings
    {
        private List<InstalledInf> m_installedInfs;

        public List<InstalledInf> InstalledInfs
        {
            get
            {
                return m_installedInfs;
            }
        }

        public InstalledInfsSettings(string path, IXmlDocumentWrapper xmlDocument)
        {
            m_installedInfs = new List<InstalledInf>();

            xmlDocument.Load(path);
            foreach (XmlNode infNode in xmlDocument.SelectNodes("/Infs/Inf"))
            {
                InstalledInf installedInf = new InstalledInf();
                // If an Inf element lacks a Name or PublishedName child, the indexer returns null
                // and reading InnerText throws NullReferenceException.
                installedInf.Name = infNode["Name"].InnerText;
                installedInf.PublishedName = infNode["PublishedName"].InnerText;

                m_installedInfs.Add(installedInf);
            }
        }
    }
}
