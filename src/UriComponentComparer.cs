using System;
using System.Collections.Generic;

namespace GaldaLin.TouchApp.Viewer
{
	/// <summary>
	/// Compares URIs on the chosen components only; HttpRequestUrl leaves out the fragment and
	/// user info.
	/// </summary>
	public class UriComponentComparer : IEqualityComparer<Uri>
	{
		public static readonly UriComponentComparer HttpRequestUrl = new UriComponentComparer (UriComponents.HttpRequestUrl);

		private readonly UriComponents _components;

		public UriComponentComparer (UriComponents components)
		{
			_components = components;
		}

		public bool Equals (Uri x, Uri y)
		{
			if (x == null || y == null)
				return x == y;
			return Uri.Compare (x, y, _components, UriFormat.SafeUnescaped, StringComparison.Ordinal) == 0;
		}

		public int GetHashCode (Uri obj)
		{
			return obj.GetComponents (_components, UriFormat.SafeUnescaped).GetHashCode ();
		}
	}
}
