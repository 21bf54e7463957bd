// Stand-in for AutoCAD: the Autodesk.AutoCAD.ApplicationServices members that PointTools calls.
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class Document
    {
        internal readonly Queue<string> Queued = new Queue<string>();

        internal Document(Database database, Editor editor)
        {
            Database = database;
            Editor = editor;
        }

        public Database Database { get; }
        public Editor Editor { get; }

        // The command line runs the string once the current command or load has finished.
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            Queued.Enqueue(command);
        }
    }

    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; internal set; }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
    }
}
