using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using CadBlockCloud.Services;

namespace CadBlockCloud.Tests;

/// <summary>The block-library server stand-in, started once for the tests on a free port of 127.0.0.1.</summary>
public static class Server
{
    private static readonly Lazy<string> Started = new(() =>
    {
        var app = BlockServer.Create(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning" });
        app.StartAsync().GetAwaiter().GetResult();
        return app.Urls.First();
    });

    public static string Url => Started.Value;

    public static string NewName(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];

    public static ApiClient Client(string? token = null)
    {
        var api = new ApiClient { BaseUrl = Url };
        api.SetToken(token);
        return api;
    }

    /// <summary>Registers a new user and saves the sign-in and the server URL, as the palette does.</summary>
    public static string SignIn()
    {
        var auth = Client().RegisterAsync(NewName("user"), "secret1", null, null, null).GetAwaiter().GetResult()!;
        AuthService.Save(auth.Token!, auth.User!);
        SettingsService.Save(new Settings { ServerUrl = Url });
        return auth.Token!;
    }

    /// <summary>The kinds of the entities in the file stored for a block.</summary>
    public static string[] FileKinds(string blockId)
    {
        string path = Client(SignIn()).DownloadBlockFileAsync(blockId, Directory.CreateTempSubdirectory().FullName).GetAwaiter().GetResult();
        return Cad.Kinds(Cad.Read(path), BlockTableRecord.ModelSpace);
    }

    /// <summary>The blocks the server lists for a query, as JSON (BlockInfo needs WPF).</summary>
    public static async Task<JsonElement[]> Blocks(string query)
    {
        using var http = new HttpClient();
        using var doc = JsonDocument.Parse(await http.GetStringAsync(Url + "/api/blocks?" + query));
        return doc.RootElement.GetProperty("blocks").EnumerateArray().Select(b => b.Clone()).ToArray();
    }
}
