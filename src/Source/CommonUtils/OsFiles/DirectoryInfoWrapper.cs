/*
 * Forwards directory-existence checks and file listing to the static Directory methods through an
 * instance that FileSystem holds.
 */
using System.IO;

namespace CommonUtils.OsFiles
{
    public class DirectoryInfoWrapper
    {
        public bool Exists(string path)
        {
            return Directory.Exists(path);
        }

        public string[] GetFiles(string path, string searchPattern, SearchOption searchOption)
        {
            return Directory.GetFiles(path, searchPattern, searchOption);
        }
    }
}
