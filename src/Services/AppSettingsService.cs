using System.IO;
using System.Text.Json;
using SelreNex.Models;

namespace SelreNex.Services
{
    /// <summary>
    /// Reads and writes the settings as JSON beside the database.
    /// </summary>
    public static class AppSettingsService
    {
        public static string SettingsFilePath => Path.Combine(
            Path.GetDirectoryName(SealRepository.DatabaseFilePath)!, "settings.json");

        /// <summary>
        /// A missing file gives the defaults set in AppSettings.
        /// </summary>
        public static AppSettings Load()
        {
            if (!File.Exists(SettingsFilePath))
            {
                return new AppSettings();
            }

            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsFilePath)) ?? new AppSettings();
        }

        public static void Save(AppSettings settings)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFilePath)!);
            File.WriteAllText(SettingsFilePath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
