/*
 * Persists the login token and user profile as one JSON file under the roaming AppData folder, so
 * a later start can restore them. Every method swallows its errors. Loading yields null, while
 * saving and clearing silently do nothing.
 */
using System;
using System.IO;
using System.Text.Json;
using CadBlockCloud.Models;

namespace CadBlockCloud.Services;

/// <summary>
/// Token 管理: 登录后将 Token 存储在本地, 下次启动自动恢复
/// </summary>
public static class AuthService
{
    private static readonly string TokenFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "CadBlockCloud", "auth.json");

    public static string? LoadToken(out UserInfo? user)
    {
        user = null;
        try
        {
            if (!File.Exists(TokenFile)) return null;
            var json = File.ReadAllText(TokenFile);
            // AuthData uses default property names, so the file holds "Token" and "User", read
            // back case-insensitively.
            var data = JsonSerializer.Deserialize<AuthData>(json, ApiResponse.JsonOpts);
            // user is assigned before the token is returned, so it can be non-null even when the
            // token is null.
            user = data?.User;
            return data?.Token;
        }
        catch { return null; }
    }

    public static void Save(string token, UserInfo user)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(TokenFile)!);
            var data = new AuthData { Token = token, User = user };
            File.WriteAllText(TokenFile, JsonSerializer.Serialize(data, ApiResponse.JsonOpts));
        }
        catch { }
    }

    public static void Clear()
    {
        try { if (File.Exists(TokenFile)) File.Delete(TokenFile); } catch { }
    }

    private class AuthData
    {
        public string? Token { get; set; }
        public UserInfo? User { get; set; }
    }
}
