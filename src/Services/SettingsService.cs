using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace CadBlockCloud.Services;

public class Settings
{
    public string ServerUrl { get; set; } = "https://www.blocklibrary.example";
    public List<string> RecentBlockIds { get; set; } = new();
}

public static class SettingsService
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "CadBlockCloud", "settings.json");

    public static Settings Load()
    {
        try
        {
            return Read();
        }
        catch { return new Settings(); }
    }

    /// <summary>
    /// The defaults when there is no file; throws when the file is there but can't be read or parsed.
    /// </summary>
    private static Settings Read()
    {
        if (!File.Exists(FilePath)) return new Settings();
        var json = File.ReadAllText(FilePath);
        // This uses the default serializer options rather than ApiResponse.JsonOpts, so
        // property names must match exactly in case.
        return JsonSerializer.Deserialize<Settings>(json) ?? new Settings();
    }

    public static void Save(Settings s)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(s));
        }
        catch { }
    }

    /// <summary>
    /// Each call reloads and rewrites the file, so it always works from the latest settings on disk
    /// instead of an in-memory copy. A file that is there but can't be read is left as it is, not
    /// overwritten with the defaults.
    /// </summary>
    public static void AddRecent(string blockId)
    {
        Settings s;
        try { s = Read(); }
        catch { return; }
        // Removing first keeps IDs unique; re-adding an existing ID moves it to the front.
        s.RecentBlockIds.Remove(blockId);
        s.RecentBlockIds.Insert(0, blockId);
        // The list is capped at the 8 most recent entries; for example, a 9th ID drops the oldest
        // one.
        if (s.RecentBlockIds.Count > 8) s.RecentBlockIds.RemoveRange(8, s.RecentBlockIds.Count - 8);
        Save(s);
    }

    public static string CacheDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "CadBlockCloud", "cache");

    public static string FavoritesDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "CadBlockCloud", "favorites");

    public static string LocalLibraryDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "CadBlockCloud", "library");
}
