/*
 * Data classes that System.Text.Json fills from the server's JSON replies, with snake_case wire
 * names mapped onto properties by JsonPropertyName. ApiResponse holds the ok/error envelope that
 * every reply type inherits. It also holds the serializer options that the services reuse for both
 * reading and writing. BlockInfo and UserInfo add computed display strings for the UI, built from
 * the parsed fields.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Windows.Media.Imaging;

namespace CadBlockCloud.Models;

public class ApiResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }
    [JsonPropertyName("error")]
    public string? Error { get; set; }

    /// <summary>
    /// A JSON null literal comes back as null despite the non-nullable T, and malformed JSON throws
    /// JsonException.
    /// </summary>
    public static T Parse<T>(string json) =>
        System.Text.Json.JsonSerializer.Deserialize<T>(json, JsonOpts)!;

    /// <summary>
    /// Case-insensitive matching lets properties without JsonPropertyName bind to lowercase keys,
    /// as with FavoritesListResponse.Favorites and AuthService's stored data. WhenWritingNull drops
    /// null properties when serializing, so optional request fields that are null are left out of
    /// the JSON entirely.
    /// </summary>
    public static readonly System.Text.Json.JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };
}

public class BlockListResponse : ApiResponse
{
    [JsonPropertyName("blocks")]
    public List<BlockInfo>? Blocks { get; set; }
    [JsonPropertyName("total")]
    public int Total { get; set; }
}

public class CategoryListResponse : ApiResponse
{
    [JsonPropertyName("categories")]
    public List<Category>? Categories { get; set; }
}

public class Category
{
    [JsonPropertyName("id")]
    public int Id { get; set; }
    [JsonPropertyName("name")]
    public string? Name { get; set; }
    [JsonPropertyName("slug")]
    public string? Slug { get; set; }
    [JsonPropertyName("block_count")]
    public int BlockCount { get; set; }
}

public class AuthResponse : ApiResponse
{
    [JsonPropertyName("token")]
    public string? Token { get; set; }
    [JsonPropertyName("user")]
    public UserInfo? User { get; set; }
}

public class MeResponse : ApiResponse
{
    [JsonPropertyName("user")]
    public UserInfo? User { get; set; }
}

public class FavoriteResponse : ApiResponse
{
    [JsonPropertyName("favorited")]
    public bool Favorited { get; set; }
}

public class BlockInfo
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }
    [JsonPropertyName("name")]
    public string? Name { get; set; }
    [JsonPropertyName("description")]
    public string? Description { get; set; }
    [JsonPropertyName("tags")]
    public string? Tags { get; set; }
    [JsonPropertyName("thumbnail")]
    public string? Thumbnail { get; set; }
    [JsonPropertyName("cad_version")]
    public string? CadVersion { get; set; }
    /// <summary>
    /// An integer flag, not a bool; VipBadge treats only the exact value 1 as VIP-only.
    /// </summary>
    [JsonPropertyName("vip_only")]
    public int VipOnly { get; set; }
    [JsonPropertyName("credit_cost")]
    public int CreditCost { get; set; }
    [JsonPropertyName("view_count")]
    public int ViewCount { get; set; }
    [JsonPropertyName("download_count")]
    public int DownloadCount { get; set; }
    [JsonPropertyName("favorite_count")]
    public int FavoriteCount { get; set; }
    [JsonPropertyName("category_name")]
    public string? CategoryName { get; set; }
    [JsonPropertyName("category_slug")]
    public string? CategorySlug { get; set; }
    [JsonPropertyName("created_at")]
    public string? CreatedAt { get; set; }
    /// <summary>
    /// JsonIgnore keeps the image out of both reading and writing, so it is always null right after
    /// parsing.
    /// </summary>
    [JsonIgnore]
    public BitmapImage? ThumbnailImage { get; set; }

    [JsonIgnore]
    public string SizeText => "⬇ " + DownloadCount;
    [JsonIgnore]
    public string VipBadge => VipOnly == 1 ? "⭐ VIP" : "";
    /// <summary>
    /// With CategoryName "Doors" and DownloadCount 12 this gives "Doors · ⬇ 12". A null or empty
    /// category gives just "⬇ 12".
    /// </summary>
    [JsonIgnore]
    public string Meta => (string.IsNullOrEmpty(CategoryName) ? "" : $"{CategoryName} · ") + SizeText;
}

public class UserInfo
{
    /// <summary>
    /// A long here, while BlockInfo.Id is a string.
    /// </summary>
    [JsonPropertyName("id")]
    public long Id { get; set; }
    [JsonPropertyName("username")]
    public string? Username { get; set; }
    [JsonPropertyName("nickname")]
    public string? Nickname { get; set; }
    [JsonPropertyName("avatar")]
    public string? Avatar { get; set; }
    [JsonPropertyName("credits")]
    public int Credits { get; set; }
    [JsonPropertyName("vip_level")]
    public int VipLevel { get; set; }
    [JsonPropertyName("vip_expire_at")]
    public string? VipExpireAt { get; set; }

    /// <summary>
    /// Falls back to Username when Nickname is null or empty, so it is null only if both are. These
    /// get-only properties carry no JsonIgnore, so serializing a UserInfo writes them out. Reading
    /// them back skips them because they have no setter.
    /// </summary>
    public string? DisplayName => !string.IsNullOrEmpty(Nickname) ? Nickname : Username;
    public bool IsVip => VipLevel > 0;
    /// <summary>
    /// VipExpireAt is shown as the raw server string, and a null expiry interpolates as empty.
    /// </summary>
    public string VipText => IsVip ? $"⭐ VIP(到期 {VipExpireAt})" : "普通用户";
    public string CreditsText => $"积分: {Credits}";
}
