/*
 * Keeps the cache index as two maps keyed by uri: special responses (redirects, unreachable) by
 * request uri, and cached files by response uri. FromStream rebuilds both maps from the XML, and
 * WriteToStream writes them back in the same element and attribute shape.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace GaldaLin.TouchApp.Viewer
{
	/// <summary>
	/// The cache index, assets.xml:
	/// &lt;assets&gt;
	///   &lt;special request="uri" type="Redirect|Unreachable" newUri="uri (redirects)" /&gt;
	///   &lt;file uri="response uri" path="path under CachePath" retrieved="ISO 8601" alwaysUpdate="false"&gt;
	///     &lt;header name="Content-Type" value="text/html" /&gt;
	///   &lt;/file&gt;
	/// &lt;/assets&gt;
	/// </summary>
	public class AssetsFile : IRequestResponseFileMapping
	{
		public AssetsFile ()
			: this (null, null)
		{ }

		public AssetsFile (IDictionary<Uri, SpecialResponse> reqRespMap, IDictionary<Uri, IFileData> respFileMap)
		{
			// The incoming maps are copied into new dictionaries that use the HTTP request url
			// comparer, so later changes to the caller's maps do not show here. Two keys that this
			// comparer treats as equal make the constructor throw.
			RequestResponseMap = new Dictionary<Uri, SpecialResponse> (reqRespMap ?? new Dictionary<Uri, SpecialResponse> (), UriComponentComparer.HttpRequestUrl);
			ResponseFileMap = new Dictionary<Uri, IFileData> (respFileMap ?? new Dictionary<Uri, IFileData> (), UriComponentComparer.HttpRequestUrl);
		}

		public IDictionary<Uri, SpecialResponse> RequestResponseMap { get; private set; }
		public IDictionary<Uri, IFileData> ResponseFileMap { get; private set; }

		public static AssetsFile FromStream (Stream stream)
		{
			var root = XDocument.Load (stream).Root;
			var assets = new AssetsFile ();
			foreach (var e in root.Elements ("special")) {
				var newUri = (string)e.Attribute ("newUri");
				var sr = new SpecialResponse (new Uri ((string)e.Attribute ("request")),
					(SpecialResponseType)Enum.Parse (typeof (SpecialResponseType), (string)e.Attribute ("type")),
					newUri == null ? null : new Uri (newUri));
				// Assigning through the indexer means a later element with the same request uri
				// replaces the earlier one instead of throwing.
				assets.RequestResponseMap [sr.RequestUri] = sr;
			}
			foreach (var e in root.Elements ("file")) {
				// Header names are keyed with FileData's comparer; ToDictionary throws when two
				// headers have the same name under it.
				var headers = e.Elements ("header").ToDictionary (h => (string)h.Attribute ("name"), h => (string)h.Attribute ("value"), FileData.HEADER_COMPARER);
				// A missing uri makes new Uri throw, and the casts for retrieved and alwaysUpdate
				// throw when those attributes are missing or malformed.
				var fd = new FileData ((string)e.Attribute ("path"), new Uri ((string)e.Attribute ("uri")), headers,
					(DateTimeOffset)e.Attribute ("retrieved"), (bool)e.Attribute ("alwaysUpdate"));
				assets.ResponseFileMap [fd.ResponseUri] = fd;
			}
			return assets;
		}

		public void WriteToStream (Stream stream)
		{
			// XElement skips null content, so newUri is left out when a special response has none.
			// A null header value is written as an empty string and reads back as empty.
			var root = new XElement ("assets",
				RequestResponseMap.Values.Select (sr => new XElement ("special",
					new XAttribute ("request", sr.RequestUri.AbsoluteUri),
					new XAttribute ("type", sr.Type),
					sr.NewUri == null ? null : new XAttribute ("newUri", sr.NewUri.AbsoluteUri))),
				ResponseFileMap.Values.Select (fd => new XElement ("file",
					new XAttribute ("uri", fd.ResponseUri.AbsoluteUri),
					new XAttribute ("path", fd.Path),
					new XAttribute ("retrieved", fd.DateRetrieved),
					new XAttribute ("alwaysUpdate", fd.AlwaysUpdate),
					fd.Headers.Select (h => new XElement ("header", new XAttribute ("name", h.Key), new XAttribute ("value", h.Value ?? string.Empty))))));
			new XDocument (root).Save (stream);
		}
	}
}
