/*
 * Wraps one HttpClient for the block-library HTTP API. Business methods build a path and call
 * GetAsync, PostAsync, PutAsync or DeleteAsync. These prefix BaseUrl, read the body as text and
 * turn any non-2xx status into ApiException, whose message is the JSON "error" field or else the
 * reason phrase. They then deserialize the body with the shared ApiResponse options. SetToken
 * changes the client's default headers, so it affects every later request. DownloadBlockFileAsync
 * writes .dwg files into a cache directory and reuses a non-empty cached file without a request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using CadBlockCloud.Models;

namespace CadBlockCloud.Services;

public class ApiClient
{
    private readonly HttpClient _http;
    private string? _token;
    /// <summary>
    /// Read on every request through Url, so a change applies to later calls. Paths all start with
    /// "/", so a value ending in "/" yields a double slash.
    /// </summary>
    public string BaseUrl { get; set; } = "https://www.blocklibrary.example";

    public ApiClient()
    {
        // A request running past 30 seconds throws TaskCanceledException, not ApiException, so
        // callers catching only ApiException let it through.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        _http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("CadBlockCloud-CAD", "1.0"));
    }

    public void SetToken(string? token)
    {
        _token = token;
        // A null or empty token removes the Authorization header, so later requests go out
        // unauthenticated.
        _http.DefaultRequestHeaders.Authorization = string.IsNullOrEmpty(token)
            ? null
            : new AuthenticationHeaderValue("Bearer", token);
    }

    public bool HasToken => !string.IsNullOrEmpty(_token);

    private string Url(string path) => BaseUrl + path;

    private async Task<T?> GetAsync<T>(string path)
    {
        var res = await _http.GetAsync(Url(path));
        var body = await res.Content.ReadAsStringAsync();
        if (!res.IsSuccessStatusCode)
            throw new ApiException((int)res.StatusCode, ExtractError(body) ?? res.ReasonPhrase);
        // A 2xx body that is not JSON throws JsonException here. A body of literally null returns
        // null.
        return JsonSerializer.Deserialize<T>(body, ApiResponse.JsonOpts);
    }

    private async Task<T?> PostAsync<T>(string path, object? data = null)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, Url(path));
        // With no data the POST is sent with no body at all, as ToggleFavoriteAsync does.
        if (data != null)
            req.Content = new StringContent(
                JsonSerializer.Serialize(data, ApiResponse.JsonOpts),
                Encoding.UTF8, "application/json");
        var res = await _http.SendAsync(req);
        var body = await res.Content.ReadAsStringAsync();
        if (!res.IsSuccessStatusCode)
            throw new ApiException((int)res.StatusCode, ExtractError(body) ?? res.ReasonPhrase);
        return JsonSerializer.Deserialize<T>(body, ApiResponse.JsonOpts);
    }

    private async Task<T?> PutAsync<T>(string path, object? data = null)
    {
        var req = new HttpRequestMessage(HttpMethod.Put, Url(path));
        if (data != null)
            req.Content = new StringContent(
                JsonSerializer.Serialize(data, ApiResponse.JsonOpts),
                Encoding.UTF8, "application/json");
        var res = await _http.SendAsync(req);
        var body = await res.Content.ReadAsStringAsync();
        if (!res.IsSuccessStatusCode)
            throw new ApiException((int)res.StatusCode, ExtractError(body) ?? res.ReasonPhrase);
        return JsonSerializer.Deserialize<T>(body, ApiResponse.JsonOpts);
    }

    private async Task<T?> DeleteAsync<T>(string path)
    {
        var res = await _http.DeleteAsync(Url(path));
        var body = await res.Content.ReadAsStringAsync();
        if (!res.IsSuccessStatusCode)
            throw new ApiException((int)res.StatusCode, ExtractError(body) ?? res.ReasonPhrase);
        return JsonSerializer.Deserialize<T>(body, ApiResponse.JsonOpts);
    }

    /// <summary>下载图块文件到本地缓存</summary>
    public async Task<string> DownloadBlockFileAsync(string blockId, string cacheDir)
    {
        string cached = Path.Combine(cacheDir, blockId + ".dwg");
        // A zero-length file counts as missing and is downloaded again. A non-empty file is
        // returned as is and never checked against the server.
        if (File.Exists(cached) && new FileInfo(cached).Length > 0) return cached;

        var res = await _http.GetAsync(Url($"/api/blocks/{blockId}/file"));
        if (!res.IsSuccessStatusCode)
        {
            var body = await res.Content.ReadAsStringAsync();
            // Here the fallback message is a fixed string, not the reason phrase used by the
            // generic helpers.
            throw new ApiException((int)res.StatusCode, ExtractError(body) ?? "下载失败");
        }
        // The directory is created only after a successful status, so a failed download leaves no
        // folder or file behind.
        Directory.CreateDirectory(cacheDir);
        // The whole file is buffered in memory, then written over any existing file.
        var bytes = await res.Content.ReadAsByteArrayAsync();
        File.WriteAllBytes(cached, bytes);
        return cached;
    }

    private static string? ExtractError(string body)
    {
        try
        {
            // Any failure returns null: a non-JSON body, a root that is not an object
            // (TryGetProperty throws) or an "error" value that is not a string (GetString throws).
            // A JSON null "error" also yields null.
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var err))
                return err.GetString();
        }
        catch { }
        return null;
    }

    // ===== 业务方法 =====
    public Task<AuthResponse?> LoginAsync(string username, string password)
        => PostAsync<AuthResponse>("/api/auth/login", new { username, password });

    /// <summary>
    /// Null nickname, phone or email are omitted from the request body because of the
    /// WhenWritingNull option.
    /// </summary>
    public Task<AuthResponse?> RegisterAsync(string username, string password, string? nickname, string? phone, string? email)
        => PostAsync<AuthResponse>("/api/auth/register", new { username, password, nickname, phone, email });

    public Task<MeResponse?> GetMeAsync() => GetAsync<MeResponse>("/api/user/me");

    public Task<CategoryListResponse?> GetCategoriesAsync() => GetAsync<CategoryListResponse>("/api/categories");

    public async Task<List<BlockInfo>> GetBlocksAsync(string? q = null, string? category = null, string sort = "new", int page = 1)
    {
        // Page size is fixed at 50. Only q and category are URL-escaped, while sort and page go in
        // verbatim. For example, q "door lock" on page 1 gives
        // "/api/blocks?page=1&pageSize=50&sort=new&q=door%20lock".
        var qs = new List<string> { $"page={page}", $"pageSize=50", $"sort={sort}" };
        if (!string.IsNullOrWhiteSpace(q)) qs.Add("q=" + Uri.EscapeDataString(q));
        // The value "全部" is treated the same as no category, so no filter is sent.
        if (!string.IsNullOrWhiteSpace(category) && category != "全部") qs.Add("category=" + Uri.EscapeDataString(category));
        var r = await GetAsync<BlockListResponse>("/api/blocks?" + string.Join("&", qs));
        // A 2xx reply with ok false becomes an empty list, but a non-2xx status still throws from
        // GetAsync.
        return r?.Ok == true ? r.Blocks : new List<BlockInfo>();
    }

    /// <summary>
    /// Only ApiException is turned into a failed result; timeouts and JSON errors still propagate.
    /// A reply missing "favorited" reads as false.
    /// </summary>
    public async Task<FavoriteToggleResult?> ToggleFavoriteAsync(string blockId)
    {
        try
        {
            var r = await PostAsync<FavoriteResponse>($"/api/user/favorites/{blockId}");
            return new FavoriteToggleResult { Ok = true, Favorited = r?.Favorited ?? false };
        }
        catch (ApiException ex)
        {
            return new FavoriteToggleResult { Ok = false, Error = ex.Message };
        }
    }

    public async Task<List<BlockInfo>> GetFavoritesAsync()
    {
        try
        {
            var r = await GetAsync<FavoritesListResponse>("/api/user/favorites");
            return r?.Ok == true ? r.Favorites : new List<BlockInfo>();
        }
        catch { return new List<BlockInfo>(); }
    }

    /// <summary>
    /// Builds the URL without any request. For blockId "abc" and cacheBust "3" it gives BaseUrl +
    /// "/api/blocks/abc/thumb?v=3".
    /// </summary>
    public string GetThumbnailUrl(string blockId, string? cacheBust = null)
    {
        string url = BaseUrl + $"/api/blocks/{blockId}/thumb";
        if (!string.IsNullOrEmpty(cacheBust))
            url += "?v=" + cacheBust;
        return url;
    }
}

public class FavoriteToggleResult
{
    public bool Ok { get; set; }
    public bool Favorited { get; set; }
    public string? Error { get; set; }
}

public class FavoritesListResponse : ApiResponse
{
    /// <summary>
    /// Has no JsonPropertyName and binds the "favorites" key through the case-insensitive option.
    /// </summary>
    public List<BlockInfo>? Favorites { get; set; }
}

public class ApiException : Exception
{
    public int StatusCode { get; }
    public ApiException(int code, string msg) : base(msg) { StatusCode = code; }
}
