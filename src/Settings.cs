using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvaRo
{
    /// <summary>
    /// Refresh settings from settings.json in the data folder beside window.json. A missing or
    /// unreadable file gives the defaults, and nothing is ever written back.
    /// </summary>
    internal sealed class Settings
    {
        [JsonPropertyName("refreshminutes")] public int RefreshMinutes { get; set; } = 5;
        [JsonPropertyName("quietseconds")] public int QuietSeconds { get; set; } = 60;
        [JsonPropertyName("smartrefresh")] public bool SmartRefresh { get; set; } = true;
        [JsonPropertyName("refreshonfocus")] public bool RefreshOnFocus { get; set; } = true;

        public static Settings Load()
        {
            try
            {
                string path = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "TorvaRo",
                    "settings.json");
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(path)) ?? new Settings();
            }
            catch
            {
                return new Settings();
            }
        }
    }
}
