// Stand-in for AutoCAD: just enough AutoLISP for the command line to keep variables and call a plug-in's LISP functions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD
{
    class Lisp
    {
        record Symbol(string Name);

        internal readonly Dictionary<string, Func<ResultBuffer, ResultBuffer>> Functions =
            new Dictionary<string, Func<ResultBuffer, ResultBuffer>>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, object> variables = new Dictionary<string, object>();
        readonly Document document;

        internal Lisp(Document document) { this.document = document; }

        // Evaluates every expression on the line and prints the value of the last, as the command line shows it.
        internal string Run(string line)
        {
            // Tokens are only brackets, quotes and bare words, so double-quoted text becomes
            // symbols rather than a string as in AutoLISP.
            var tokens = new Queue<string>(Regex.Matches(line, @"[()']|[^\s()']+").Select(m => m.Value));
            object value = null;
            while (tokens.Count > 0) value = Eval(Read(tokens));
            return Print(value);
        }

        static object Read(Queue<string> tokens)
        {
            string token = tokens.Dequeue();
            if (token == "'") return new List<object> { new Symbol("QUOTE"), Read(tokens) };
            if (token == ")") throw new FormatException("extra right paren on input");
            // Every number reads as a real, so (0 0) prints as (0.0 0.0) and reaches a plug-in as
            // 5004 values. AutoLISP keeps integers apart.
            if (token != "(")
                return double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)
                    ? number : new Symbol(token.ToUpperInvariant());
            var list = new List<object>();
            while ((tokens.TryPeek(out string next) ? next : throw new FormatException("malformed list on input")) != ")")
                list.Add(Read(tokens));
            tokens.Dequeue();
            return list;
        }

        object Eval(object x)
        {
            switch (x)
            {
                case Symbol s when s.Name == "T": return s;
                case Symbol s: return variables.GetValueOrDefault(s.Name);
                case List<object> list when list.Count == 0: return null;
                case List<object> list when list[0] is Symbol f: return Call(f.Name, list.Skip(1).ToList());
                case List<object> list: throw new ArgumentException("bad function: " + Print(list[0]));
                default: return x;
            }
        }

        object Call(string name, List<object> args)
        {
            switch (name)
            {
                case "QUOTE": return args[0];
                case "LIST": return args.Select(Eval).ToList();
                case "SETQ":
                    object value = null;
                    // A name left without a value is skipped here. AutoLISP stops with a
                    // too-few-arguments error.
                    for (int i = 0; i + 1 < args.Count; i += 2) variables[((Symbol)args[i]).Name] = value = Eval(args[i + 1]);
                    return value;
                case "PRINC":
                    if (args.Count == 0) return new Symbol("");
                    object shown = Eval(args[0]);
                    document.Editor.WriteMessage(Print(shown));
                    return shown;
                case "ENTLAST":
                    return document.Database.CurrentSpace.Cast<ObjectId>().Select(id => id.GetObject(OpenMode.ForRead)).LastOrDefault();
            }
            if (!Functions.TryGetValue(name, out var function)) throw new ArgumentException("no function definition: " + name);
            var buffer = new ResultBuffer();
            foreach (object arg in args) Add(buffer, Eval(arg));
            return FromBuffer(function(buffer));
        }

        // An argument goes into the buffer as AutoCAD puts it there; an entity name's Value is its ObjectId.
        static void Add(ResultBuffer buffer, object value)
        {
            var list = value as List<object>;
            if (value is double number) buffer.Add(new TypedValue(5004, number));
            else if (value is DBObject entity) buffer.Add(new TypedValue(5006, entity.ObjectId));
            else if (list != null && (list.Count == 2 || list.Count == 3) && list.All(i => i is double))
            {
                double[] c = list.Cast<double>().ToArray();
                buffer.Add(c.Length == 3 ? new TypedValue(5009, new Point3d(c[0], c[1], c[2])) : new TypedValue(5002, new Point2d(c[0], c[1])));
            }
            else if (list != null)
            {
                buffer.Add(new TypedValue(5016, null));
                foreach (object item in list) Add(buffer, item);
                buffer.Add(new TypedValue(5017, null));
            }
            else throw new ArgumentException("bad argument type: " + Print(value));
        }

        static object FromBuffer(ResultBuffer buffer)
        {
            if (buffer == null) return null;
            var open = new Stack<List<object>>();
            var items = new List<object>();
            foreach (TypedValue value in buffer)
            {
                if (value.TypeCode == 5016)
                {
                    open.Push(items);
                    items = new List<object>();
                }
                else if (value.TypeCode == 5017)
                {
                    List<object> done = items;
                    items = open.Pop();
                    items.Add(done);
                }
                else items.Add(value.Value);
            }
            return items.Count == 1 ? items[0] : items;
        }

        static string Print(object value)
        {
            switch (value)
            {
                case null: return "nil";
                case double number: return number.ToString("0.0#####", CultureInfo.InvariantCulture);
                case Symbol s: return s.Name;
                case DBObject entity: return "<Entity name: " + entity.ObjectId + ">";
                case List<object> list when list.Count == 0: return "nil";
                case List<object> list: return "(" + string.Join(" ", list.Select(Print)) + ")";
                default: return value.ToString();
            }
        }
    }
}
