using System;

namespace GaldaLin.TouchApp.Viewer
{
	public enum SpecialResponseType
	{
		Redirect,
		Unreachable
	}

	/// <summary>
	/// A request URI answered without a stored file of its own: a redirect to NewUri, or
	/// unreachable (NewUri null).
	/// </summary>
	public class SpecialResponse
	{
		public SpecialResponse (Uri requestUri, SpecialResponseType type, Uri newUri = null)
		{
			RequestUri = requestUri;
			Type = type;
			NewUri = newUri;
		}

		public Uri RequestUri { get; private set; }
		public SpecialResponseType Type { get; private set; }
		public Uri NewUri { get; private set; }

		public static SpecialResponse RedirectResponse (Uri from, Uri to)
		{
			return new SpecialResponse (from, SpecialResponseType.Redirect, to);
		}
	}
}
