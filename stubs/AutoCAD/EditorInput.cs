// Stand-in for AutoCAD: the Autodesk.AutoCAD.EditorInput members that PointTools calls; prompts read the command line's input.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { OK, Cancel, None, Error }

    // Keeps the entities whose DXF type is the value of a DxfCode.Start item.
    public class SelectionFilter
    {
        readonly TypedValue[] values;

        public SelectionFilter(TypedValue[] values) { this.values = values; }

        internal bool Allows(Entity entity)
        {
            return values.Where(v => v.TypeCode == (int)DxfCode.Start)
                .All(v => string.Equals((string)v.Value, entity.DxfName, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; }
    }

    public class SelectionSet
    {
        readonly ObjectId[] ids;

        internal SelectionSet(ObjectId[] ids) { this.ids = ids; }
        public int Count => ids.Length;
        public ObjectId[] GetObjectIds() { return ids; }
    }

    public class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) { Status = status; Value = value; }
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    public class PromptDoubleOptions
    {
        public PromptDoubleOptions(string message) { Message = message; }
        public string Message { get; set; }
        public bool AllowNegative { get; set; } = true;
        public bool AllowNone { get; set; }
        public bool AllowZero { get; set; } = true;
    }

    public class PromptDoubleResult
    {
        internal PromptDoubleResult(PromptStatus status, double value) { Status = status; Value = value; }
        public PromptStatus Status { get; }
        public double Value { get; }
    }

    public class Editor
    {
        readonly Database database;
        readonly TextReader input;
        readonly TextWriter output;
        readonly bool echo;
        bool atLineStart = true;

        internal Editor(Database database, TextReader input, TextWriter output, bool echo)
        {
            this.database = database;
            this.input = input;
            this.output = output;
            this.echo = echo;
        }

        internal ObjectId[] ImpliedSelection { get; private set; } = new ObjectId[0];

        public void SetImpliedSelection(ObjectId[] selectedObjects) { ImpliedSelection = selectedObjects; }

        // A leading "\n" only ends the line before, so none is written at the start of a line.
        public void WriteMessage(string message)
        {
            if (atLineStart && message.StartsWith("\n")) message = message.Substring(1);
            output.Write(message);
            if (message.Length > 0) atLineStart = message.EndsWith("\n");
        }

        // Writes the prompt on a line of its own and reads the answer: null at the end of the input.
        internal string Prompt(string message)
        {
            WriteMessage("\n" + message.TrimStart('\n'));
            string line = input.ReadLine();
            if (echo || line == null) output.WriteLine(line);
            atLineStart = true;
            return line;
        }

        // Reads ALL or handles; an empty line or one that selects nothing is Error, ^C or the end of input Cancel.
        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            string line = Prompt(options.MessageForAdding);
            if (line == null || line.Trim() == "^C") return new PromptSelectionResult(PromptStatus.Cancel, null);
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            bool all = words.Length == 1 && words[0].Equals("ALL", StringComparison.OrdinalIgnoreCase);
            ObjectId[] ids = database.CurrentSpace.Cast<ObjectId>()
                .Where(id => (all || words.Contains(id.ToString(), StringComparer.OrdinalIgnoreCase))
                    && filter.Allows((Entity)id.GetObject(OpenMode.ForRead)))
                .ToArray();
            WriteMessage(ids.Length + " found\n");
            if (ids.Length == 0) return new PromptSelectionResult(PromptStatus.Error, null);
            return new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }

        // Asks again until the answer is a number that the options allow; ^C or the end of input is Cancel.
        public PromptDoubleResult GetDouble(PromptDoubleOptions options)
        {
            while (true)
            {
                string line = Prompt(options.Message);
                if (line == null || line.Trim() == "^C") return new PromptDoubleResult(PromptStatus.Cancel, 0);
                if (line.Trim() == "" && options.AllowNone) return new PromptDoubleResult(PromptStatus.None, 0);
                if (!double.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) || !double.IsFinite(value))
                    WriteMessage("Requires a number.\n");
                else if (value == 0 && !options.AllowZero) WriteMessage("Value must be nonzero.\n");
                else if (value < 0 && !options.AllowNegative) WriteMessage("Value must be positive.\n");
                else return new PromptDoubleResult(PromptStatus.OK, value);
            }
        }
    }
}
