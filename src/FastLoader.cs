/*
 * Deserializes an AppInfo from XML and, when given a fallback AppInfo, copies the fallback's value
 * into each public string property that came out null or empty.
 */
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

namespace GaldaLin.TouchApp.Viewer
{
    static class FastLoader
    {
        /// <summary>
        /// Reads appinfo.xml; text the stream leaves blank is taken from blanksFrom when given.
        /// </summary>
        public static AppInfo LoadAppInfo(Stream stream, AppInfo blanksFrom)
        {
            AppInfo info = (AppInfo)new XmlSerializer(typeof(AppInfo)).Deserialize(stream);
            if (blanksFrom != null)
            {
                foreach (PropertyInfo p in typeof(AppInfo).GetProperties())
                {
                    // Only string properties are merged, and the fallback's value is copied even
                    // when it is empty too; other properties keep what the stream gave.
                    if (p.PropertyType == typeof(string) && string.IsNullOrEmpty((string)p.GetValue(info)))
                        p.SetValue(info, p.GetValue(blanksFrom));
                }
            }
            return info;
        }
    }
}
