/*
 * Groups directory listing, file checks, MD5 hashing and INF catalog lookup behind one interface
 * that callers depend on.
 */
using System.IO;

namespace CommonUtils.OsFiles
{
    public interface IFileSystem
    {
        bool DirectoryExists(string path);

        string[] GetFilesFromDirectory(string path, string searchPattern, SearchOption searchOption);

        bool FileExists(string path);

        string CalculateMD5(string path);

        string GetCatalogFileFromINF(string infPath);
    }
}
