// Stand-in for Android's Android.Util: Log writes "D/Tag: message" lines to standard output; display metrics of a phone.
using System;

namespace Android.Util
{
    public static partial class Log
    {
        static int Write(char level, string tag, string msg)
        {
            var line = $"{level}/{tag}: {msg}";
            lock (Console.Out) Console.Out.WriteLine(line);
            // Gives the line's character count; Android returns the number of bytes written.
            return line.Length;
        }
        public static int Verbose(string tag, string msg) => Write('V', tag, msg);
        public static int Debug(string tag, string msg) => Write('D', tag, msg);
        public static int Info(string tag, string msg) => Write('I', tag, msg);
        public static int Warn(string tag, string msg) => Write('W', tag, msg);
        public static int Error(string tag, string msg) => Write('E', tag, msg);
    }

    public partial interface IAttributeSet
    {
        string GetAttributeValue(string ns, string name);
    }

    public enum DisplayMetricsDensity { Medium = 160, High = 240, Xhigh = 320, Xxhigh = 480 }

    public partial class DisplayMetrics : Java.Lang.Object
    {
        public int WidthPixels { get; set; } = 1080;
        public int HeightPixels { get; set; } = 1920;
        public float Density { get; set; } = 3;
        public DisplayMetricsDensity DensityDpi { get; set; } = DisplayMetricsDensity.Xxhigh;
    }
}
