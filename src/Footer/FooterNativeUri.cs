using System;
using System.Collections.Generic;

namespace GaldaLin.TouchApp.Footer
{
    /// <summary>
    /// A footer link to a native screen: native://pushlog, native://camera?email=a@b.c,
    /// native://browse/&lt;absolute url&gt;. The action is the text after native:// up to '/' or
    /// '?' (any case); after '/' the rest is Data, after '?' the query fills QueryValues.
    /// </summary>
    public class FooterNativeUri
    {
        public enum FooterNativeAction
        {
            Unknown,
            Pushlog,
            Camera,
            Browse
        }

        private const string SCHEME = "native://";

        public FooterNativeAction Action { get; private set; }

        public IDictionary<string, string> QueryValues { get; private set; } = new Dictionary<string, string>();

        public string Data { get; private set; }

        public static bool IsNativeUri(string url)
        {
            return url != null && url.StartsWith(SCHEME, StringComparison.OrdinalIgnoreCase);
        }

        public static FooterNativeUri Parse(string url)
        {
            var ret = new FooterNativeUri();
            string rest = url.Substring(SCHEME.Length);
            int end = rest.IndexOfAny(new[] { '/', '?' });

            string name = end < 0 ? rest : rest.Substring(0, end);
            switch (name.ToLowerInvariant())
            {
                case "pushlog":
                    ret.Action = FooterNativeAction.Pushlog;
                    break;
                case "camera":
                    ret.Action = FooterNativeAction.Camera;
                    break;
                case "browse":
                    ret.Action = FooterNativeAction.Browse;
                    break;
                default:
                    ret.Action = FooterNativeAction.Unknown;
                    break;
            }

            if (end < 0)
                return ret;

            if (rest[end] == '/')
            {
                ret.Data = rest.Substring(end + 1);
                return ret;
            }

            // '+' is kept as is: it is a valid e-mail character.
            foreach (var pair in rest.Substring(end + 1).Split('&'))
            {
                if (pair.Length == 0)
                    continue;
                // A pair without '=' becomes a key with an empty value, and a repeated key keeps
                // its last value because the indexer overwrites.
                int eq = pair.IndexOf('=');
                string key = eq < 0 ? pair : pair.Substring(0, eq);
                string value = eq < 0 ? string.Empty : pair.Substring(eq + 1);
                ret.QueryValues[Uri.UnescapeDataString(key)] = Uri.UnescapeDataString(value);
            }
            return ret;
        }
    }
}
