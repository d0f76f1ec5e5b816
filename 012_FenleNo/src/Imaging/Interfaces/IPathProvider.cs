/*
 * Puts path existence checks, directory creation and directory lookup behind an interface.
 */
using System.IO;

namespace FenleNo.Imaging.Interfaces
{
    public interface IPathProvider
    {
        bool Exists(string path);
        DirectoryInfo CreateDirectory(string path);
        string GetDirectory(string path);
    }
}
