using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using AutoCadHost;
using CadBlockCloud.Commands;
using Xunit;

// The commands share static state (InsertCommand.Pending*, the active document, standard input).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CadBlockCloud.Tests;

/// <summary>
/// Runs the plug-in's commands through the host's dispatch, with standard input fed from a string and
/// standard output captured.
/// </summary>
public static class Cad
{
    /// <summary>AuthService and SettingsService read their paths once: point them at a fresh folder
    /// before anything reads them, never at the user's own.</summary>
    [ModuleInitializer]
    internal static void UseFreshAppData()
        => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("cbc-tests-").FullName);

    static Cad() => Host.NetLoad(typeof(InsertCommand).Assembly.Location);

    /// <summary>Two named blocks (Door, Window), a reference to Door and two other entities, beside
    /// the records that uploads pass over: layouts, an anonymous block, an external reference and a
    /// block that depends on it.</summary>
    public const string Drawing = """
        {"blocks":[
          {"name":"*Model_Space","entities":[
            {"handle":"A1","type":"LINE","start":[0,0,0],"end":[10,0,0]},
            {"handle":"A2","type":"INSERT","block":"Door","position":[5,5,0]},
            {"handle":"A3","type":"CIRCLE","center":[3,3,0],"radius":2}]},
          {"name":"*Paper_Space"},
          {"name":"Door","entities":[
            {"handle":"B1","type":"LINE","start":[0,0,0],"end":[0,2,0]},
            {"handle":"B2","type":"ARC","center":[0,0,0],"radius":1}]},
          {"name":"Window","entities":[{"handle":"C1","type":"LWPOLYLINE","points":[[0,0],[1,0],[1,1]]}]},
          {"name":"*U1"},
          {"name":"Site","xref":true},
          {"name":"Site|Tree"}
        ]}
        """;

    public static string WriteDrawing(string json = Drawing)
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, json);
        return path;
    }

    public static Database Read(string path)
    {
        var db = new Database(false, true);
        db.ReadDwgFile(path, FileOpenMode.OpenForReadAndReadShare, true, "");
        return db;
    }

    public static Document OpenDrawing(string json = Drawing) => Open(Read(WriteDrawing(json)));

    /// <summary>Signs in and uploads the drawing's blocks with CadBlockBatch under a new category.</summary>
    public static string UploadDrawingBlocks()
    {
        Server.SignIn();
        OpenDrawing();
        string slug = Server.NewName("cat");
        Execute("CadBlockBatch", slug + "\n");
        return slug;
    }

    /// <summary>The entities in a block record of the drawing, in order.</summary>
    private static DBObject[] Entities(Database db, string blockName)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        var record = (BlockTableRecord)tr.GetObject(bt[blockName], OpenMode.ForRead);
        return record.Select(id => tr.GetObject(id, OpenMode.ForRead)).ToArray();
    }

    /// <summary>The kinds of the entities in a block record of the drawing, in order.</summary>
    public static string[] Kinds(Database db, string blockName)
        => Entities(db, blockName).Select(e => e is PlainEntity p ? p.Kind : "INSERT").ToArray();

    /// <summary>The block references in the drawing's model space.</summary>
    public static BlockReference[] References(Database db)
        => Entities(db, BlockTableRecord.ModelSpace).OfType<BlockReference>().ToArray();

    public static Document Open(Database db)
    {
        var doc = new Document(db);
        Application.DocumentManager.MdiActiveDocument = doc;
        return doc;
    }

    /// <summary>Types the command, answering its prompts with the lines of input; returns what it wrote.</summary>
    public static string Execute(string command, string input = "") => Run(() => Host.Execute(command), input);

    /// <summary>Runs what was sent to the command line, as AutoCAD does once idle.</summary>
    public static string RunQueued(string input = "") => Run(Host.RunQueued, input);

    private static string Run(Action action, string input)
    {
        TextReader stdin = Console.In;
        TextWriter stdout = Console.Out;
        var output = new StringWriter();
        Console.SetIn(new StringReader(input));
        Console.SetOut(output);
        try { action(); }
        finally
        {
            Console.SetIn(stdin);
            Console.SetOut(stdout);
        }
        return output.ToString();
    }
}
