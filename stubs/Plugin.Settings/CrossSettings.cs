// Stands in for Xam.Plugins.Settings: the platform's key/value store is a JSON file here, so that
// values outlive the program. PLUGIN_SETTINGS_FILE points the file elsewhere.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Plugin.Settings.Abstractions;

namespace Plugin.Settings.Abstractions
{
    /// <summary>
    /// Only string and bool values are offered here. The plugin's ISettings also reads and writes
    /// numbers, DateTime and Guid, has Remove, Clear and Contains, and takes an optional file name
    /// on each call.
    /// </summary>
    public interface ISettings
    {
        string GetValueOrDefault(string key, string defaultValue);
        bool GetValueOrDefault(string key, bool defaultValue);
        bool AddOrUpdateValue(string key, string value);
        bool AddOrUpdateValue(string key, bool value);
    }
}

namespace Plugin.Settings
{
    public static class CrossSettings
    {
        public static ISettings Current { get; } = new FileSettings();
    }

    class FileSettings : ISettings
    {
        static string FilePath => Environment.GetEnvironmentVariable("PLUGIN_SETTINGS_FILE")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FunnyStories", "settings.json");

        Dictionary<string, string> Load()
        {
            return File.Exists(FilePath)
                ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(FilePath))
                : new Dictionary<string, string>();
        }

        public string GetValueOrDefault(string key, string defaultValue)
        {
            lock (this)
            {
                return Load().TryGetValue(key, out var value) ? value : defaultValue;
            }
        }

        public bool GetValueOrDefault(string key, bool defaultValue)
        {
            return bool.TryParse(GetValueOrDefault(key, null), out var value) ? value : defaultValue;
        }

        public bool AddOrUpdateValue(string key, string value)
        {
            lock (this)
            {
                var values = Load();
                values[key] = value;
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath)));
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(values));
                return true;
            }
        }

        public bool AddOrUpdateValue(string key, bool value)
        {
            return AddOrUpdateValue(key, value.ToString());
        }
    }
}
