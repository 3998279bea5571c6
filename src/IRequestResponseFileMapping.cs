using System;
using System.Collections.Generic;

namespace GaldaLin.TouchApp.Viewer
{
	/// <summary>
	/// The two maps of the offline cache: request URIs with a special response (redirect or
	/// unreachable), and response URIs with their stored file.
	/// </summary>
	public interface IRequestResponseFileMapping
	{
		IDictionary<Uri, SpecialResponse> RequestResponseMap { get; }
		IDictionary<Uri, IFileData> ResponseFileMap { get; }
	}
}
