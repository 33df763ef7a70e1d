// Test helpers: the stub game server in this process, and the app started on the console platform
// head as a new process would start it.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using ConsoleHost;
using DrabeFen;
using GameServer;
using Rg.Plugins.Popup.Services;
using SkiaSharp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DrabeFen.Tests
{
    /// <summary>
    /// One instance serves every test in the "app" collection: the stub server, its trusted
    /// certificate and the seeded state live for the whole run, while Start replaces only the app
    /// host.
    /// </summary>
    public class AppFixture : IDisposable
    {
        /// <summary>
        /// One temporary folder per test process holds the server certificate, the preferences file
        /// and every generated QR picture.
        /// </summary>
        public static readonly string Folder = Directory.CreateTempSubdirectory("drabefen").FullName;
        public readonly StubServer Server;
        private AppHost host;
        private readonly X509Certificate2 certificate;

        public AppFixture()
        {
            Environment.SetEnvironmentVariable("DRABEFEN_TIME_API_KEY", "test-key");
            // The server writes its certificate into Folder, and the port it ends up on is read
            // back from Server.ProxyPort.
            Server = StubServer.Start(new[] { "--proxy-port", "0", "--cert", Path.Combine(Folder, "server.crt") });
            // This must be set before any app starts so that the app's HTTPS traffic can be routed
            // through the stub server's proxy.
            Environment.SetEnvironmentVariable("HTTPS_PROXY", "http://127.0.0.1:" + Server.ProxyPort);
            certificate = X509CertificateLoader.LoadCertificateFromFile(Server.CertificatePath);
            // The certificate goes into the current user's root store so TLS to the stub server is
            // accepted; Dispose removes the same certificate again.
            using var roots = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            roots.Open(OpenFlags.ReadWrite);
            roots.Add(certificate);
            // seed.json is read from the test output folder, so it has to be copied there.
            Server.State.Seed(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")));
        }

        /// <summary>Starts the app as a new process would: the static state of the last run is gone.</summary>
        public AppHost Start(string preferences = null)
        {
            // Only one host runs at a time; the previous one is stopped first.
            host?.Stop();
            // This undoes a test that left the server offline.
            Server.Offline = false;
            string file = Path.Combine(Folder, "preferences.json");
            Environment.SetEnvironmentVariable("DRABEFEN_PREFERENCES", file);
            // With null, an existing preferences file is kept, which is how a saved session
            // survives into the next start; "{}" starts with none.
            if (preferences != null)
                File.WriteAllText(file, preferences);
            // Static fields outlive a host, so they are reset by reflection: names beginning with
            // "is" or "has" become false, the others null. For example, hasAppStarted gets false
            // and PendingPageType gets null. If one of these fields is renamed in App, GetField
            // returns null and this line throws.
            foreach (string field in new[] { "hasAppStarted", "isUpdateCheckPerformed", "PendingAlert", "PendingPageType" })
                typeof(App).GetField(field, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, field.StartsWith("is") || field.StartsWith("has") ? false : null);
            // Clearing the session singleton makes the next start rebuild the session from
            // preferences.
            typeof(App).Assembly.GetType("DrabeFen.SydaRaSession").GetField("singleton", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            // The stub's PopAllAsync finishes synchronously, so the popups are gone before the new
            // host starts.
            PopupNavigation.Instance.PopAllAsync();
            host = new AppHost();
            return host;
        }

        /// <summary>Types each line into the host and returns the screen after the last.</summary>
        public string Do(params string[] lines)
        {
            // With no lines, this returns the current screen unchanged.
            string screen = host.Screen();
            foreach (string line in lines)
                screen = host.Execute(line);
            return screen;
        }

        /// <summary>
        /// Mail entries start with "address:". Last throws if no mail was sent to that address.
        /// </summary>
        public string LastMail(string address) => Server.State.Outbox.Last(m => m.StartsWith(address + ":"));

        /// <summary>A picture of a QR code that holds the text.</summary>
        public static string QrPicture(string text)
        {
            // The raw pixel bytes are copied unchanged into a Bgra8888 bitmap of the same width
            // and height, so both must use the same size per pixel.
            var writer = new ZXing.BarcodeWriterPixelData { Format = ZXing.BarcodeFormat.QR_CODE, Options = new ZXing.Common.EncodingOptions { Width = 300, Height = 300 } };
            var pixels = writer.Write(text);
            using var bitmap = new SKBitmap(new SKImageInfo(pixels.Width, pixels.Height, SKColorType.Bgra8888));
            System.Runtime.InteropServices.Marshal.Copy(pixels.Pixels, 0, bitmap.GetPixels(), pixels.Pixels.Length);
            // A fresh Guid name keeps one picture from overwriting another.
            string path = Path.Combine(Folder, Guid.NewGuid() + ".png");
            using (var file = File.OpenWrite(path))
                bitmap.Encode(file, SKEncodedImageFormat.Png, 100);
            return path;
        }

        public void Dispose()
        {
            // The host stops before the server it talks to.
            host?.Stop();
            Server.Stop();
            using var roots = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            roots.Open(OpenFlags.ReadWrite);
            roots.Remove(certificate);
        }
    }

    /// <summary>
    /// The name matches [Collection("app")] on the test classes. Together with the disabled
    /// parallelization, this keeps tests from running at the same time, because environment
    /// variables, App statics and the popup stack are shared by the whole process.
    /// </summary>
    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<AppFixture>
    {
    }
}
