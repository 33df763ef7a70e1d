// Stand-in for Xamarin.Essentials, whose netstandard build only throws at run time: preferences
// kept in a file, a browser that fetches the page through the app's proxy, a launcher that prints
// the address, and the version of the running app.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Preferences
    {
        /// <summary>The file named by DRABEFEN_PREFERENCES, else preferences.json in the working folder.</summary>
        private static string FilePath => Environment.GetEnvironmentVariable("DRABEFEN_PREFERENCES") ?? "preferences.json";

        private static Dictionary<string, string> Read() =>
            File.Exists(FilePath) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) : new Dictionary<string, string>();

        public static string Get(string key, string defaultValue) =>
            Read().TryGetValue(key, out string value) ? value : defaultValue;

        public static void Set(string key, string value)
        {
            var values = Read();
            if (value == null)
                values.Remove(key);
            else
                values[key] = value;
            File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
        }
    }

    public static class Browser
    {
        /// <summary>
        /// Raised when the browser is done: with the link of another app that the last page sent it
        /// to, or with null when it closes without one. The platform head routes such links.
        /// </summary>
        public static event Action<Uri> Closed;

        public static Task OpenAsync(string uri) => OpenAsync(new Uri(uri));

        public static Task OpenAsync(Uri uri)
        {
            Console.WriteLine("Browser opens " + uri);
            Task.Run(() => Browse(uri));
            return Task.CompletedTask;
        }

        private static async Task Browse(Uri uri)
        {
            try
            {
                using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
                for (int hops = 0; hops < 10 && (uri.Scheme == "https" || uri.Scheme == "http"); hops++)
                {
                    HttpResponseMessage response = await client.GetAsync(uri);
                    if (response.Headers.Location == null)
                    {
                        Console.WriteLine("Browser shows " + uri + ": " + await response.Content.ReadAsStringAsync());
                        break;
                    }
                    uri = new Uri(uri, response.Headers.Location);
                    Console.WriteLine("Browser goes to " + uri);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Browser failed: " + e.Message);
            }
            Closed?.Invoke(uri.Scheme == "https" || uri.Scheme == "http" ? null : uri);
        }
    }

    public static class Launcher
    {
        public static Task OpenAsync(string uri) => OpenAsync(new Uri(uri));

        public static Task OpenAsync(Uri uri)
        {
            Console.WriteLine("Launcher opens " + uri);
            return Task.CompletedTask;
        }
    }

    public static class AppInfo
    {
        public static string VersionString => Xamarin.Forms.Application.Current.GetType().Assembly.GetName().Version.ToString(3);
    }
}
