// Stand-in for the Android device's launcher: starts the stand-in device and launches the app's launcher activity.
// Usage: Launch [assetsDir] [dataDir]; stdin lines: "back", "network on", "network off".
using System;
using System.IO;
using System.Reflection;
using Android.Host;

var app = Assembly.Load("GaldaLin.TouchApp.Viewer");
var assets = args.Length > 0 ? args[0] : Path.Combine(Path.GetDirectoryName(app.Location), "Assets");
var data = args.Length > 1 ? args[1] : Path.Combine(".run", "data");
Device.Start(assets, data, app);
Device.Launch();
for (string line; (line = Console.ReadLine()) != null;)
{
    switch (line.Trim())
    {
        case "back": Device.Back(); break;
        case "network on": Device.Network = true; break;
        case "network off": Device.Network = false; break;
    }
}
