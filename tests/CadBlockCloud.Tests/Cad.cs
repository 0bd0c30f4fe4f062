using System;
using System.IO;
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
