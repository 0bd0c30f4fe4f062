// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.ApplicationServices): not AutoCAD. The host
// (stubs/AutoCadHost) sets the active document and runs what SendStringToExecute queues.
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new();
    }

    public class DocumentCollection
    {
        public Document? MdiActiveDocument { get; set; }
    }

    public class Document
    {
        public Document(Database database)
        {
            Database = database;
            Editor = new Editor(database);
        }

        public Database Database { get; }
        public Editor Editor { get; }
        /// <summary>Text sent to the command line, run by the host once the current command ends.</summary>
        public Queue<string> SendQueue { get; } = new();

        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
            => SendQueue.Enqueue(command);
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager => ApplicationServices.Application.DocumentManager;
    }
}
