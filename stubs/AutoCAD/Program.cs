// Stand-in for AutoCAD: its command line over one drawing. NETLOAD loads a plug-in, whose commands and LISP
// functions then run here; POINT, PLINE and BLOCK draw, LIST shows the drawing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD
{
    public class Program
    {
        readonly Document doc;
        readonly Lisp lisp;
        readonly Dictionary<string, Action> commands = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase);
        readonly List<IExtensionApplication> loaded = new List<IExtensionApplication>();

        Program(TextReader input, TextWriter output, bool echo)
        {
            var db = new Database();
            doc = new Document(db, new Editor(db, input, output, echo));
            ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = doc;
            lisp = new Lisp(doc);
        }

        public static void Main() { Run(Console.In, Console.Out, Console.IsInputRedirected); }

        // Runs the input line by line on a new drawing; echo writes each answer after its prompt.
        public static void Run(TextReader input, TextWriter output, bool echo)
        {
            var program = new Program(input, output, echo);
            string line;
            while ((line = program.doc.Editor.Prompt("Command: ")) != null) program.Execute(line.Trim());
            program.loaded.ForEach(app => app.Terminate());
        }

        void Execute(string line)
        {
            try
            {
                RunLine(line);
                while (doc.Queued.Count > 0) RunLine(doc.Queued.Dequeue().Trim());
            }
            catch (System.Exception e)
            {
                // The error is printed and the next line runs. AutoCAD shows an unhandled
                // exception from a .NET command in a dialog.
                doc.Editor.WriteMessage("; error: " + (e.InnerException ?? e).Message + "\n");
            }
        }

        void RunLine(string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            if (line.StartsWith("(") || line.StartsWith("!"))
            {
                string value = lisp.Run(line.TrimStart('!'));
                if (value != "") doc.Editor.WriteMessage(value + "\n");
                return;
            }
            string name = words[0].ToUpperInvariant();
            // The path comes from the rest of the line. AutoCAD's NETLOAD asks for the file in a
            // dialog or at a prompt.
            if (name == "NETLOAD") NetLoad(line.Substring(name.Length).Trim().Trim('"'));
            else if (name == "POINT") doc.Database.CurrentSpace.AppendEntity(new DBPoint(ParsePoint(words[1])));
            else if (name == "PLINE") doc.Database.CurrentSpace.AppendEntity(NewPolyline(words.Skip(1)));
            else if (name == "BLOCK") DefineBlock(words[1], words.Skip(2));
            else if (name == "LIST") List();
            else if (commands.TryGetValue(name, out Action command)) command();
            else doc.Editor.WriteMessage("Unknown command \"" + name + "\".\n");
        }

        // As NETLOAD: Initialize the extension application, then register the commands and LISP functions.
        void NetLoad(string path)
        {
            Assembly assembly = Assembly.LoadFrom(path);
            var instances = new Dictionary<Type, object>();
            object Instance(Type type) => instances.TryGetValue(type, out object o) ? o : instances[type] = Activator.CreateInstance(type);
            foreach (Type type in assembly.GetTypes().Where(t => typeof(IExtensionApplication).IsAssignableFrom(t)))
            {
                var app = (IExtensionApplication)Instance(type);
                loaded.Add(app);
                app.Initialize();
            }
            foreach (MethodInfo method in assembly.GetTypes().SelectMany(t => t.GetMethods()))
            {
                object Target() => method.IsStatic ? null : Instance(method.DeclaringType);
                var command = method.GetCustomAttribute<CommandMethodAttribute>();
                if (command != null) commands[command.GlobalName] = () => method.Invoke(Target(), null);
                var function = method.GetCustomAttribute<LispFunctionAttribute>();
                if (function != null) lisp.Functions[function.GlobalName] = args => (ResultBuffer)method.Invoke(Target(), new object[] { args });
            }
        }

        static double[] ParseNumbers(string text)
        {
            return text.Split(',').Select(n => double.Parse(n, CultureInfo.InvariantCulture)).ToArray();
        }

        static Point3d ParsePoint(string text)
        {
            double[] c = ParseNumbers(text);
            return new Point3d(c[0], c[1], c.Length > 2 ? c[2] : 0);
        }

        static Polyline NewPolyline(IEnumerable<string> vertices)
        {
            var polyline = new Polyline();
            foreach (double[] c in vertices.Select(ParseNumbers))
                polyline.AddVertexAt(polyline.Vertices.Count, new Point2d(c[0], c[1]));
            if (polyline.Vertices.Count < 2) throw new FormatException("a polyline needs two vertices or more");
            return polyline;
        }

        /// <summary>
        /// AutoCAD's BLOCK asks for a base point and objects. This one instead takes a name, an
        /// optional ANNOTATIVE word and attribute tags, and a reused name replaces the table entry.
        /// </summary>
        void DefineBlock(string name, IEnumerable<string> tags)
        {
            var blocks = (BlockTable)doc.Database.BlockTableId.GetObject(OpenMode.ForWrite);
            var block = (BlockTableRecord)blocks.Add(new BlockTableRecord { Name = name }).GetObject(OpenMode.ForWrite);
            bool annotative = tags.FirstOrDefault() == "ANNOTATIVE";
            if (annotative) block.Annotative = AnnotativeStates.True;
            foreach (string tag in tags.Skip(annotative ? 1 : 0)) block.AppendEntity(new AttributeDefinition { Tag = tag, TextString = "" });
        }

        /// <summary>
        /// Every entity in model space is listed with no selection prompt, unlike AutoCAD's LIST,
        /// and those in the implied selection are marked.
        /// </summary>
        void List()
        {
            foreach (ObjectId id in doc.Database.CurrentSpace)
            {
                var entity = (Entity)id.GetObject(OpenMode.ForRead);
                string selected = doc.Editor.ImpliedSelection.Contains(id) ? " (selected)" : "";
                doc.Editor.WriteMessage(id + " " + entity.DxfName + " " + Describe(entity) + selected + "\n");
            }
        }

        static string Describe(Entity entity)
        {
            switch (entity)
            {
                case DBPoint point: return Format(point.Position);
                case Polyline polyline: return string.Join(" ", polyline.Vertices.Select(v => Format(v.X, v.Y)));
                case BlockReference reference:
                    var block = (BlockTableRecord)reference.BlockTableRecord.GetObject(OpenMode.ForRead);
                    return string.Join(" ", new[] { block.Name, Format(reference.Position) }
                        .Concat(reference.AttributeCollection.Attributes.Select(a => a.Tag + "=" + a.TextString))
                        .Concat(reference.Contexts.Select(c => c.Name)));
                default: return "";
            }
        }

        static string Format(Point3d point) { return Format(point.X, point.Y, point.Z); }

        static string Format(params double[] coordinates)
        {
            return string.Join(",", coordinates.Select(c => c.ToString(CultureInfo.InvariantCulture)));
        }
    }
}
