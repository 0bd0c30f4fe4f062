// Stand-in for AutoCAD itself: not AutoCAD. A console host that does AutoCAD's part for the plug-in and
// no more: it opens the drawing file named on its command line (the stand-in's JSON format; a new
// drawing when none is named or the file is missing), loads CadBlockCloud.dll as NETLOAD does, runs
// the commands typed on standard input (prompts read their answers from it too), and at the end of
// input unloads the plug-in and saves the drawing back to its file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace AutoCadHost;

public static class Host
{
    private static readonly Dictionary<string, MethodInfo> Commands = new(StringComparer.OrdinalIgnoreCase);
    private static readonly List<IExtensionApplication> Applications = new();

    public static void Main(string[] args)
    {
        string? path = args.FirstOrDefault();
        bool exists = File.Exists(path);
        var db = new Database(!exists, false);
        if (exists) db.ReadDwgFile(path!, FileOpenMode.OpenForReadAndReadShare, true, "");
        Application.DocumentManager.MdiActiveDocument = new Document(db);
        NetLoad(Path.Combine(AppContext.BaseDirectory, "CadBlockCloud.dll"));

        Console.Write("\nCommand: ");
        for (string? line; (line = Console.ReadLine()) != null; Console.Write("\nCommand: "))
            Execute(line);

        foreach (var app in Applications) app.Terminate();
        if (path != null) db.SaveAs(path, DwgVersion.Current);
        Console.WriteLine();
    }

    /// <summary>Registers the assembly's [CommandMethod] methods and initializes its extension
    /// applications. Types that fail to load (the WPF ones, where WPF is absent) are passed over.</summary>
    public static void NetLoad(string dllPath)
    {
        Type?[] types;
        try { types = Assembly.LoadFrom(dllPath).GetTypes(); }
        catch (ReflectionTypeLoadException e) { types = e.Types; }
        foreach (var type in types.OfType<Type>())
        {
            foreach (var method in type.GetMethods())
                if (method.GetCustomAttribute<CommandMethodAttribute>() is { } command)
                    Commands[command.GlobalName] = method;
            if (typeof(IExtensionApplication).IsAssignableFrom(type) && !type.IsAbstract)
            {
                var app = (IExtensionApplication)Activator.CreateInstance(type)!;
                Applications.Add(app);
                app.Initialize();
            }
        }
    }

    /// <summary>Runs a typed command, then whatever it sent to the command line.</summary>
    public static void Execute(string typed)
    {
        Run(typed);
        RunQueued();
    }

    /// <summary>Runs the text sent by SendStringToExecute, as AutoCAD does once no command is active.</summary>
    public static void RunQueued()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        while (doc != null && doc.SendQueue.TryDequeue(out var text)) Run(text);
    }

    /// <summary>The "_." prefix (English, built-in name) is dropped and the trailing space is the
    /// Enter that ends the name. An exception is reported and the host goes on.</summary>
    private static void Run(string typed)
    {
        string name = typed.Trim().TrimStart('_', '.');
        if (name.Length == 0) return;
        if (!Commands.TryGetValue(name, out var method))
        {
            Console.Write($"\nUnknown command \"{name}\".");
            return;
        }
        try
        {
            method.Invoke(method.IsStatic ? null : Activator.CreateInstance(method.DeclaringType!), null);
        }
        catch (System.Exception e)
        {
            var error = (e as TargetInvocationException)?.InnerException ?? e;
            Console.Write($"\nUnhandled exception in {name}: {error.GetType().FullName}: {error.Message}");
        }
    }
}
