using System;
using System.Collections.Generic;

namespace GaldaLin.TouchApp.Viewer
{
	/// <summary>
	/// A stored response: its file (relative to Cache.CachePath), URI, headers and when it was
	/// retrieved.
	/// </summary>
	public interface IFileData
	{
		string Path { get; }
		Uri ResponseUri { get; }
		IDictionary<string, string> Headers { get; }
		DateTimeOffset DateRetrieved { get; }
		bool AlwaysUpdate { get; }
		string ContentType { get; }
	}
}
