/*
 * Implements IFileSystem. Directory queries go through the held DirectoryInfoWrapper, while file
 * checks, MD5 hashing and INF parsing use File directly. The INF reader scans lines in order,
 * tracks whether it is inside the [Version] section, and returns the first CatalogFile entry it
 * finds there.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace CommonUtils.OsFiles
{
    public class FileSystem : IFileSystem
    {
        private const string INF_VERSION_SECTION = "[Version]";
        private const string INF_CATALOG_FILE_KEY = "CatalogFile";

        private DirectoryInfoWrapper m_directoryInfoWrapper;

        public FileSystem(DirectoryInfoWrapper directoryInfoWrapper)
        {
            m_directoryInfoWrapper = directoryInfoWrapper;
        }

        public bool DirectoryExists(string path)
        {
            return m_directoryInfoWrapper.Exists(path);
        }

        public string[] GetFilesFromDirectory(string path, string searchPattern, SearchOption searchOption)
        {
            return m_directoryInfoWrapper.GetFiles(path, searchPattern, searchOption);
        }

        public bool FileExists(string path)
        {
            return File.Exists(path);
        }

        public string CalculateMD5(string path)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                // Convert.ToHexString gives uppercase hex with two characters per byte, so the
                // 16-byte MD5 becomes a 32-character string.
                return Convert.ToHexString(md5.ComputeHash(stream));
            }
        }

        // The CatalogFile (or decorated CatalogFile.xxx) entry of the INF's [Version] section, empty when it has none
        public string GetCatalogFileFromINF(string infPath)
        {
            bool isVersionSection = false;
            // Keys are matched only inside [Version]; a CatalogFile key in any other section is
            // ignored.
            foreach (string infLine in File.ReadAllLines(infPath))
            {
                string line = infLine.Trim();
                if (line.StartsWith("["))
                {
                    // Every section header resets the flag, so only the lines between [Version]
                    // and the next header are searched.
                    isVersionSection = line.StartsWith(INF_VERSION_SECTION, StringComparison.OrdinalIgnoreCase);
                    continue;
                }

                int separatorIndex = line.IndexOf('=');
                if (!isVersionSection || separatorIndex < 0)
                {
                    continue;
                }

                string key = line.Substring(0, separatorIndex).Trim();
                // The key matches in any letter case, with or without a decoration. For example,
                // "catalogfile.NTamd64=b.cat ; 64-bit" has the key "catalogfile.NTamd64" and
                // yields "b.cat" once the comment is cut off and spaces are trimmed.
                if (String.Equals(key, INF_CATALOG_FILE_KEY, StringComparison.OrdinalIgnoreCase) ||
                    key.StartsWith(INF_CATALOG_FILE_KEY + ".", StringComparison.OrdinalIgnoreCase))
                {
                    string value = line.Substring(separatorIndex + 1);
                    int commentIndex = value.IndexOf(';');
                    if (commentIndex >= 0)
                    {
                        value = value.Substring(0, commentIndex);
                    }

                    return value.Trim();
                }
            }

            // Returned when there is no [Version] section or it holds no matching key.
            return String.Empty;
        }
    }
}
