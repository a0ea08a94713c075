/*
 * Persists launcher settings as indented JSON in a folder under local application data. LoadAsync
 * creates a default file when none exists, normalises what it reads, and rewrites the file when
 * its stored schema version is older. Any load failure yields fresh defaults instead of an
 * exception. SaveAsync writes to a temporary file and then moves it over the real path. Both
 * methods pass settings through Normalize, which stamps the schema version and clamps the refresh
 * interval.
 */
using System.IO;
using System.Text.Json;
using DormeTec.Models;

namespace DormeTec.Services
{
    public sealed class SettingsService
    {
        private readonly string settingsDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ObvaVexRP");

        public string SettingsPath => Path.Combine(settingsDirectory, "launcher-settings.json");

        /// <summary>
        /// Case-insensitive matching lets keys that differ only in letter case still bind.
        /// </summary>
        private static readonly JsonSerializerOptions SerializerOptions = new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        public async Task<LauncherSettings> LoadAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                if (!File.Exists(SettingsPath))
                {
                    var defaults = new LauncherSettings();
                    await SaveAsync(defaults, cancellationToken);
                    return defaults;
                }

                LauncherSettings? settings;
                await using (var stream = File.OpenRead(SettingsPath))
                {
                    settings = await JsonSerializer.DeserializeAsync<LauncherSettings>(
                        stream,
                        SerializerOptions,
                        cancellationToken);
                }

                // The stored version must be read before Normalize overwrites it with 5, and a
                // JSON null document counts as version 0 so it gets rewritten.
                var schemaVersion = settings?.SchemaVersion ?? 0;
                var normalized = Normalize(settings ?? new LauncherSettings());
                if (schemaVersion < normalized.SchemaVersion)
                {
                    await SaveAsync(normalized, cancellationToken);
                }

                return normalized;
            }
            catch
            {
                // Any error, including corrupt JSON, an unreadable file or cancellation, returns
                // unsaved defaults and leaves the existing file in place.
                return new LauncherSettings();
            }
        }

        public async Task SaveAsync(
            LauncherSettings settings,
            CancellationToken cancellationToken = default)
        {
            Directory.CreateDirectory(settingsDirectory);
            var normalized = Normalize(settings);
            var temporaryPath = SettingsPath + ".tmp";
            await using (var stream = File.Create(temporaryPath))
            {
                await JsonSerializer.SerializeAsync(
                    stream,
                    normalized,
                    SerializerOptions,
                    cancellationToken);
            }

            // The real file is replaced only after serialisation has completed, so an interrupted
            // write leaves the previous settings intact.
            File.Move(temporaryPath, SettingsPath, overwrite: true);
        }

        private static LauncherSettings Normalize(LauncherSettings settings)
        {
            settings.SchemaVersion = 5;
            // Out-of-range intervals are pulled to the nearest bound, for example 2 becomes 5 and
            // 1000 becomes 300.
            settings.RefreshIntervalSeconds = Math.Clamp(settings.RefreshIntervalSeconds, 5, 300);
            return settings;
        }
    }
}
