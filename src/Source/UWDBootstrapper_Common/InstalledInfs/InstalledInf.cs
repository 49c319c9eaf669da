namespace UWDBootstrapper_Common.InstalledInfs
{
    /// <summary>
    /// One entry of the INF cache file.
    /// </summary>
    public class InstalledInf
    {
        // The INF's path as it was installed
        public string Name { get; set; }

        // The name Windows published the INF under (oemN.inf)
        public string PublishedName { get; set; }
    }
}
