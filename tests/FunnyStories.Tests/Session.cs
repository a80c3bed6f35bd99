using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using FunnyStories.AppShared;
using FunnyStories.Shared.Classes;
using FunnyStories.TextHost;
using FunnyStories.WebApiServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FunnyStories.Tests
{
    /// <summary>
    /// The server stand-in on a free loopback port, a settings file of its own, and the app on
    /// the text host, driven by the host's commands.
    /// </summary>
    public sealed class Session : IDisposable
    {
        public const string AdminPassword = "s3cret";

        public WebApiServer.WebApiServer Server { get; }
        public string Url { get; }
        public Head Head { get; private set; }
        public StringWriter Log { get; } = new StringWriter();
        public string Screen { get; private set; }

        public Session(bool start = true)
        {
            UseNewSettingsFile();
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/FunnyStories/";
            listener.Stop();
            Server = new WebApiServer.WebApiServer(Path.Combine(AppContext.BaseDirectory, "data.json"), AdminPassword,
                WebApiServer.WebApiServer.DefaultPassword, WebApiServer.WebApiServer.DefaultSalt);
            Server.Start(Url);
            if (start)
            {
                Start();
            }
        }

        public static void UseNewSettingsFile()
        {
            Environment.SetEnvironmentVariable("PLUGIN_SETTINGS_FILE",
                Path.Combine(Path.GetTempPath(), "FunnyStories.Tests", Guid.NewGuid() + ".json"));
            Globals.Settings = null;
        }

        /// <summary>
        /// Starts the app, as the phone does on each start; a running one is ended first.
        /// </summary>
        public void Start()
        {
            Quit();
            Globals.Settings = null;
            Head = new Head(Log);
            Head.Start(Url);
            Screen = Head.Screen();
        }

        /// <summary>
        /// Runs a host command; view names the first line of the screen that contains it, whose
        /// number the command takes.
        /// </summary>
        public string Do(string command, string view = null, string text = null, int nth = 0, int offset = 0)
        {
            if (view != null)
            {
                command += " " + (N(view, nth) + offset);
            }
            Screen = Head.Run(text == null ? command : command + " " + text) ?? Screen;
            return Screen;
        }

        public int N(string fragment, int nth = 0)
        {
            return int.Parse(Screen.Split('\n').Where(x => x.Contains(fragment)).ElementAt(nth).Split(' ')[0]);
        }

        public int Count(string fragment)
        {
            return Screen.Split('\n').Count(x => x.Contains(fragment));
        }

        /// <summary>
        /// The stories in the feed: each has a dislike icon, and so has each picture.
        /// </summary>
        public int Stories => Count("dislike32.png") - Count("pictures/");

        /// <summary>
        /// Calls the web API as the app's pages do and waits for Completed or Failed.
        /// </summary>
        public static (T Result, string Failure) Call<T>(WebApi webApi, Action<WebApi> call)
        {
            var done = new TaskCompletionSource<(T, string)>();
            webApi.Completed += (sender, route) => done.TrySetResult(((T)sender, null));
            webApi.Failed += (sender, route) => done.TrySetResult((default(T), (string)sender));
            call(webApi);
            Assert.True(done.Task.Wait(TimeSpan.FromSeconds(20)));
            return done.Task.Result;
        }

        public WebApi WebApi(string password = null)
        {
            return new WebApi(Url, password ?? Globals.WebApiPassword, Globals.Salt);
        }

        private void Quit()
        {
            if (Head != null && !Head.Closed)
            {
                Head.UiThread.Invoke(() => { Head.Quit(); return 0; });
            }
        }

        public void Dispose()
        {
            Quit();
            Server.Stop();
        }
    }
}
