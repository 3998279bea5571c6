using System;
using System.Globalization;
using System.Linq;

namespace GaldaLin.TouchApp.Viewer
{
	/// <summary>
	/// HTTP caching facts (RFC 7234 basics) read from a stored response's headers.
	/// </summary>
	public class FastCacheInfo
	{
		private readonly IFileData _data;
		private readonly string[] _cacheControl;

		public FastCacheInfo (IFileData data)
		{
			_data = data;
			_cacheControl = (Header ("Cache-Control") ?? string.Empty)
				.Split (new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
				.Select (d => d.Trim ().ToLowerInvariant ()).ToArray ();
		}

		/// <summary>
		/// False when the response asks not to be stored or reused without asking the server.
		/// </summary>
		public bool IsCacheable
		{
			get {
				return !_cacheControl.Any (d => d == "no-store" || d == "no-cache" || d == "private")
					&& (Header ("Pragma") ?? string.Empty).IndexOf ("no-cache", StringComparison.OrdinalIgnoreCase) < 0;
			}
		}

		public bool HasCacheHeaders
		{
			get {
				return MaxAge.HasValue || Header ("Expires") != null || Header ("Last-Modified") != null || ETag != null;
			}
		}

		public bool IsFresh
		{
			get { return IsFreshAtDateTime (DateTimeOffset.UtcNow); }
		}

		/// <summary>
		/// Fresh while the response's age is below its lifetime: max-age, else Expires less Date.
		/// With neither, the response is not fresh.
		/// </summary>
		public bool IsFreshAtDateTime (DateTimeOffset time)
		{
			int ageHeader;
			var age = time - _data.DateRetrieved;
			if (int.TryParse (Header ("Age"), out ageHeader))
				age += TimeSpan.FromSeconds (ageHeader);

			TimeSpan lifetime;
			if (MaxAge.HasValue)
				lifetime = TimeSpan.FromSeconds (MaxAge.Value);
			else if (Header ("Expires") != null) {
				// An Expires that does not parse (such as "0") means already expired.
				var expires = ParseDate (Header ("Expires"));
				if (!expires.HasValue)
					return false;
				lifetime = expires.Value - (ParseDate (Header ("Date")) ?? _data.DateRetrieved);
			} else
				return false;

			return age < lifetime;
		}

		public DateTimeOffset? LastModified
		{
			get { return ParseDate (Header ("Last-Modified")); }
		}

		public string ETag
		{
			get { return Header ("ETag"); }
		}

		private long? MaxAge
		{
			get {
				long seconds;
				var d = _cacheControl.FirstOrDefault (x => x.StartsWith ("max-age="));
				if (d != null && long.TryParse (d.Substring (8).Trim ('"'), out seconds))
					return seconds;
				return null;
			}
		}

		private string Header (string name)
		{
			string value;
			return _data.Headers.TryGetValue (name, out value) ? value : null;
		}

		private static DateTimeOffset? ParseDate (string value)
		{
			DateTimeOffset date;
			if (value != null && DateTimeOffset.TryParse (value, CultureInfo.InvariantCulture,
					DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out date))
				return date;
			return null;
		}
	}
}
