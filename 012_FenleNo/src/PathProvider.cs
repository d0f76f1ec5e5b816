/*
 * Wraps System.IO directory and path calls behind IPathProvider so callers can use the file system
 * through that interface.
 */
using FenleNo.Imaging.Interfaces;

using System.IO;

namespace FenleNo
{
    public class PathProvider : IPathProvider
    {
        public bool Exists(string path)
        {
            // Only directories count: a file at this path returns false.
            return Directory.Exists(path);
        }

        public string GetDirectory(string path)
        {
            return Path.GetDirectoryName(path);
        }

        public DirectoryInfo CreateDirectory(string path)
        {
            return Directory.CreateDirectory(path);
        }
    }
}
