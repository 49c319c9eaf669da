/*
 * Holds the path of the INF folder under the Windows directory, resolved once when the type
 * initializes.
 */
using System;
using System.IO;

namespace UWDBootstrapper_Common.InstalledInfs
{
    public static class InstalledInfsDefs
    {
        public static readonly string WINDOWS_INFS_DIR = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"INF");
    }
}
