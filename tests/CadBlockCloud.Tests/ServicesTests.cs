/*
 * Exercises how settings and the sign-in persist, by writing through SettingsService and
 * AuthService and reading back, sometimes after putting raw text straight into the files under the
 * user's application data folder. Each test first writes the state it needs (a fresh Settings, a
 * saved token or broken text) rather than relying on what an earlier test left there.
 */
using System;
using System.IO;
using CadBlockCloud.Models;
using CadBlockCloud.Services;
using Xunit;

namespace CadBlockCloud.Tests;

/// <summary>The saved settings and sign-in that the palette and the commands rest on.</summary>
public class ServicesTests
{
    /// <summary>
    /// Returns a path in the CadBlockCloud folder under roaming application data, creating the
    /// folder first so the writes below work on a fresh profile.
    /// </summary>
    private static string AppDataFile(string name)
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CadBlockCloud");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, name);
    }

    [Fact]
    public void AddRecentMovesAnIdToTheFrontAndKeepsTheEightNewest()
    {
        SettingsService.Save(new Settings());
        // After ids 1 to 9, only the eight newest are kept (9 down to 2, with 1 dropped); adding
        // "5" again moves it to the front instead of listing it twice.
        for (int i = 1; i <= 9; i++) SettingsService.AddRecent(i.ToString());
        SettingsService.AddRecent("5");

        Assert.Equal(new[] { "5", "9", "8", "7", "6", "4", "3", "2" }, SettingsService.Load().RecentBlockIds);
    }

    [Fact]
    public void LoadOfAMissingOrBrokenFileGivesTheDefaults()
    {
        string path = AppDataFile("settings.json");
        string defaultUrl = new Settings().ServerUrl;

        File.Delete(path);
        Assert.Equal(defaultUrl, SettingsService.Load().ServerUrl);
        // Truncated JSON must fall back to the defaults rather than throw.
        File.WriteAllText(path, "{\"ServerUrl\":");
        Assert.Equal(defaultUrl, SettingsService.Load().ServerUrl);
    }

    [Fact]
    public void SavedSignInLoadsBackUntilCleared()
    {
        AuthService.Save("token-1", new UserInfo { Id = 7, Username = "amy" });
        Assert.Equal("token-1", AuthService.LoadToken(out var user));
        Assert.Equal("amy", user!.Username);

        AuthService.Clear();
        Assert.Null(AuthService.LoadToken(out user));
        Assert.Null(user);
    }

    [Fact]
    public void MalformedAuthFileGivesNoToken()
    {
        File.WriteAllText(AppDataFile("auth.json"), "not json");

        Assert.Null(AuthService.LoadToken(out _));
    }
}
