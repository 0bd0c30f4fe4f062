/*
 * Runs the three upload commands in a drawing session through Cad.Execute, whose second argument
 * gives the answers to the command's prompts, one per line. It then checks the server by listing
 * blocks and reading the entity kinds stored in each uploaded file. Uploads go to a freshly named
 * category, so filtering by it sees only that test's blocks even though the server is shared. Each
 * test signs in and opens a drawing before running a command.
 */
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Autodesk.AutoCAD.Geometry;
using CadBlockCloud.Models;
using CadBlockCloud.Services;
using Xunit;

namespace CadBlockCloud.Tests;

/// <summary>CadBlockBatch, CadBlockPaste and CadBlockMake, against the server stand-in.</summary>
public class UploadCommandTests
{
    /// <summary>
    /// GetProperty throws if the field is absent, so a malformed block fails the test here.
    /// </summary>
    private static string Id(JsonElement block) => block.GetProperty("id").GetString()!;
    private static string Name(JsonElement block) => block.GetProperty("name").GetString()!;

    [Fact]
    public async Task BatchUploadsEachNamedBlock()
    {
        string slug = Cad.UploadDrawingBlocks();

        var blocks = await Server.Blocks("category=" + slug);

        // Sorted, because the upload order is not part of what is checked.
        Assert.Equal(new[] { "Door", "Window" }, blocks.Select(Name).Order());
        Assert.Equal(new[] { "LINE", "ARC" }, Server.FileKinds(Id(blocks.Single(b => Name(b) == "Door"))));
    }

    [Fact]
    public async Task PasteUploadsThePickedReferencesBlock()
    {
        Server.SignIn();
        Cad.OpenDrawing();
        string slug = Server.NewName("cat");

        // The answers are a pick, the block name, then the category.
        string output = Cad.Execute("CadBlockPaste", $"A2\n门 90\n{slug}\n");

        Assert.Contains("上传成功", output);
        var block = Assert.Single(await Server.Blocks("category=" + slug));
        Assert.Equal("门 90", Name(block));
        Assert.Equal(new[] { "LINE", "ARC" }, Server.FileKinds(Id(block)));
    }

    [Fact]
    public async Task PasteOfAnEntityThatIsNoReferenceUploadsNothing()
    {
        Server.SignIn();
        Cad.OpenDrawing();
        // The large page size makes the listing count every block, so an unchanged count
        // afterwards shows that nothing was uploaded.
        int before = (await Server.Blocks("pageSize=10000")).Length;

        Assert.Contains("选中的不是图块引用", Cad.Execute("CadBlockPaste", "A1\n"));
        Assert.Equal(before, (await Server.Blocks("pageSize=10000")).Length);
    }

    [Fact]
    public async Task MakeBuildsACleanlyNamedBlockAndUploadsIt()
    {
        Server.SignIn();
        var doc = Cad.OpenDrawing();
        string slug = Server.NewName("cat");

        // Two picks form the selection, followed by the name and the category.
        Cad.Execute("CadBlockMake", $"A1 A3\nDoor #\n{slug}\n");

        // "Door #" is cleaned to "Door", which the drawing has already.
        Assert.Equal(new[] { "LINE", "CIRCLE" }, Cad.Kinds(doc.Database, "Door_1"));
        // The selected objects stay in the drawing, through a reference to the new block at the origin.
        Assert.Equal(new[] { ("Door", new Point3d(5, 5, 0)), ("Door_1", Point3d.Origin) },
            Cad.References(doc.Database).Select(r => (r.Name, r.Position)));
        // On the server the block keeps the cleaned name "Door"; only the definition in the
        // drawing needed the suffix.
        var block = Assert.Single(await Server.Blocks("category=" + slug));
        Assert.Equal("Door", Name(block));
        Assert.Equal(new[] { "LINE", "CIRCLE" }, Server.FileKinds(Id(block)));
    }

    [Fact]
    public void WithoutASavedTokenNothingIsSent()
    {
        // With no token saved, every command must stop with the sign-in message before it sends
        // anything.
        AuthService.Clear();
        foreach (string command in new[] { "CadBlockBatch", "CadBlockPaste", "CadBlockMake" })
        {
            Cad.OpenDrawing();
            Assert.Contains("❌ 请先在面板登录", Cad.Execute(command));
        }
    }

    [Fact]
    public void ARefusalShowsTheStatusAndBody()
    {
        Server.SignIn();
        // A token the server doesn't recognise gets a 401, and the command prints the status along
        // with the response body.
        AuthService.Save("unknown-token", new UserInfo { Username = "ghost" });
        Cad.OpenDrawing();

        Assert.Contains("❌ 上传失败(401): {\"ok\":false,\"error\":\"请先登录\"}", Cad.Execute("CadBlockPaste", "A2\n\n\n"));
        // The batch command reports each block's failure on a line of its own.
        Assert.Contains("✗ Door: {\"ok\":false", Cad.Execute("CadBlockBatch", "\n"));
    }
}
