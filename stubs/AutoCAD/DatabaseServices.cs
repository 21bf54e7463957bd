// Stand-in for AutoCAD: the Autodesk.AutoCAD.DatabaseServices members that PointTools calls, over a drawing held in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum DxfCode { Start = 0 }

    public enum OpenMode { ForRead, ForWrite }

    public enum AnnotativeStates { False, True, NotApplicable }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = typeCode; Value = value; }
        public int TypeCode { get; }
        public object Value { get; }
    }

    public class ResultBuffer : IEnumerable<TypedValue>
    {
        readonly List<TypedValue> values = new List<TypedValue>();

        public void Add(TypedValue value) { values.Add(value); }
        public TypedValue[] AsArray() { return values.ToArray(); }
        public IEnumerator<TypedValue> GetEnumerator() { return values.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    // Two ObjectIds are equal when they name the same object, and so the same handle.
    public struct ObjectId
    {
        readonly DBObject target;

        internal ObjectId(DBObject target) { this.target = target; }
        /// <summary>
        /// The name is "AcDb" plus the .NET type name, so a DBPoint reports AcDbDBPoint here,
        /// whereas AutoCAD names that class AcDbPoint.
        /// </summary>
        public RXClass ObjectClass => new RXClass("AcDb" + target.GetType().Name);
        /// <summary>
        /// This returns the object itself, ignoring the mode and needing no transaction. AutoCAD
        /// opens the object through the top transaction and fails when none is open.
        /// </summary>
        public DBObject GetObject(OpenMode mode) { return target; }
        public override string ToString() { return target.Handle.ToString("X"); }
    }

    public class DBObject
    {
        internal Database Database;
        internal long Handle;
        internal readonly List<ObjectContext> Contexts = new List<ObjectContext>();

        public ObjectId ObjectId => new ObjectId(this);
        internal bool IsErased { get; private set; }
        public void Erase() { IsErased = true; }
    }

    public class Entity : DBObject
    {
        internal string DxfName => this switch
        {
            DBPoint _ => "POINT",
            Polyline _ => "LWPOLYLINE",
            BlockReference _ => "INSERT",
            AttributeDefinition _ => "ATTDEF",
            _ => "ATTRIB"
        };
    }

    public class DBPoint : Entity
    {
        public DBPoint(Point3d position) { Position = position; }
        public Point3d Position { get; set; }
    }

    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
        public Point3d MinPoint { get; }
        public Point3d MaxPoint { get; }
    }

    // The LWPOLYLINE, with straight segments only.
    public class Polyline : Entity
    {
        internal readonly List<Point2d> Vertices = new List<Point2d>();

        public void AddVertexAt(int index, Point2d point) { Vertices.Insert(index, point); }
        public double Length => Vertices.Zip(Vertices.Skip(1), (a, b) => a.GetDistanceTo(b)).Sum();

        public Extents3d? Bounds => Vertices.Count == 0 ? (Extents3d?)null : new Extents3d(
            new Point3d(Vertices.Min(v => v.X), Vertices.Min(v => v.Y), 0),
            new Point3d(Vertices.Max(v => v.X), Vertices.Max(v => v.Y), 0));

        /// <summary>
        /// The extend flag is ignored, so the answer never leaves the drawn segments. In AutoCAD,
        /// true measures to the curve extended past its ends.
        /// </summary>
        public Point3d GetClosestPointTo(Point3d point, bool extend)
        {
            Point2d p = new Point2d(point.X, point.Y), best = Vertices[0];
            foreach (var (a, b) in Vertices.Zip(Vertices.Skip(1)))
            {
                Point2d c = Closest(a, b, p);
                if (c.GetDistanceTo(p) < best.GetDistanceTo(p)) best = c;
            }
            return new Point3d(best.X, best.Y, 0);
        }

        static Point2d Closest(Point2d a, Point2d b, Point2d p)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, length2 = dx * dx + dy * dy;
            double t = length2 == 0 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / length2, 0, 1);
            return new Point2d(a.X + t * dx, a.Y + t * dy);
        }
    }

    public class Database
    {
        long lastHandle;

        public Database()
        {
            BlockTable blocks = Add(new BlockTable());
            BlockTableId = blocks.ObjectId;
            CurrentSpaceId = blocks.Add(new BlockTableRecord { Name = "*Model_Space" });
        }

        public ObjectId BlockTableId { get; }
        public ObjectId CurrentSpaceId { get; }
        public TransactionManager TransactionManager => new TransactionManager(this);
        public ObjectContextManager ObjectContextManager { get; } = new ObjectContextManager();
        internal BlockTableRecord CurrentSpace => (BlockTableRecord)CurrentSpaceId.GetObject(OpenMode.ForWrite);

        // An object that joins the drawing gets the next handle.
        internal T Add<T>(T obj) where T : DBObject
        {
            if (obj.Handle == 0) { obj.Handle = ++lastHandle; obj.Database = this; }
            return obj;
        }
    }

    public class TransactionManager
    {
        readonly Database database;

        internal TransactionManager(Database database) { this.database = database; }
        public Transaction StartTransaction() { return new Transaction(database); }
    }

    // Changes take effect at once: the stand-in keeps no undo, so Commit and Dispose have nothing left to do.
    public class Transaction : IDisposable
    {
        readonly Database database;

        internal Transaction(Database database) { this.database = database; }
        public DBObject GetObject(ObjectId id, OpenMode mode) { return id.GetObject(mode); }
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { if (add) database.Add(obj); }
        public void Commit() { }
        public void Dispose() { }
    }

    public class BlockTable : DBObject
    {
        readonly Dictionary<string, ObjectId> records = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

        public bool Has(string name) { return records.ContainsKey(name); }
        public ObjectId this[string name] => records[name];
        /// <summary>
        /// A record whose name is already present replaces the first here. AutoCAD refuses a
        /// duplicate name with an exception.
        /// </summary>
        public ObjectId Add(BlockTableRecord record) { return records[record.Name] = Database.Add(record).ObjectId; }
    }

    public class BlockTableRecord : DBObject, IEnumerable
    {
        readonly List<Entity> entities = new List<Entity>();

        public string Name { get; set; }
        public AnnotativeStates Annotative { get; set; } = AnnotativeStates.False;
        public bool HasAttributeDefinitions => entities.Any(e => e is AttributeDefinition && !e.IsErased);

        public ObjectId AppendEntity(Entity entity)
        {
            entities.Add(Database.Add(entity));
            return entity.ObjectId;
        }

        public IEnumerator GetEnumerator() { return entities.Where(e => !e.IsErased).Select(e => e.ObjectId).GetEnumerator(); }
    }

    public class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            Position = position;
            BlockTableRecord = blockTableRecord;
        }

        public Point3d Position { get; set; }
        public ObjectId BlockTableRecord { get; }
        public Matrix3d BlockTransform => new Matrix3d();
        public AttributeCollection AttributeCollection { get; } = new AttributeCollection();

        // The stand-in's drawing has no layers, colours or other defaults to take.
        public void SetDatabaseDefaults() { }
    }

    public class AttributeCollection
    {
        internal readonly List<AttributeReference> Attributes = new List<AttributeReference>();

        /// <summary>
        /// The attribute gets no handle here and joins the drawing only through
        /// AddNewlyCreatedDBObject. AutoCAD's AppendAttribute adds it to the database itself.
        /// </summary>
        public ObjectId AppendAttribute(AttributeReference attribute)
        {
            Attributes.Add(attribute);
            return attribute.ObjectId;
        }
    }

    public class AttributeDefinition : Entity
    {
        public string Tag { get; set; }
        public string TextString { get; set; }
    }

    public class AttributeReference : Entity
    {
        public string Tag { get; set; }
        public string TextString { get; set; }

        /// <summary>
        /// Only the tag and text are copied, and the transform is ignored. AutoCAD also takes the
        /// definition's other properties and moves it by the matrix.
        /// </summary>
        public void SetAttributeFromBlock(AttributeDefinition definition, Matrix3d transform)
        {
            Tag = definition.Tag;
            TextString = definition.TextString;
        }
    }

    public class ObjectContext
    {
        internal ObjectContext(string name) { Name = name; }
        public string Name { get; }
    }

    public class ObjectContextCollection
    {
        /// <summary>
        /// This is always the 1:1 scale. In AutoCAD the current context follows the drawing's
        /// current annotation scale.
        /// </summary>
        public ObjectContext CurrentContext { get; } = new ObjectContext("1:1");
    }

    public class ObjectContextManager
    {
        readonly ObjectContextCollection annotationScales = new ObjectContextCollection();

        public ObjectContextCollection GetContextCollection(string name)
        {
            return name == "ACDB_ANNOTATIONSCALES" ? annotationScales : null;
        }
    }
}

namespace Autodesk.AutoCAD.Internal
{
    using Autodesk.AutoCAD.DatabaseServices;

    public static class ObjectContexts
    {
        public static void AddContext(DBObject obj, ObjectContext context) { obj.Contexts.Add(context); }
    }
}
