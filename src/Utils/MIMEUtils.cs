using System;

namespace GaldaLin.TouchApp.Viewer.Utils
{
	public static class MIMEUtils
	{
		public const string DEFAULT_MIME_TYPE = "application/octet-stream";

		/// <summary>
		/// Splits "text/html; charset=utf-8" into "text/html" and encoding "utf-8" (null when the
		/// content type names no charset).
		/// </summary>
		public static string TrimCharEncoding (string contentType, out string encoding)
		{
			encoding = null;
			if (string.IsNullOrWhiteSpace (contentType))
				return DEFAULT_MIME_TYPE;

			var parts = contentType.Split (';');
			for (int i = 1; i < parts.Length; i++) {
				var param = parts [i].Trim ();
				if (param.StartsWith ("charset=", StringComparison.OrdinalIgnoreCase))
					encoding = param.Substring (8).Trim ().Trim ('"');
			}
			return parts [0].Trim ();
		}
	}
}
