using System;
using System.IO;

namespace GaldaLin.TouchApp.Viewer
{
	/// <summary>
	/// A downloaded body kept in a file under Cache.TempPath until it is moved into the cache or
	/// deleted.
	/// </summary>
	public class TempCacheFile
	{
		public TempCacheFile (Stream stream)
		{
			// ClearTemp deletes the folder, so it is made again for each file.
			AppCore.FileSys.CreateDirectory (Cache.TempPath);
			FilePath = Path.Combine (Cache.TempPath, Guid.NewGuid ().ToString ("N"));
			using (var s = AppCore.FileSys.OpenWrite (FilePath)) {
				stream.CopyTo (s);
			}
		}

		public string FilePath { get; private set; }

		public void DeleteFile ()
		{
			AppCore.FileSys.DeleteFile (FilePath);
		}

		/// <summary>
		/// Moves the file under Cache.NEW_CACHE_FILE_FOLDER with a new unique name; returns its path
		/// relative to Cache.CachePath.
		/// </summary>
		public string MoveToNewCacheFile (Uri responseUri)
		{
			var relPath = Path.Combine (Cache.NEW_CACHE_FILE_FOLDER, Guid.NewGuid ().ToString ("N"));
			var fullPath = Path.Combine (Cache.CachePath, relPath);
			AppCore.FileSys.CreateDirectory (Path.GetDirectoryName (fullPath));
			AppCore.FileSys.MoveFile (FilePath, fullPath);
			FilePath = fullPath;
			return relPath;
		}
	}
}
