using System.Threading.Tasks;
using CadBlockCloud.Services;
using Xunit;

namespace CadBlockCloud.Tests;

/// <summary>The palette's service calls, against the server stand-in.</summary>
public class ApiClientTests
{
    [Fact]
    public async Task RegisterThenLoginThenMeWithAndWithoutToken()
    {
        string name = Server.NewName("user");
        var api = Server.Client();

        var registered = await api.RegisterAsync(name, "secret1", "小王", null, null);
        Assert.True(registered!.Ok);
        var login = await api.LoginAsync(name, "secret1");
        Assert.Equal("小王", login!.User!.DisplayName);

        api.SetToken(login.Token);
        Assert.Equal(name, (await api.GetMeAsync())!.User!.Username);
        api.SetToken(null);
        // With the token cleared the server no longer knows the caller and refuses with 401, which
        // the client raises as ApiException instead of returning a reply.
        Assert.Equal(401, (await Assert.ThrowsAsync<ApiException>(api.GetMeAsync)).StatusCode);
    }

    [Fact]
    public async Task WrongPasswordSurfacesTheServersError()
    {
        string name = Server.NewName("user");
        var api = Server.Client();
        await api.RegisterAsync(name, "secret1", null, null, null);

        var error = await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync(name, "wrong"));

        Assert.Equal(401, error.StatusCode);
        Assert.Equal("用户名或密码错误", error.Message);
    }

    [Fact]
    public async Task CategoriesCountTheUploads()
    {
        string slug = Cad.UploadDrawingBlocks();

        var categories = await Server.Client().GetCategoriesAsync();

        var category = Assert.Single(categories!.Categories!, c => c.Slug == slug);
        // The count is the number of blocks the server holds under this slug: two after
        // UploadDrawingBlocks.
        Assert.Equal(2, category.BlockCount);
    }

    [Fact]
    public async Task ToggleFavoriteTwice()
    {
        string slug = Cad.UploadDrawingBlocks();
        string id = (await Server.Blocks("category=" + slug))[0].GetProperty("id").GetString()!;
        var api = Server.Client(Server.SignIn());

        var first = await api.ToggleFavoriteAsync(id);
        Assert.True(first!.Ok && first.Favorited);
        // The server adds the user and block pair on the first call and removes it on the second,
        // so Favorited goes from true to false.
        var second = await api.ToggleFavoriteAsync(id);
        Assert.True(second!.Ok && !second.Favorited);
    }
}
