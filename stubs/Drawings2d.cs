// Stand-in for the host's API: ortho sheets, their views and view definitions, the model query,
// the clipper and the view generator. The generator is a renderer and is not rebuilt: it places the
// viewport and its border, and one box per model object, and says what it made in one line.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.Ortho;
using Autodesk.ProcessPower.PlantInstance;
using app = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Autodesk.ProcessPower.Drawings2d
{
    public class ModelFile
    {
        public ModelFile(string modelFileName, Matrix3d xform, bool isReferencedDwg, string modelFileGuid)
        {
            ModelFileName = modelFileName;
            Xform = xform;
            IsReferencedDwg = isReferencedDwg;
            ModelFileGuid = modelFileGuid;
        }

        public string ModelFileName { get; }
        public Matrix3d Xform { get; }
        public bool IsReferencedDwg { get; }
        public string ModelFileGuid { get; }

        // The same drawing under the same transform.
        public override bool Equals(object obj) => obj is ModelFile other &&
            string.Equals(ModelFileName, other.ModelFileName, StringComparison.OrdinalIgnoreCase) && Xform.Equals(other.Xform);

        public override int GetHashCode() => ModelFileName.ToUpperInvariant().GetHashCode();
    }

    public class IDwgQuery
    {
        public ModelFile[] ModelFiles;
    }

    public class IDwgQueryByBox : IDwgQuery
    {
        public Point3d Origin;
        public Vector3d XAxis;
        public Vector3d YAxis;
        public double Height;
    }

    public class IDwgViewDef
    {
        public struct ViewParams
        {
            public Point3d m_eyePoint;
            public Vector3d m_viewDirection;
            public Vector3d m_upVector;
            public double m_frontClip;
            public double m_backClip;
            public double m_width;
            public double m_height;
            public Point3d m_centerPoint;
        }

        public ViewParams Params;
        public string ViewName;
        public string ViewType;
        public string ViewCreationTime;
        public Point3d OCCenterPoint;
        public double OCLength;
        public double OCWidth;
        public double OCHeight;
        public double ViewScale;
        public IDwgQuery DwgQuery;

        public void SetLayout(double width, double height, ref Point3d center)
        {
            Params.m_width = width;
            Params.m_height = height;
            Params.m_centerPoint = center;
        }
    }

    public class IDwgSheetDef
    {
        public string DwgGuid;
        public List<IDwgViewDef> DwgViewDefs = new List<IDwgViewDef>();
    }

    public class DwgSheetDefCollection : List<IDwgSheetDef>
    {
    }

    public class IDwgView
    {
        public string Name;
        public ObjectId ViewportId;
        public ObjectId BorderId;
        public ObjectId ClipSolidId;
        public StringCollection FrozenLayers;
        public StringCollection OffLayers;
        public int HiddenLineMode;
        public Vector3d Offset;
        public double Rotation;

        // The generated entities and the project rows of the model objects they came from.
        internal readonly Dictionary<ObjectId, int> Objects = new Dictionary<ObjectId, int>();

        public bool IsMatchLineBorder(ObjectId id) => id.Equals(BorderId);

        public bool IsMetricProject() => PlantApplication.CurrentProject.IsMetric;
    }

    public struct ModelObjectId
    {
        public int PrjObjectId;

        public bool IsNull => PrjObjectId == 0;
    }

    public class IDwgSheet
    {
        private readonly List<IDwgView> views = new List<IDwgView>();

        public uint NumViews => (uint)views.Count;

        public IDwgView GetView(uint index) => views[(int)index];

        public IDwgView GetView(string name) => views.Find(v => v.Name == name);

        public IDwgView GetView(ObjectId viewportId) => views.Find(v => v.ViewportId.Equals(viewportId));

        public IDwgView NewView(string name, ObjectId viewportId)
        {
            var view = new IDwgView { Name = name, ViewportId = viewportId };
            views.Add(view);
            return view;
        }

        public void DeleteView(string name) => views.RemoveAll(v => v.Name == name);

        public ModelObjectId GetModelObjectId(ObjectId entityId)
        {
            foreach (var view in views)
            {
                if (view.Objects.TryGetValue(entityId, out var row))
                    return new ModelObjectId { PrjObjectId = row };
            }
            return default;
        }
    }

    public static class Dwg2dDbx
    {
        private static readonly Dictionary<Database, IDwgSheet> sheets = new Dictionary<Database, IDwgSheet>();

        public static IDwgSheet GetSheet(Database db) => sheets.TryGetValue(db, out var sheet) ? sheet : null;

        public static IDwgSheet NewSheet(Database db) => sheets[db] = new IDwgSheet();
    }

    public static class Dwg2dDef
    {
        public static IDwgViewDef NewViewDef(DwgSheetDefCollection sheetDefs, string viewName, ref IDwgViewDef.ViewParams viewParams) =>
            new IDwgViewDef { ViewName = viewName, Params = viewParams };

        public static IDwgQueryByBox NewQueryByBox(DwgSheetDefCollection sheetDefs, ref Point3d origin, ref Vector3d xAxis, ref Vector3d yAxis,
            double height, uint flags) =>
            new IDwgQueryByBox { Origin = origin, XAxis = xAxis, YAxis = yAxis, Height = height };
    }

    public static class PnPDwg2dUtil
    {
        // An open document's database, or else the drawing read from its file.
        public static Database GetDwgDatabase(string fileName, bool readOnly, ref bool fileOpened)
        {
            var doc = app.DocumentManager.Documents.Find(d =>
                string.Equals(d.Database.Filename, System.IO.Path.GetFullPath(fileName), StringComparison.OrdinalIgnoreCase));
            fileOpened = doc != null;
            return doc?.Database ?? new Database(fileName);
        }
    }

    public class DwgSetClipper
    {
        private readonly Extents3d box;
        private readonly double tolerance;

        internal DwgSetClipper(Extents3d box, double tolerance)
        {
            this.box = box;
            this.tolerance = tolerance;
        }

        // True when the extents lie inside the box; isOverlap tells whether they meet it at all.
        public bool ExtentsOverlap(Extents3d ext, ref bool isOverlap)
        {
            double[] Coordinates(Point3d p) => new[] { p.X, p.Y, p.Z };
            var (low, high) = (Coordinates(box.MinPoint), Coordinates(box.MaxPoint));
            var (min, max) = (Coordinates(ext.MinPoint), Coordinates(ext.MaxPoint));
            var inside = true;
            isOverlap = true;
            for (var i = 0; i < 3; i++)
            {
                inside &= min[i] >= low[i] - tolerance && max[i] <= high[i] + tolerance;
                isOverlap &= min[i] <= high[i] + tolerance && max[i] >= low[i] - tolerance;
            }
            return inside;
        }
    }

    public class DwgGenerator
    {
        private readonly Action generate;

        internal DwgGenerator(Action generate)
        {
            this.generate = generate;
        }

        public void UpdateDrawingSheet(object progress) => generate();
    }

    public static class Dwg2dGen
    {
        public static DwgSetClipper NewDwgSetClipper(IDwgViewDef viewDef, double tolerance)
        {
            var box = new Extents3d();
            var half = new Vector3d(viewDef.OCLength, viewDef.OCWidth, viewDef.OCHeight) * 0.5;
            box.AddPoint(viewDef.OCCenterPoint - half);
            box.AddPoint(viewDef.OCCenterPoint + half);
            return new DwgSetClipper(box, tolerance);
        }

        public static DwgSetClipper NewDwgSetClipper(Solid3d solid, double tolerance) => new DwgSetClipper(solid.GeometricExtents, tolerance);

        public static DwgGenerator NewDwgGenerator(OrthoProject project, IDwgSheetDef sheetDef, string viewName, bool clipProject, bool update,
            DwgSetClipper clipper, double viewportRotation, StringCollection frozenLayers, StringCollection offLayers, Vector3d offset, double rotation) =>
            new DwgGenerator(() =>
            {
                var doc = app.DocumentManager.MdiActiveDocument;
                var view = Dwg2dDbx.GetSheet(doc.Database).GetView(viewName);
                var viewDef = sheetDef.DwgViewDefs.First(d => d.ViewName == viewName);
                var vp = Generate(doc.Database, view, viewDef, clipProject ? clipper : null);
                view.Offset = offset;
                view.Rotation = rotation;
                view.FrozenLayers = frozenLayers;
                view.OffLayers = offLayers;
                view.HiddenLineMode = (short)app.GetSystemVariable("PLANTORTHOHIDDENLINEMODE");
                string F(double d) => d.ToString("0.###", CultureInfo.InvariantCulture);
                doc.Editor.WriteMessage($"\nView {viewName} ({viewDef.ViewType}) scale {F(vp.CustomScale)}, {F(vp.Width)} x {F(vp.Height)} " +
                    $"at {F(vp.CenterPoint.X)},{F(vp.CenterPoint.Y)}: viewport {view.ViewportId}, border {view.BorderId}, " +
                    $"objects {string.Join(" ", view.Objects.Keys)}");
            });

        // Creates or resizes the viewport and its border from the view definition, and replaces the
        // view's entities with one box per model object, or per object meeting the clipper's box.
        private static Viewport Generate(Database db, IDwgView view, IDwgViewDef viewDef, DwgSetClipper clipper)
        {
            if (view.ViewportId.IsNull)
            {
                view.ViewportId = db.Append(db.PaperSpace, new Viewport());
                view.BorderId = db.Append(db.PaperSpace, new Polyline { Closed = true });
            }
            var vp = (Viewport)db.GetObject(view.ViewportId);
            var p = viewDef.Params;
            vp.CenterPoint = p.m_centerPoint;
            vp.Width = p.m_width;
            vp.Height = p.m_height;
            vp.CustomScale = viewDef.ViewScale;
            var border = (Polyline)db.GetObject(view.BorderId);
            var (w, h, c) = (p.m_width / 2, p.m_height / 2, p.m_centerPoint);
            border.Vertices.Clear();
            border.Vertices.AddRange(new[] { c + new Vector3d(-w, -h, 0), c + new Vector3d(w, -h, 0), c + new Vector3d(w, h, 0), c + new Vector3d(-w, h, 0) });

            foreach (var id in view.Objects.Keys)
                db.Erase(id);
            view.Objects.Clear();
            foreach (var model in viewDef.DwgQuery.ModelFiles)
            {
                var opened = false;
                var modelDb = PnPDwg2dUtil.GetDwgDatabase(model.ModelFileName, true, ref opened);
                foreach (ObjectId id in modelDb.ModelSpace)
                {
                    if (!(modelDb.GetObject(id) is Solid3d box))
                        continue;
                    var ext = box.GeometricExtents;
                    ext.TransformBy(model.Xform);
                    var meets = false;
                    clipper?.ExtentsOverlap(ext, ref meets);
                    if (clipper is null || meets)
                        view.Objects[db.Append(db.ModelSpace, new Solid3d { GeometricExtents = ext })] = box.RowId;
                }
            }
            return vp;
        }
    }
}
