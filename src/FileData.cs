/*
 * Holds a stored response's file path, URI, headers, retrieval time and update flag, all settable
 * only in the constructor, with headers looked up case-insensitively. Equality compares every
 * field plus each header value, while the hash uses only the fields, so two equal objects still
 * hash alike.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GaldaLin.TouchApp.Viewer
{
	/// <summary>
	/// A stored response; equal to another IFileData when every field and header matches.
	/// </summary>
	public class FileData : IFileData, IEquatable<IFileData>
	{
		/// <summary>
		/// Case-insensitive, so "content-type" and "Content-Type" name one header, as HTTP header
		/// names are case-insensitive.
		/// </summary>
		public static readonly StringComparer HEADER_COMPARER = StringComparer.OrdinalIgnoreCase;

		public FileData (string path, Uri responseUri, IDictionary<string, string> headers,
			DateTimeOffset dateRetrieved, bool alwaysUpdate)
		{
			Path = path;
			ResponseUri = responseUri;
			// A copy, so later changes to the caller's dictionary are not seen here.
			Headers = headers == null
				? new Dictionary<string, string> (HEADER_COMPARER)
				: new Dictionary<string, string> (headers, HEADER_COMPARER);
			DateRetrieved = dateRetrieved;
			AlwaysUpdate = alwaysUpdate;
		}

		public string Path { get; private set; }
		public Uri ResponseUri { get; private set; }
		public IDictionary<string, string> Headers { get; private set; }
		public DateTimeOffset DateRetrieved { get; private set; }
		public bool AlwaysUpdate { get; private set; }

		public string ContentType
		{
			get {
				string value;
				return Headers.TryGetValue ("Content-Type", out value) ? value : null;
			}
		}

		public bool Equals (IFileData other)
		{
			if (other == null)
				return false;
			if (ReferenceEquals (this, other))
				return true;
			string value;
			return Path == other.Path && ResponseUri == other.ResponseUri
				&& DateRetrieved == other.DateRetrieved && AlwaysUpdate == other.AlwaysUpdate
				&& Headers.Count == other.Headers.Count
				&& Headers.All (kvp => other.Headers.TryGetValue (kvp.Key, out value) && value == kvp.Value);
		}

		public override bool Equals (object obj)
		{
			return Equals (obj as IFileData);
		}

		public override int GetHashCode ()
		{
			return HashCode.Combine (Path, ResponseUri, DateRetrieved, AlwaysUpdate);
		}
	}
}
