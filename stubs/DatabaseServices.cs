// Stand-in for the host's API: drawing databases and their objects. A drawing is the stand-in's
// own text format (see README), not real DWG.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public struct ObjectId
    {
        internal ObjectId(long handle)
        {
            Handle = handle;
        }

        internal long Handle { get; }

        public static ObjectId Null => default;

        public bool IsNull => Handle == 0;

        /// <summary>
        /// Prints the handle in hex, which GetEntity reads back; AutoCAD's ObjectId prints its
        /// internal number in parentheses instead.
        /// </summary>
        public override string ToString() => Handle.ToString("X");
    }

    public enum OpenMode
    {
        ForRead,
        ForWrite,
    }

    public abstract class DBObject : IDisposable
    {
        /// <summary>
        /// Does nothing here, unlike AutoCAD, where Dispose closes the object or frees the native
        /// object behind it.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public abstract class Entity : DBObject
    {
        /// <summary>
        /// Ignores the matrix, so entities that don't override it stay put, unlike AutoCAD, where
        /// TransformBy moves each entity's geometry.
        /// </summary>
        public virtual void TransformBy(Matrix3d transform)
        {
        }
    }

    public class Solid3d : Entity
    {
        /// <summary>
        /// A writable field here, whereas in AutoCAD it is a read-only property computed from the
        /// solid.
        /// </summary>
        public Extents3d GeometricExtents;

        // The project row of the model object that the box stands for.
        internal int RowId;
    }

    public class Viewport : Entity
    {
        public Point3d CenterPoint { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double CustomScale { get; set; }
    }

    public class Polyline : Entity
    {
        internal readonly List<Point3d> Vertices = new List<Point3d>();

        public double Elevation { get; set; }
        public Vector3d Normal { get; set; }
        public bool Closed { get; set; }

        /// <summary>
        /// Bulge and widths are dropped and the vertex keeps the Elevation set when it was added,
        /// unlike AutoCAD, which keeps them and applies Elevation to every vertex.
        /// </summary>
        public void AddVertexAt(int index, Point2d point, double bulge, double startWidth, double endWidth) =>
            Vertices.Insert(index, new Point3d(point.X, point.Y, Elevation));

        public Point3d GetPoint3dAt(int index) => Vertices[index];

        public override void TransformBy(Matrix3d transform)
        {
            for (var i = 0; i < Vertices.Count; i++)
                Vertices[i] = Vertices[i].TransformBy(transform);
        }
    }

    public class BlockReference : Entity
    {
        public ObjectId BlockTableRecord { get; internal set; }
        public Matrix3d BlockTransform { get; internal set; }
    }

    public class BlockTableRecord : DBObject, IEnumerable
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";

        internal readonly List<ObjectId> Entities = new List<ObjectId>();

        public string PathName { get; internal set; }
        public bool IsFromExternalReference { get; internal set; }
        public bool IsFromOverlayReference { get; internal set; }
        public bool IsUnloaded { get; internal set; }

        public IEnumerator GetEnumerator() => Entities.GetEnumerator();
    }

    public class BlockTable : DBObject, IEnumerable
    {
        internal readonly Dictionary<string, ObjectId> Records = new Dictionary<string, ObjectId>();

        public ObjectId this[string name] => Records[name];

        public IEnumerator GetEnumerator() => Records.Values.GetEnumerator();
    }

    public class Database : IDisposable
    {
        private readonly Dictionary<ObjectId, DBObject> objects = new Dictionary<ObjectId, DBObject>();
        private long lastHandle;
        private Extents3d extents;
        internal readonly BlockTableRecord ModelSpace = new BlockTableRecord();
        internal readonly BlockTableRecord PaperSpace = new BlockTableRecord();

        // Reads a drawing: `box <row id> <x,y,z> <x,y,z>` is a model object, and
        // `xref|overlay|unloaded <path> <x,y,z> [<degrees about Z>]` a reference.
        internal Database(string fileName)
        {
            Filename = Path.GetFullPath(fileName);
            var table = new BlockTable();
            BlockTableId = Add(table);
            table.Records[BlockTableRecord.ModelSpace] = Add(ModelSpace);
            table.Records[BlockTableRecord.PaperSpace] = Add(PaperSpace);
            ReadItems(Filename, fields =>
            {
                if (fields[0] == "box")
                {
                    var box = new Solid3d { RowId = int.Parse(fields[1]) };
                    box.GeometricExtents.AddPoint(Point3d.Parse(fields[2]));
                    box.GeometricExtents.AddPoint(Point3d.Parse(fields[3]));
                    extents.AddExtents(box.GeometricExtents);
                    Append(ModelSpace, box);
                }
                else if (fields[0] == "xref" || fields[0] == "overlay" || fields[0] == "unloaded")
                {
                    var record = Add(new BlockTableRecord
                    {
                        PathName = fields[1],
                        IsFromExternalReference = true,
                        IsFromOverlayReference = fields[0] == "overlay",
                        IsUnloaded = fields[0] == "unloaded",
                    });
                    table.Records["*X" + record] = record;
                    var angle = fields.Length > 3 ? double.Parse(fields[3], CultureInfo.InvariantCulture) / 180 * Math.PI : 0;
                    var insertion = Matrix3d.Displacement(Point3d.Parse(fields[2]).GetAsVector());
                    Append(ModelSpace, new BlockReference
                    {
                        BlockTableRecord = record,
                        BlockTransform = Matrix3d.Rotation(angle, Vector3d.ZAxis, Point3d.Origin).PreMultiplyBy(insertion),
                    });
                }
                else
                    throw new FormatException("Unknown item " + fields[0]);
            });
        }

        public string Filename { get; }
        public ObjectId BlockTableId { get; }

        // The box around the drawing's own model objects.
        public Point3d Extmin => extents.MinPoint;
        public Point3d Extmax => extents.MaxPoint;

        public TransactionManager TransactionManager => new TransactionManager(this);

        public void Dispose()
        {
        }

        internal ObjectId Add(DBObject obj)
        {
            var id = new ObjectId(++lastHandle);
            objects[id] = obj;
            return id;
        }

        internal ObjectId Append(BlockTableRecord space, Entity entity)
        {
            var id = Add(entity);
            space.Entities.Add(id);
            return id;
        }

        internal DBObject GetObject(ObjectId id) => objects.TryGetValue(id, out var obj) ? obj : null;

        internal void Erase(ObjectId id)
        {
            objects.Remove(id);
            ModelSpace.Entities.Remove(id);
        }

        // Reads one of the stand-in's text files: an item a line, fields split on spaces, # starts
        // a comment. A line that the parser rejects throws with the file and line number.
        internal static void ReadItems(string fileName, Action<string[]> parse)
        {
            var lines = File.ReadAllLines(fileName);
            for (var i = 0; i < lines.Length; i++)
            {
                var fields = lines[i].Split('#')[0].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 0)
                    continue;
                try
                {
                    parse(fields);
                }
                catch (Exception ex)
                {
                    throw new FormatException($"{fileName}({i + 1}): {ex.Message}", ex);
                }
            }
        }
    }

    public class TransactionManager
    {
        private readonly Database db;

        internal TransactionManager(Database db)
        {
            this.db = db;
        }

        public Transaction StartOpenCloseTransaction() => new Transaction(db);
    }

    // Objects are changed in place, so a transaction has nothing to commit or to undo.
    public class Transaction : IDisposable
    {
        private readonly Database db;

        internal Transaction(Database db)
        {
            this.db = db;
        }

        /// <summary>
        /// Mode and openErased are ignored and an erased object gives null, whereas AutoCAD throws
        /// for an erased object unless openErased is true.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased = false) => db.GetObject(id);

        public void Commit()
        {
        }

        public void Dispose()
        {
        }
    }
}
