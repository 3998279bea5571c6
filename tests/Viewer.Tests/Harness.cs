// Test harness. The app keeps its state in statics (AppCore, Cache, the device), so each test runs in a load
// context of its own, with its own cloud service stand-in, assets and device folders.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using Android.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GaldaLin.TouchApp.Viewer.Tests
{
    static class Isolated
    {
        class Context : AssemblyLoadContext
        {
            protected override Assembly Load(AssemblyName name)
            {
                var path = Path.Combine(AppContext.BaseDirectory, name.Name + ".dll");
                return File.Exists(path) && !name.Name.StartsWith("xunit") ? LoadFromAssemblyPath(path) : null;
            }
        }

        /// <summary>
        /// Call first in a test: runs the calling test again in a fresh load context and returns true there it
        /// has run; returns false inside that context, where the test goes on.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Enter()
        {
            if (AssemblyLoadContext.GetLoadContext(typeof(Isolated).Assembly) != AssemblyLoadContext.Default)
                return false;
            var test = new StackFrame(1).GetMethod();
            var type = new Context().LoadFromAssemblyPath(typeof(Isolated).Assembly.Location).GetType(test.DeclaringType.FullName);
            try
            {
                type.GetMethod(test.Name).Invoke(Activator.CreateInstance(type), null);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
            return true;
        }
    }

    /// <summary>
    /// The cloud service stand-in on a free loopback port with a copy of the sample data, and the device started
    /// on a copy of the app's assets pointed at it. The app is not launched: tests call Device.Launch().
    /// </summary>
    sealed class TestApp : IDisposable
    {
        public readonly string Url, Data, DeviceData, Assets;
        readonly Process server;

        TestApp(string appId, bool preview)
        {
            var root = Path.Combine(Path.GetTempPath(), "viewer-tests", Guid.NewGuid().ToString("N"));
            Listen(out Url).Stop();
            Data = Copy(Path.Combine(Repo, "stubs", "TouchServer", "sample"), Path.Combine(root, "server"));
            Assets = Copy(Path.Combine(AppContext.BaseDirectory, "Assets"), Path.Combine(root, "assets"));
            DeviceData = Path.Combine(root, "device");
            if (appId != "1001")
                File.Copy(Path.Combine(Data, "apps", appId, "appinfo.xml"), Path.Combine(Assets, "appinfo.xml"), true);
            if (preview)
                Edit(Path.Combine(Assets, "buildinfo.xml"), "<IsPreviewApp>false", "<IsPreviewApp>true");

            var dll = Path.Combine(Repo, "stubs", "TouchServer", "bin", Configuration, "net10.0", "TouchServer.dll");
            server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {Url} --data \"{Data}\"") { RedirectStandardOutput = true });
            server.BeginOutputReadLine();
            using (var http = new HttpClient())
                Assert.True(Device.WaitFor(() => { try { return http.GetAsync(Url + "site/home.html").Result.IsSuccessStatusCode; } catch (AggregateException) { return false; } }, 30000), "service did not start");

            Device.Start(Assets, DeviceData, typeof(AppCore).Assembly);
        }

        public static TestApp Start(string appId = "1001", bool preview = false) => new TestApp(appId, preview);

        /// <summary>Replaces text in a file (server data or assets), e.g. to mark an app disabled.</summary>
        public static void Edit(string file, string from, string to)
        {
            var text = File.ReadAllText(file);
            Assert.Contains(from, text);
            File.WriteAllText(file, text.Replace(from, to));
        }

        public void Dispose()
        {
            server.Kill(true);
            server.WaitForExit();
        }

        static string Repo
        {
            get
            {
                var dir = AppContext.BaseDirectory;
                while (!Directory.Exists(Path.Combine(dir, "stubs", "TouchServer")))
                    dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
                return dir;
            }
        }

        // bin/<Configuration>/net10.0/
        static string Configuration => new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;

        // Copies a folder, pointing the loopback address of the sample service at this test's service.
        string Copy(string from, string to)
        {
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                if (new[] { ".xml", ".json", ".html", ".txt" }.Contains(Path.GetExtension(file)))
                    File.WriteAllText(target, File.ReadAllText(file).Replace("http://127.0.0.1:5080/", Url));
                else
                    File.Copy(file, target);
            }
            return to;
        }

        /// <summary>A loopback listener on a free port, and its url.</summary>
        public static TcpListener Listen(out string url)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
            return listener;
        }
    }
}
