// Stands in for the phone's Xamarin.Forms platform: the main thread with its queue and
// SynchronizationContext, Device.PlatformServices, Device.Info and the system resources.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace FunnyStories.TextHost
{
    /// <summary>
    /// The UI thread: runs queued actions one by one, and is the SynchronizationContext of that
    /// thread, so that awaits started there resume there. It also counts what is still to come
    /// (queued actions, timers, tasks that the app starts, HTTP requests of the process) to tell
    /// when the app is idle.
    /// </summary>
    public class MainThread : SynchronizationContext
    {
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private readonly Thread thread;
        private int pending;
        // taken here, so that the listener exists before the app's first request
        private readonly Requests requests = Requests.OfTheProcess;
        private DateTime lastBusy = DateTime.Now;
        private readonly Scheduler scheduler;

        public MainThread()
        {
            scheduler = new Scheduler(this);
            thread = new Thread(Run) { IsBackground = true, Name = "Main" };
            thread.Start();
        }

        public bool IsCurrent => Thread.CurrentThread == thread;

        private void Run()
        {
            SetSynchronizationContext(this);
            foreach (var action in queue.GetConsumingEnumerable())
            {
                // run as a task of the scheduler below, so that the tasks it starts are counted
                var task = new Task(action);
                task.RunSynchronously(scheduler);
                if (task.Exception != null)
                {
                    Console.WriteLine(task.Exception.InnerException);
                }
                Done();
            }
        }

        private void Done()
        {
            lastBusy = DateTime.Now;
            Interlocked.Decrement(ref pending);
        }

        /// <summary>
        /// Runs the tasks that the app starts on the thread pool, as the default scheduler does,
        /// and counts them.
        /// </summary>
        private class Scheduler : TaskScheduler
        {
            private readonly MainThread main;

            public Scheduler(MainThread main)
            {
                this.main = main;
            }

            protected override void QueueTask(Task task)
            {
                Interlocked.Increment(ref main.pending);
                ThreadPool.UnsafeQueueUserWorkItem(x => { TryExecuteTask(task); main.Done(); }, null);
            }

            /// <summary>
            /// Only the main thread's own actions run inline; the rest is queued, and so counted.
            /// </summary>
            protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
            {
                return main.IsCurrent && TryExecuteTask(task);
            }

            protected override IEnumerable<Task> GetScheduledTasks()
            {
                return Enumerable.Empty<Task>();
            }
        }

        public void Enqueue(Action action)
        {
            Interlocked.Increment(ref pending);
            queue.Add(action);
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            Enqueue(() => d(state));
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            Invoke(() => { d(state); return 0; });
        }

        /// <summary>
        /// Runs the function on the main thread and waits for its result.
        /// </summary>
        public T Invoke<T>(Func<T> func)
        {
            if (IsCurrent)
            {
                return func();
            }
            var result = new TaskCompletionSource<T>();
            Enqueue(() =>
            {
                try
                {
                    result.SetResult(func());
                }
                catch (Exception ex)
                {
                    result.SetException(ex);
                }
            });
            return result.Task.GetAwaiter().GetResult();
        }

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Interlocked.Increment(ref pending);
            Task.Delay(interval).ContinueWith(t =>
            {
                Enqueue(() =>
                {
                    if (callback())
                    {
                        StartTimer(interval, callback);
                    }
                });
                Interlocked.Decrement(ref pending);
            });
        }

        /// <summary>
        /// Nothing queued, no timer and no request running, for a short while.
        /// </summary>
        public bool IsIdle
        {
            get
            {
                if (pending > 0 || requests.Running > 0)
                {
                    lastBusy = DateTime.Now;
                }
                return DateTime.Now - lastBusy > TimeSpan.FromMilliseconds(250);
            }
        }

        public void WaitIdle()
        {
            var end = DateTime.Now.AddSeconds(30);
            while (!IsIdle && DateTime.Now < end)
            {
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// The HTTP requests of the process, each counted from HttpClient's start of it, before
        /// any await of the handler, to its end.
        /// </summary>
        private class Requests : EventListener
        {
            public static readonly Requests OfTheProcess = new Requests();
            public int Running;

            protected override void OnEventSourceCreated(EventSource source)
            {
                if (source.Name == "System.Net.Http")
                {
                    EnableEvents(source, EventLevel.Informational);
                }
            }

            protected override void OnEventWritten(EventWrittenEventArgs e)
            {
                if (e.EventName == "RequestStart")
                {
                    Interlocked.Increment(ref Running);
                }
                else if (e.EventName == "RequestStop")
                {
                    Interlocked.Decrement(ref Running);
                }
            }
        }
    }

    public class PlatformServices : IPlatformServices
    {
        private readonly Head head;

        public PlatformServices(Head head)
        {
            this.head = head;
        }

        public bool IsInvokeRequired => !head.UiThread.IsCurrent;

        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public string RuntimePlatform => "TextHost";

        public void BeginInvokeOnMainThread(Action action)
        {
            head.UiThread.Enqueue(action);
        }

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            head.UiThread.StartTimer(interval, callback);
        }

        public Assembly[] GetAssemblies()
        {
            return AppDomain.CurrentDomain.GetAssemblies();
        }

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 12;
                case NamedSize.Large: return 20;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name)
        {
            return Color.Default;
        }

        public void OpenUriAction(Uri uri)
        {
            head.Print("open: " + uri);
        }

        public void QuitApplication()
        {
            head.Quit();
        }

        /// <summary>
        /// A rough size: text at about half its font size a letter, wrapped at the width given;
        /// other views a line high.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            double font = (view as Label)?.FontSize ?? 14;
            string text = (view as Label)?.Text ?? (view as Button)?.Text ?? (view as InputView)?.Text ?? "";
            double letter = font * 0.55;
            int perLine = double.IsInfinity(widthConstraint) ? int.MaxValue : Math.Max(1, (int)(widthConstraint / letter));
            var lines = text.Split('\n');
            int rows = lines.Sum(x => Math.Max(1, (x.Length + perLine - 1) / perLine));
            double width = Math.Min(lines.Max(x => x.Length), perLine) * letter;
            return new SizeRequest(new Size(Math.Max(width, 32), rows * font * 1.4 + (view is Label ? 0 : 16)));
        }

        public Ticker CreateTicker() => throw new NotSupportedException();
        public string GetHash(string input) => throw new NotSupportedException();
        public string GetMD5Hash(string input) => throw new NotSupportedException();
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();
        public IIsolatedStorageFile GetUserStoreForApplication() => new Store();
    }

    /// <summary>
    /// The app's own storage, a folder in the temporary folder; UriImageSource keeps its cache
    /// folder there.
    /// </summary>
    public class Store : IIsolatedStorageFile
    {
        private static readonly string root = Path.Combine(Path.GetTempPath(), "FunnyStories.TextHost");

        public Task CreateDirectoryAsync(string path)
        {
            Directory.CreateDirectory(Path.Combine(root, path));
            return Task.CompletedTask;
        }

        public Task<bool> GetDirectoryExistsAsync(string path)
        {
            return Task.FromResult(Directory.Exists(Path.Combine(root, path)));
        }

        public Task<bool> GetFileExistsAsync(string path) => throw new NotSupportedException();
        public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => throw new NotSupportedException();
        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => throw new NotSupportedException();
        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) => throw new NotSupportedException();
    }

    public class ScreenInfo : DeviceInfo
    {
        private readonly Size size;
        private readonly double density;

        public ScreenInfo(Size size, double density)
        {
            this.size = size;
            this.density = density;
        }

        public override Size PixelScreenSize => new Size(size.Width * density, size.Height * density);
        public override Size ScaledScreenSize => size;
        public override double ScalingFactor => density;
    }

    public class SystemResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources()
        {
            return new ResourceDictionary();
        }
    }
}
