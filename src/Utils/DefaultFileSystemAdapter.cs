/*
 * Implements the file-system adapter with System.IO calls, each of which first maps its app path
 * through GetOSFilePath, so every operation lands under AppCore.DataPath unless the path is
 * rooted. Callers share one Instance. The async size method runs the synchronous directory walk on
 * the thread pool.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace GaldaLin.TouchApp.Viewer.Utils
{
    /// <summary>
    /// IFileSystemAdapter on System.IO; a relative path is taken under AppCore.DataPath.
    /// </summary>
    public class DefaultFileSystemAdapter : IFileSystemAdapter
    {
        public static DefaultFileSystemAdapter Instance { get; } = new DefaultFileSystemAdapter();

        public Stream OpenWrite(string filePath)
        {
            // File.Create truncates an existing file to zero length instead of appending to it.
            return File.Create(GetOSFilePath(filePath));
        }

        public Stream OpenRead(string filePath)
        {
            return File.OpenRead(GetOSFilePath(filePath));
        }

        public Stream OpenOrCreateFile(string filePath)
        {
            // Unlike OpenWrite, this keeps existing contents; the stream starts at position 0, so
            // writing overwrites from the start.
            return File.Open(GetOSFilePath(filePath), FileMode.OpenOrCreate);
        }

        public string GetOSFilePath(string filePath)
        {
            // Path.Combine returns filePath itself when it is rooted, e.g. "/sdcard/x" ignores
            // DataPath, while "icons/1.png" becomes DataPath/icons/1.png.
            return Path.Combine(AppCore.DataPath, filePath);
        }

        public bool FileExists(string filePath)
        {
            return File.Exists(GetOSFilePath(filePath));
        }

        public long FileLength(string filePath)
        {
            return new FileInfo(GetOSFilePath(filePath)).Length;
        }

        public void MoveFile(string sourceFile, string destFile)
        {
            File.Move(GetOSFilePath(sourceFile), GetOSFilePath(destFile));
        }

        public void DeleteFile(string filePath)
        {
            File.Delete(GetOSFilePath(filePath));
        }

        public void CreateDirectory(string dirPath)
        {
            Directory.CreateDirectory(GetOSFilePath(dirPath));
        }

        public bool DirectoryExists(string dirPath)
        {
            return Directory.Exists(GetOSFilePath(dirPath));
        }

        public void DeleteDirectory(string dirPath)
        {
            // Recursive, so all contents go too; a missing directory throws
            // DirectoryNotFoundException.
            Directory.Delete(GetOSFilePath(dirPath), true);
        }

        public long SizeOfDirectory(string dirPath)
        {
            DirectoryInfo dir = new DirectoryInfo(GetOSFilePath(dirPath));
            // A missing directory counts as 0 instead of throwing, and the sum covers every
            // subfolder, e.g. files of 10 and 5 bytes in nested folders give 15.
            return dir.Exists ? dir.EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) : 0;
        }

        public Task<long> SizeOfDirectoryAsync(string dirPath)
        {
            return Task.Run(() => SizeOfDirectory(dirPath));
        }
    }
}
