/*
 * Holds the build settings that XmlSerializer reads from an XML stream by matching elements to
 * these public settable properties.
 */
using System.IO;
using System.Xml.Serialization;

namespace GaldaLin.TouchApp.Viewer
{
    /// <summary>
    /// The packing system's build settings, read from buildinfo.xml.
    /// </summary>
    public class BuildInfo
    {
        public bool IsPreviewApp { get; set; }
        public string ServiceUrl { get; set; }
        public string GcmSenderId { get; set; }
        public string HubName { get; set; }
        public string HubConnectionString { get; set; }
        public string AnalyticsTrackingId { get; set; }

        public static BuildInfo FromStream(Stream stream)
        {
            // XmlSerializer throws InvalidOperationException on XML it cannot read, and elements
            // that are absent leave their properties at false or null.
            return (BuildInfo)new XmlSerializer(typeof(BuildInfo)).Deserialize(stream);
        }
    }
}
