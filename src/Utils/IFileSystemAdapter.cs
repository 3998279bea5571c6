/*
 * Path-based file and directory operations, with streams for reading and writing and sizes
 * returned as long.
 */
using System.IO;

namespace GaldaLin.TouchApp.Viewer.Utils
{
	public interface IFileSystemAdapter
	{
		Stream OpenWrite (string filePath);
		Stream OpenRead (string filePath);
		Stream OpenOrCreateFile (string filePath);
		string GetOSFilePath (string filePath);
		bool FileExists (string filePath);
		long FileLength (string filePath);
		void MoveFile(string sourceFile, string destFile);
		void DeleteFile (string filePath);
		void CreateDirectory (string dirPath);
		bool DirectoryExists (string dirPath);
		void DeleteDirectory (string dirPath);
		long SizeOfDirectory (string dirPath);
		/// <summary>
		/// Async form of SizeOfDirectory, returning the size as a Task of long.
		/// </summary>
		System.Threading.Tasks.Task<long> SizeOfDirectoryAsync (string dirPath);
	}
}
