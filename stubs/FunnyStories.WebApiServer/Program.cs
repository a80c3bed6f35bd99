// Stands in for the FunnyStories web API: serves the app's routes on 127.0.0.1 from data.json.
using System;
using System.IO;
using System.Threading;

namespace FunnyStories.WebApiServer
{
    public class Program
    {
        /// <summary>
        /// Usage: FunnyStories.WebApiServer PORT|URL. Settings: FUNNYSTORIES_ADMIN_PASSWORD (none:
        /// nobody is admin), FUNNYSTORIES_WEBAPI_PASSWORD and FUNNYSTORIES_SALT (base64), whose
        /// defaults are the app's.
        /// </summary>
        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "5000";
            if (int.TryParse(prefix, out int port))
            {
                prefix = $"http://127.0.0.1:{port}/FunnyStories/";
            }

            string salt = Environment.GetEnvironmentVariable("FUNNYSTORIES_SALT");
            var server = new WebApiServer(Path.Combine(AppContext.BaseDirectory, "data.json"),
                Environment.GetEnvironmentVariable("FUNNYSTORIES_ADMIN_PASSWORD"),
                Environment.GetEnvironmentVariable("FUNNYSTORIES_WEBAPI_PASSWORD") ?? WebApiServer.DefaultPassword,
                salt != null ? Convert.FromBase64String(salt) : WebApiServer.DefaultSalt);
            server.Start(prefix);
            Console.WriteLine($"FunnyStories web API stand-in listening on {prefix}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
