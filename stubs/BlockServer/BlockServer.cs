// Stand-in for the block-library web server: not the real service. A small working replacement on
// ASP.NET Core's own server that holds users, tokens, categories, blocks, their files and favourites in
// memory, with only the routes and fields that the plug-in calls. Every reply carries "ok"; a refusal
// also "error", with a 4xx status. Start it bound to this machine:
//   dotnet run --project stubs/BlockServer -- --urls http://127.0.0.1:5080
var app = BlockServer.Create(args);
app.Run();

public static class BlockServer
{
    private record User(long Id, string Username, string Password, string? Nickname);
    private record Category(int Id, string Slug);
    private record Credentials(string? Username, string? Password, string? Nickname, string? Phone, string? Email);

    private class Block
    {
        public int Id;
        public string Name = "", Description = "", Tags = "";
        public Category? Category;
        public int VipOnly, CreditCost, DownloadCount;
        public DateTime CreatedAt = DateTime.Now;
        public byte[] File = Array.Empty<byte>();
    }

    /// <summary>A blank 1×1 PNG: no thumbnail art is stored.</summary>
    private static readonly byte[] BlankPng = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAAAAAA6fptVAAAACklEQVR4nGP4DwABAQEAsTj2FAAAAABJRU5ErkJggg==");

    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var gate = new object();
        var users = new Dictionary<string, User>();
        var tokens = new Dictionary<string, User>();
        var categories = new List<Category>();
        var blocks = new List<Block>();
        var favorites = new HashSet<(long User, int Block)>();

        IResult Refuse(int status, string error) => Results.Json(new { ok = false, error }, statusCode: status);
        User? Caller(HttpRequest req)
        {
            string auth = req.Headers.Authorization.ToString();
            lock (gate) return auth.StartsWith("Bearer ") && tokens.TryGetValue(auth[7..], out var user) ? user : null;
        }
        Block? Find(string id) => blocks.Find(b => b.Id.ToString() == id);
        object SignedIn(User user)
        {
            string token = Guid.NewGuid().ToString("N");
            tokens[token] = user;
            return new { ok = true, token, user = UserJson(user) };
        }
        object UserJson(User u) => new
        {
            id = u.Id, username = u.Username, nickname = u.Nickname, avatar = (string?)null,
            credits = 0, vip_level = 0, vip_expire_at = (string?)null
        };
        object BlockJson(Block b) => new
        {
            id = b.Id.ToString(), name = b.Name, description = b.Description, tags = b.Tags,
            thumbnail = $"/api/blocks/{b.Id}/thumb", cad_version = (string?)null, vip_only = b.VipOnly,
            credit_cost = b.CreditCost, view_count = 0, download_count = b.DownloadCount,
            favorite_count = favorites.Count(f => f.Block == b.Id),
            category_name = b.Category?.Slug, category_slug = b.Category?.Slug,
            created_at = b.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss")
        };

        app.MapPost("/api/auth/register", (Credentials c) =>
        {
            if (string.IsNullOrWhiteSpace(c.Username)) return Refuse(400, "用户名必填");
            lock (gate)
            {
                if (users.ContainsKey(c.Username)) return Refuse(409, "用户名已存在");
                var user = new User(users.Count + 1, c.Username, c.Password ?? "", c.Nickname);
                users[user.Username] = user;
                return Results.Json(SignedIn(user));
            }
        });

        app.MapPost("/api/auth/login", (Credentials c) =>
        {
            lock (gate)
                return users.TryGetValue(c.Username ?? "", out var user) && user.Password == c.Password
                    ? Results.Json(SignedIn(user))
                    : Refuse(401, "用户名或密码错误");
        });

        app.MapGet("/api/user/me", (HttpRequest req) =>
            Caller(req) is { } user ? Results.Json(new { ok = true, user = UserJson(user) }) : Refuse(401, "请先登录"));

        app.MapGet("/api/categories", () =>
        {
            lock (gate)
                return Results.Json(new
                {
                    ok = true,
                    categories = categories.Select(c => new
                    {
                        id = c.Id, name = c.Slug, slug = c.Slug, block_count = blocks.Count(b => b.Category == c)
                    }).ToList()
                });
        });

        app.MapGet("/api/blocks", (string? q, string? category, string? sort, int? page, int? pageSize) =>
        {
            lock (gate)
            {
                var found = blocks.Where(b => string.IsNullOrEmpty(category) || b.Category?.Slug == category)
                    .Where(b => string.IsNullOrEmpty(q) || new[] { b.Name, b.Description, b.Tags }
                        .Any(text => text.Contains(q, StringComparison.OrdinalIgnoreCase)));
                if (sort == "new") found = found.Reverse();
                var list = found.ToList();
                int size = Math.Max(1, pageSize ?? 20);
                return Results.Json(new
                {
                    ok = true,
                    blocks = list.Skip((Math.Max(1, page ?? 1) - 1) * size).Take(size).Select(BlockJson).ToList(),
                    total = list.Count
                });
            }
        });

        app.MapPost("/api/blocks", async (HttpRequest req) =>
        {
            if (Caller(req) == null) return Refuse(401, "请先登录");
            var form = await req.ReadFormAsync();
            var file = form.Files["file"];
            if (string.IsNullOrWhiteSpace(form["name"]) || file == null) return Refuse(400, "缺少图块名或文件");
            using var bytes = new MemoryStream();
            await file.CopyToAsync(bytes);
            lock (gate)
            {
                string slug = form["category"].ToString();
                var category = slug.Length == 0 ? null : categories.Find(c => c.Slug == slug);
                if (category == null && slug.Length > 0) categories.Add(category = new Category(categories.Count + 1, slug));
                var block = new Block
                {
                    Id = blocks.Count + 1, Name = form["name"]!, Description = form["description"].ToString(),
                    Tags = form["tags"].ToString(), Category = category,
                    VipOnly = form["vip_only"] == "true" || form["vip_only"] == "1" ? 1 : 0,
                    CreditCost = int.TryParse(form["credit_cost"], out int cost) ? cost : 0,
                    File = bytes.ToArray()
                };
                blocks.Add(block);
                return Results.Json(new { ok = true, block = BlockJson(block) });
            }
        });

        app.MapGet("/api/blocks/{id}/file", (string id, HttpRequest req) =>
        {
            if (Caller(req) == null) return Refuse(401, "请先登录");
            lock (gate)
            {
                if (Find(id) is not { } block) return Refuse(404, "图块不存在");
                block.DownloadCount++;
                return Results.File(block.File, "application/octet-stream", block.Name + ".dwg");
            }
        });

        app.MapGet("/api/blocks/{id}/thumb", (string id) =>
        {
            lock (gate) return Find(id) == null ? Refuse(404, "图块不存在") : Results.File(BlankPng, "image/png");
        });

        app.MapPost("/api/user/favorites/{id}", (string id, HttpRequest req) =>
        {
            if (Caller(req) is not { } user) return Refuse(401, "请先登录");
            lock (gate)
            {
                if (Find(id) is not { } block) return Refuse(404, "图块不存在");
                bool favorited = favorites.Add((user.Id, block.Id));
                if (!favorited) favorites.Remove((user.Id, block.Id));
                return Results.Json(new { ok = true, favorited });
            }
        });

        app.MapGet("/api/user/favorites", (HttpRequest req) =>
        {
            if (Caller(req) is not { } user) return Refuse(401, "请先登录");
            lock (gate)
                return Results.Json(new
                {
                    ok = true,
                    favorites = blocks.Where(b => favorites.Contains((user.Id, b.Id))).Select(BlockJson).ToList()
                });
        });

        return app;
    }
}
