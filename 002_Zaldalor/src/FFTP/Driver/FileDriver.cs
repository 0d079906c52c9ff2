using System.IO;
using Zaldalor.FileSystem;

namespace Zaldalor.FFTP.Driver
{
    /// <summary>
    /// The FileUtils calls of the file server in extension form on a path.
    /// </summary>
    public static class FileDriver
    {
        public static bool DeleteFileIfExist(this string path)
        {
            return FileUtils.DeleteFileIfExist(path);
        }

        public static void CreateFolder(this string path, bool isFile)
        {
            FileUtils.CreateFolder(path, isFile);
        }

        public static FileStream OpenRead(this string path, int bufsize)
        {
            return FileUtils.OpenRead(path, bufsize);
        }
    }
}
