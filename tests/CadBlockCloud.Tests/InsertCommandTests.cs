/*
 * Each test sets InsertCommand's Pending fields and queues the command on a document opened for
 * the database. Cad.RunQueued then answers the prompts with the given input lines. The assertions
 * read the block references and the entity kinds of their definitions back from the database.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CadBlockCloud.Commands;
using Xunit;

namespace CadBlockCloud.Tests;

/// <summary>CadBlockInsert, sent as the palette sends it once it has set InsertCommand.Pending*.</summary>
public class InsertCommandTests
{
    private static string Send(Database db, string input)
    {
        Cad.Open(db).SendStringToExecute("_.CadBlockInsert ", true, false, false);
        return Cad.RunQueued(input);
    }

    [Fact]
    public void InsertWithNothingPendingSaysSo()
    {
        Cad.Open(new Database(true, false));

        Assert.Contains("没有待插入的图块", Cad.Execute("CadBlockInsert"));
    }

    [Fact]
    public async Task CloudBlockIsPlacedAtEachPickedPoint()
    {
        Server.SignIn();
        Cad.OpenDrawing();
        string slug = Server.NewName("cat");
        // Uploads a block from the opened drawing under a new category slug, so the query below
        // finds this upload.
        Cad.Execute("CadBlockPaste", $"A2\n\n{slug}\n");
        string id = (await Server.Blocks("category=" + slug))[0].GetProperty("id").GetString()!;
        var db = new Database(true, false);

        InsertCommand.PendingBlockId = id;
        InsertCommand.PendingBlockName = "Door";
        // Each placement answers a point, a scale and a rotation. The point 1,2 with two empty
        // lines takes scale 1 and rotation 0. Then 3,4,5 takes scale 2 and rotation 90, which the
        // reference stores as π/2 radians. The last empty line answers a point prompt, which gives
        // None, and no further reference is placed.
        Send(db, "1,2\n\n\n3,4,5\n2\n90\n\n");

        var refs = Cad.References(db);
        Assert.Equal(2, refs.Length);
        Assert.StartsWith("CBC_Door_", refs[0].Name);
        Assert.Equal(new[] { "LINE", "ARC" }, Cad.Kinds(db, refs[0].Name));
        Assert.Equal((new Point3d(1, 2, 0), new Scale3d(1, 1, 1), 0.0), (refs[0].Position, refs[0].ScaleFactors, refs[0].Rotation));
        Assert.Equal((new Point3d(3, 4, 5), new Scale3d(2, 2, 2)), (refs[1].Position, refs[1].ScaleFactors));
        Assert.Equal(Math.PI / 2, refs[1].Rotation, 12);

        // A second insert reads the cached file: the server counts one download.
        InsertCommand.PendingBlockId = id;
        Send(db, "\n");
        Assert.Equal(1, (await Server.Blocks("category=" + slug))[0].GetProperty("download_count").GetInt32());
    }

    [Fact]
    public void LocalFileIsUsedAsItIs()
    {
        var db = new Database(true, false);

        InsertCommand.PendingBlockId = "LOCAL";
        InsertCommand.PendingBlockName = "本地";
        InsertCommand.PendingLocalPath = Cad.WriteDrawing();
        // 0,0 is the only point. The next two empty lines take the default scale and rotation, and
        // the last one ends placing.
        Assert.Contains("使用本地文件", Send(db, "0,0\n\n\n\n"));

        var placed = Assert.Single(Cad.References(db));
        // The nested INSERT shows the local drawing's entities are copied unchanged, block
        // references included.
        Assert.Equal(new[] { "LINE", "INSERT", "CIRCLE" }, Cad.Kinds(db, placed.Name));
    }

    [Fact]
    public void ReplaceByNameLeavesOtherBlocksReferencesAlone()
    {
        var doc = Cad.OpenDrawing("""
            {"blocks":[
              {"name":"*Model_Space","entities":[
                {"handle":"1","type":"INSERT","block":"Door","position":[0,0,0]},
                {"handle":"2","type":"INSERT","block":"Window","position":[1,0,0]},
                {"handle":"3","type":"INSERT","block":"Door","position":[2,0,0]}]},
              {"name":"Door","entities":[{"handle":"4","type":"LINE"}]},
              {"name":"Window","entities":[{"handle":"5","type":"CIRCLE"}]}
            ]}
            """);

        InsertCommand.PendingLocalPath = Cad.WriteDrawing();
        InsertCommand.PendingBlockName = "New Door";
        InsertCommand.PendingReplace = true;
        // The answer door matches Door although the case differs, so both Door references, handles
        // 1 and 3, point to the new definition while the Window reference stays.
        Assert.Contains("已替换 2 个块引用", Send(doc.Database, "door\n"));

        var names = Cad.References(doc.Database).Select(r => r.Name).ToArray();
        Assert.StartsWith("CBC_NewDoor_NEW_", names[0]);
        Assert.Equal(new[] { names[0], "Window", names[0] }, names);
    }

    [Fact]
    public void UnknownCloudBlockReportsTheServersError()
    {
        Server.SignIn();

        InsertCommand.PendingBlockId = "999999";
        InsertCommand.PendingBlockName = "Ghost";
        Assert.Contains("❌ 下载失败: 图块不存在", Send(new Database(true, false), ""));
    }
}
