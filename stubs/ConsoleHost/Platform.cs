// Part of the stand-in for the app's platform head (Android/iOS, not in the repo): the main thread
// with its work queue, and the Xamarin.Forms platform services that run on it.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace ConsoleHost
{
    /// <summary>The app's main thread: runs posted work in order and counts the work still under way.</summary>
    public class MainLoop : SynchronizationContext, IObserver<DiagnosticListener>, IObserver<System.Collections.Generic.KeyValuePair<string, object>>
    {
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private int operations;
        private int requests;
        private long lastWork = Environment.TickCount64;
        public Thread Thread { get; }
        /// <summary>The first exception that the app let escape; on a phone, it ends the app.</summary>
        public Exception Crash { get; private set; }

        public MainLoop()
        {
            DiagnosticListener.AllListeners.Subscribe(this);
            Thread = new Thread(() =>
            {
                SetSynchronizationContext(this);
                foreach (Action work in queue.GetConsumingEnumerable())
                {
                    try { work(); }
                    catch (Exception e) { Console.Error.WriteLine("Unhandled: " + e); Crash ??= e; }
                    AfterWork?.Invoke();
                    lastWork = Environment.TickCount64;
                }
            }) { IsBackground = true, Name = "main" };
            Thread.Start();
        }

        /// <summary>Runs after each piece of work, as a platform does between frames.</summary>
        public event Action AfterWork;

        public override void Post(SendOrPostCallback d, object state) => queue.Add(() => d(state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread == Thread)
                d(state);
            else
                Invoke(() => d(state)).Wait();
        }

        public Task Invoke(Action action)
        {
            var done = new TaskCompletionSource<bool>();
            queue.Add(() => { try { action(); done.SetResult(true); } catch (Exception e) { done.SetException(e); } });
            return done.Task;
        }

        public override void OperationStarted() => Interlocked.Increment(ref operations);
        public override void OperationCompleted() => Interlocked.Decrement(ref operations);

        /// <summary>
        /// Waits until nothing is queued, no web request is under way, and every handler has
        /// finished or waits for the user, with no new work for a short while.
        /// </summary>
        public void WaitUntilSettled(Func<bool> waitsForUser, int timeoutMs = 30000)
        {
            long end = Environment.TickCount64 + timeoutMs;
            while (Environment.TickCount64 < end)
            {
                Thread.Sleep(20);
                bool settled = queue.Count == 0 && Volatile.Read(ref requests) == 0
                    && (Volatile.Read(ref operations) == 0 || waitsForUser())
                    && Environment.TickCount64 - lastWork > 150;
                if (settled)
                    return;
            }
            Console.Error.WriteLine("(the app is still busy)");
        }

        void IObserver<DiagnosticListener>.OnNext(DiagnosticListener listener)
        {
            if (listener.Name == "HttpHandlerDiagnosticListener")
                listener.Subscribe(this, name => name == "System.Net.Http.Request" || name == "System.Net.Http.Response");
        }

        void IObserver<System.Collections.Generic.KeyValuePair<string, object>>.OnNext(System.Collections.Generic.KeyValuePair<string, object> e)
        {
            if (e.Key == "System.Net.Http.Request")
                Interlocked.Increment(ref requests);
            else
                Interlocked.Decrement(ref requests);
            lastWork = Environment.TickCount64;
        }

        void IObserver<DiagnosticListener>.OnCompleted() { }
        void IObserver<DiagnosticListener>.OnError(Exception error) { }
        void IObserver<System.Collections.Generic.KeyValuePair<string, object>>.OnCompleted() { }
        void IObserver<System.Collections.Generic.KeyValuePair<string, object>>.OnError(Exception error) { }
    }

    public class PlatformServices : IPlatformServices
    {
        private readonly MainLoop loop;

        public PlatformServices(MainLoop loop)
        {
            this.loop = loop;
        }

        public bool IsInvokeRequired => Thread.CurrentThread != loop.Thread;
        /// <summary>
        /// The platform is always reported as Android with a light theme, so code that checks for
        /// iOS always takes its other branch.
        /// </summary>
        public string RuntimePlatform => Device.Android;
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => loop.Post(_ => action(), null);
        public Ticker CreateTicker() => new LoopTicker(this);
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
        public string GetHash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input)));
        public string GetMD5Hash(string input) => GetHash(input);
        /// <summary>
        /// Named font sizes are always 14 and every native size is 100 by 20, whatever the text or
        /// constraints, so layout results don't match a phone.
        /// </summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => 14;
        public Color GetNamedColor(string name) => Color.Default;
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => new HttpClient().GetStreamAsync(uri, cancellationToken);
        public IIsolatedStorageFile GetUserStoreForApplication() => new AppStorage();
        /// <summary>
        /// A link is only printed, never opened in a browser or another app.
        /// </summary>
        public void OpenUriAction(Uri uri) => Console.WriteLine("Opens " + uri);
        public void QuitApplication() => Environment.Exit(0);
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 20));

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => BeginInvokeOnMainThread(() =>
            {
                if (!callback())
                    timer.Dispose();
            }), null, interval, interval);
        }

        private class LoopTicker : Ticker
        {
            private readonly PlatformServices services;
            private Timer timer;

            public LoopTicker(PlatformServices services)
            {
                this.services = services;
            }

            protected override void EnableTimer() =>
                timer = new Timer(_ => services.BeginInvokeOnMainThread(() => SendSignals()), null, 16, 16);

            protected override void DisableTimer() => timer?.Dispose();
        }
    }

    /// <summary>The app's own storage (the image cache), in a folder under the temporary folder.</summary>
    public class AppStorage : IIsolatedStorageFile
    {
        private static readonly string Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "drabefen-storage")).FullName;

        private static string Full(string path) => Path.Combine(Root, path);

        public Task CreateDirectoryAsync(string path) => Task.FromResult(Directory.CreateDirectory(Full(path)));
        public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));
        public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));
        public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));
        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => OpenFileAsync(path, mode, access, FileShare.Read);
        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) => Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
    }

    public class ScreenInfo : DeviceInfo
    {
        /// <summary>
        /// The screen is fixed at 1080 by 1920 pixels at scale 3 and never reports a rotation.
        /// </summary>
        public override Size PixelScreenSize => new Size(1080, 1920);
        public override Size ScaledScreenSize => new Size(360, 640);
        public override double ScalingFactor => 3;
    }

    public class SystemResources : ISystemResourcesProvider
    {
        /// <summary>
        /// The system resources are empty, so look-ups of the device styles that a platform
        /// supplies find nothing here.
        /// </summary>
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }
}
