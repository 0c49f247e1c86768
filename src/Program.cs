/*
 * Provides three commands for orthographic views of plant model drawings. CreateView collects
 * model drawings, a unique view name, a view direction and a viewport placement on the layout,
 * then builds a view definition whose box query covers the combined model extents and generates
 * the view. UpdateView finds an existing view from a picked viewport or border, re-resolves its
 * model files and regenerates it with the viewport's current size, scale and layer state.
 * ShowProperties prints the project properties of the model object behind each picked ortho
 * entity. The shared helpers find the sheet definition for the current drawing, expand model files
 * with their attached xrefs while growing one extents box, turn a keyword into view vectors, and
 * drag a viewport outline with ViewportJig.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Autodesk.ProcessPower.Drawings2d;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.Ortho;
using Autodesk.ProcessPower.Ortho.Config;
using Autodesk.ProcessPower.P3dProjectParts;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.ProjectManager;

using app = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace OrthoViewSample
{

    public partial class Program
    {
        /// <summary>
        /// Gathers all user input first and returns quietly on any cancel. It then registers the
        /// sheet, adds a view and its definition, and generates the view. If anything throws, the
        /// catch prints the message and removes the view definition and the named view that were
        /// already made.
        /// </summary>
        [CommandMethod("CreateView")]
        public static void CreateView()
        {
            var doc = app.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            // Declared outside the try so that the catch block can see how far the work got and
            // undo it.
            IDwgSheetDef sheetDef = null;
            IDwgViewDef viewDef = null;
            IDwgSheet sheet = null;
            string viewName = null;

            try
            {
                var orthoProject = PlantApplication.CurrentProject.ProjectParts["Ortho"] as OrthoProject;
                var sheetDefs = orthoProject.DwgSheetDefinitions;
                if (sheetDefs is null) return;

                // This is null when the drawing holds no views yet; a new sheet is then created
                // only after the viewport has been placed.
                sheet = Dwg2dDbx.GetSheet(doc.Database);
                // This is null when the drawing is not linked to a sheet definition of the Ortho
                // project, and the command then stops.
                sheetDef = GetCurDwgSheetDef();
                if (sheetDef is null) return;

                // A TILEMODE of 0 makes a layout active, which the viewport placement and
                // paper-space switch below depend on.
                if ((short)app.GetSystemVariable("tilemode") != 0)
                    app.SetSystemVariable("tilemode", 0);

                OpenFileDialog.OpenFileDialogFlags flags = OpenFileDialog.OpenFileDialogFlags.AllowMultiple | OpenFileDialog.OpenFileDialogFlags.NoFtpSites |
                    OpenFileDialog.OpenFileDialogFlags.DoNotTransferRemoteFiles;
                OpenFileDialog dialog = new OpenFileDialog("Select model drawings", string.Empty, "dwg", "SelectModels", flags);

                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return;

                // Several model drawings may be picked at once, and each one becomes a top-level
                // model file.
                var fileNames = dialog.GetFilenames();
                if (fileNames is null || fileNames.Length == 0)
                    return;

                // Starts empty and is grown by the extents of every picked drawing and of every
                // xref reached from it.
                var ext = new Extents3d();
                // Each path is paired with a null GUID, so the files are matched to project items
                // by path alone.
                var modelFiles = ResolveModelsWithXrefs(fileNames.Select(x => new Tuple<string, string>(x, null)), ref ext);

                // Keeps asking until a name is free on the sheet, while an empty answer or a
                // cancel ends the command. When there is no sheet yet, every name is accepted.
                while (viewName is null)
                {
                    var res = ed.GetString("\nSpecify view name:");
                    if (res.Status != PromptStatus.OK || string.IsNullOrEmpty(res.StringResult))
                        return;

                    if (sheet?.GetView(res.StringResult) != null)
                        ed.WriteMessage("\nView already exists.");
                    else
                        viewName = res.StringResult;
                }

                PromptKeywordOptions pKeyOpts = new PromptKeywordOptions("\nSelect view type:");
                pKeyOpts.Keywords.Add("Top");
                pKeyOpts.Keywords.Add("Bottom");
                pKeyOpts.Keywords.Add("Left");
                pKeyOpts.Keywords.Add("Right");
                pKeyOpts.Keywords.Add("Front");
                // The capital A gives this keyword a shortcut letter different from Bottom's.
                // CalculateViewVectors rewrites it to "Back" before it is stored.
                pKeyOpts.Keywords.Add("bAck");
                pKeyOpts.Keywords.Add("SW");
                pKeyOpts.Keywords.Add("SE");
                pKeyOpts.Keywords.Add("NE");
                pKeyOpts.Keywords.Add("NW");

                var pKeyRes = ed.GetKeywords(pKeyOpts);
                if (pKeyRes.Status != PromptStatus.OK)
                    return;

                var viewType = pKeyRes.StringResult;
                // viewType is passed by reference so that the stored ViewType gets the normalised
                // "Back" spelling.
                CalculateViewVectors(ref viewType, out Vector3d viewDirection, out Vector3d upVector);

                // These zero defaults stay in effect when the style config file is missing or
                // cannot be read.
                var exclusionOffset = new Vector3d(0, 0, 0);
                double exclusionRotation = 0;
                var orthoStyleConfigFile = orthoProject.GetOrthoStyleConfigFile(OrthoProject.DefaultStyleName);
                if (File.Exists(orthoStyleConfigFile))
                {
                    try
                    {
                        // Any failure while reading the theme is swallowed, which leaves the zero
                        // offset and rotation in place.
                        var orthoConfigTheme = Util.Deserialize<OrthoConfigDefinition>(orthoStyleConfigFile).DefaultTheme;
                        exclusionOffset = new Vector3d(orthoConfigTheme.OffsetX, orthoConfigTheme.OffsetY, orthoConfigTheme.OffsetZ);
                        // The style gives the angle in degrees and is converted to radians; for
                        // example, 90 becomes π/2.
                        exclusionRotation = orthoConfigTheme.Rotation / 180.0 * Math.PI;
                    }
                    catch { }
                }

                // Turns the model extents about the world Z axis through the origin. The sizing,
                // the OC box and the query box below all use this rotated box.
                if (exclusionRotation != 0)
                {
                    var rotation = Matrix3d.Rotation(exclusionRotation, Vector3d.ZAxis, Point3d.Origin);
                    ext.TransformBy(rotation);
                }

                // Maps the view frame onto world axes: (-up)×dir becomes X, -up becomes Y and dir
                // becomes Z. After the transform, the X and Y spans are therefore the view's width
                // and height. For Top, dir is Z and up is -Y, so -up is Y and Y×Z is X, which
                // leaves X and Y unchanged.
                var xform = Matrix3d.AlignCoordinateSystem(
                    Point3d.Origin, (-upVector).CrossProduct(viewDirection), -upVector, viewDirection,
                    Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis);

                // Works on a copy so that ext keeps its world coordinates for the OC box and the
                // query.
                var orthoExt = new Extents3d();
                orthoExt.AddExtents(ext);
                orthoExt.TransformBy(xform);

                ed.SwitchToPaperSpace();

                // The spans are in model units on the view plane and are multiplied by the
                // computed scale to give paper size.
                double width = orthoExt.MaxPoint.X - orthoExt.MinPoint.X;
                double height = orthoExt.MaxPoint.Y - orthoExt.MinPoint.Y;
                double scale = CalculateViewScale(width, height);
                width *= scale;
                height *= scale;

                // Returns false when the user cancels the jig. Nothing has been added to the
                // project at that point.
                if (!PlaceViewport(ref scale, ref width, ref height,
                    out Point3d center, out double vpRotation))
                    return;

                // The sheet and its definition are registered only once a viewport has been
                // placed, so cancelling beforehand leaves the project unchanged; a definition
                // the project already holds is not added again.
                if (sheet is null)
                {
                    sheet = Dwg2dDbx.NewSheet(doc.Database);
                    if (!sheetDefs.Contains(sheetDef))
                        sheetDefs.Add(sheetDef);
                }

                var view = sheet.NewView(viewName, ObjectId.Null);

                var viewParams = new IDwgViewDef.ViewParams();
                // viewDirection is already normalised, so the eye sits one unit from the origin
                // against it and the clip planes sit at ±1.
                viewParams.m_eyePoint = Point3d.Origin - viewDirection;
                viewParams.m_viewDirection = viewDirection;
                viewParams.m_upVector = upVector;
                viewParams.m_frontClip = 1;
                viewParams.m_backClip = -1;
                viewParams.m_width = width;
                viewParams.m_height = height;
                viewParams.m_centerPoint = center;

                viewDef = Dwg2dDef.NewViewDef(sheetDefs, viewName, ref viewParams);

                // The OC box is the rotated model extents. For example, min (0,0,0) and max
                // (10,4,2) give centre (5,2,1), length 10, width 4 and height 2.
                viewDef.OCCenterPoint = (ext.MinPoint + ext.MaxPoint.GetAsVector()) / 2.0;
                viewDef.OCLength = ext.MaxPoint.X - ext.MinPoint.X;
                viewDef.OCWidth = ext.MaxPoint.Y - ext.MinPoint.Y;
                viewDef.OCHeight = ext.MaxPoint.Z - ext.MinPoint.Z;
                viewDef.ViewScale = scale;
                viewDef.ViewType = viewType;
                // Stored as a UTC time in the default string format, and UpdateView overwrites it
                // the same way.
                viewDef.ViewCreationTime = DateTime.Now.ToUniversalTime().ToString();

                sheetDef.DwgViewDefs.Add(viewDef);

                // The query box starts at the minimum corner, spans OCLength along X and OCWidth
                // along Y, and has OCHeight as its depth, so it matches ext.
                var origin = ext.MinPoint;
                var originX = new Vector3d(viewDef.OCLength, 0, 0);
                var originY = new Vector3d(0, viewDef.OCWidth, 0);
                viewDef.DwgQuery = Dwg2dDef.NewQueryByBox(sheetDefs, ref origin, ref originX, ref originY, viewDef.OCHeight, 1u);
                // The list holds the picked drawings and, after them, every xref found while
                // resolving them.
                viewDef.DwgQuery.ModelFiles = modelFiles;

                // Project Clipping
                double tolerance = view.IsMetricProject() ? 0.04 / 1000.0 : 0.001;
                // The tolerance set on the line above is 0.04/1000 for metric projects and 0.001
                // otherwise.
                var clipper = Dwg2dGen.NewDwgSetClipper(viewDef, tolerance);
                bool clipProject = false;
                bool isOverlap = false;
                // Project clipping is turned on only when ExtentsOverlap returns false and also
                // sets isOverlap.
                if (!clipper.ExtentsOverlap(ext, ref isOverlap) && isOverlap)
                    clipProject = true;

                // Generate View
                var generator = Dwg2dGen.NewDwgGenerator(orthoProject, sheetDef, viewName,
                    clipProject, false, clipper, vpRotation, null,
                    null, exclusionOffset, exclusionRotation);
                // The generator was built with the rotation picked in the jig and the style's
                // exclusion offset and rotation. No frozen or off layer lists are passed.
                generator.UpdateDrawingSheet(null);
            }
            catch (Exception ex)
            {
                ed.WriteMessage("\n" + ex.Message);
                // Each undo step is guarded by its own null checks, because the failure may have
                // happened before the definition or the name existed.
                if (sheetDef != null && viewDef != null)
                    sheetDef.DwgViewDefs.Remove(viewDef);
                if (sheet != null && viewName != null)
                    sheet.DeleteView(viewName);
            }
        }

        /// <summary>
        /// Regenerates a view that already exists. The user picks its viewport or border, the
        /// matching definition is found by name, and its model list is rebuilt from the top-level
        /// files. The layout, scale and time are refreshed from the viewport before the generator
        /// runs with the update flag set.
        /// </summary>
        [CommandMethod("UpdateView")]
        public static void UpdateView()
        {
            var doc = app.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            var db = doc.Database;

            try
            {
                var orthoProject = PlantApplication.CurrentProject.ProjectParts["Ortho"] as OrthoProject;
                var sheet = Dwg2dDbx.GetSheet(doc.Database);
                var sheetDef = GetCurDwgSheetDef();
                if (sheetDef is null) return;

                // A drawing without a sheet has no views at all to update.
                if (sheet is null)
                {
                    ed.WriteMessage("\nDrawing has no views");
                    return;
                }

                if ((short)app.GetSystemVariable("tilemode") != 0)
                    app.SetSystemVariable("tilemode", 0);

                ed.SwitchToPaperSpace();

                IDwgView view = null;
                PromptEntityResult promptResult;
                // Cancel ends the command. Any other status that is not OK repeats the prompt, as
                // does a pick that matches no view.
                while (true)
                {
                    promptResult = ed.GetEntity("\nSelect Ortho View:");
                    if (promptResult.Status == PromptStatus.Cancel)
                        return;

                    if (promptResult.Status == PromptStatus.OK)
                    {
                        using (var trx = db.TransactionManager.StartOpenCloseTransaction())
                        {
                            // A picked viewport is looked up directly, while any other entity is
                            // tested against each view's match line border.
                            if (trx.GetObject(promptResult.ObjectId, OpenMode.ForRead) is Viewport)
                                view = sheet.GetView(promptResult.ObjectId);
                            else
                            {
                                //check ViewBorder
                                for (uint i = 0; i < sheet.NumViews; i++)
                                {
                                    // Scans the views by index, and the first one whose border
                                    // matches the picked entity is used.
                                    var viewTmp = sheet.GetView(i);
                                    if (viewTmp.IsMatchLineBorder(promptResult.ObjectId))
                                    {
                                        view = viewTmp;
                                        break;
                                    }
                                }
                            }

                            trx.Commit();
                        }

                        if (view != null)
                            break;

                        ed.WriteMessage("\nInvalid selection");
                    }
                }

                IDwgViewDef viewDef = null;
                foreach (var v in sheetDef.DwgViewDefs)
                {
                    // The definition is matched to the view by an exact, case-sensitive name. The
                    // command stops if none matches or if its query is not a box query.
                    if (string.Compare(v.ViewName, view.Name, StringComparison.Ordinal) == 0)
                    {
                        viewDef = v;
                        break;
                    }
                }
                if (viewDef is null)
                    return;

                if (viewDef.DwgQuery is not IDwgQueryByBox)
                    return;

                // Only the top-level files are carried over, together with their GUIDs. Resolution
                // then rediscovers the xrefs, so xrefs that were removed drop out and new ones are
                // picked up.
                var modelFiles = new List<Tuple<string, string>>();

                foreach (var item in viewDef.DwgQuery.ModelFiles)
                {
                    if (!item.IsReferencedDwg)
                        modelFiles.Add(new Tuple<string, string>(item.ModelFileName, item.ModelFileGuid));
                }

                var ext = new Extents3d();
                // ext is rebuilt from the current extents of the models and their xrefs, and the
                // clipping test below uses it.
                var modelFilesNew = ResolveModelsWithXrefs(modelFiles, ref ext);
                // Files that are found neither in the project nor on disk are dropped. If none
                // remain, the command stops before the query is changed.
                if (modelFilesNew.Length == 0)
                {
                    ed.WriteMessage("\nCan't find any model drawings");
                    return;
                }
                viewDef.DwgQuery.ModelFiles = modelFilesNew;
                
                StringCollection frozenLayers = null;
                StringCollection offLayers = null;
                // When this system variable is nonzero, the view's own frozen and off layer lists
                // go to the generator; otherwise both stay null.
                if((short)app.GetSystemVariable("PlantOrthoUseModelLayerStates") != 0)
                {
                    frozenLayers = view.FrozenLayers;
                    offLayers = view.OffLayers;
                }

                // A negative hidden-line mode is clamped to 0 before it is written to the system
                // variable; for example, -1 becomes 0.
                short hlm = (short)view.HiddenLineMode;
                if (hlm < 0)
                    hlm = 0;
                app.SetSystemVariable("PLANTORTHOHIDDENLINEMODE", hlm);

                using (var trx = db.TransactionManager.StartOpenCloseTransaction())
                {
                    try
                    {
                        // Copies the viewport's size, centre and custom scale into the definition,
                        // so that edits made to the viewport carry into the regenerated view. Any
                        // failure here is ignored and leaves the old layout.
                        var vp = trx.GetObject(view.ViewportId, OpenMode.ForRead) as Viewport;
                        if (vp != null)
                        {
                            var center = vp.CenterPoint;
                            viewDef.SetLayout(vp.Width, vp.Height, ref center);
                            viewDef.ViewScale = vp.CustomScale;
                        }
                    }
                    catch { }
                }

                viewDef.ViewCreationTime = DateTime.Now.ToUniversalTime().ToString();

                using (var trx = db.TransactionManager.StartOpenCloseTransaction())
                {
                    // Project Clipping
                    Solid3d solid = null;
                    // A view with a clip solid gets a clipper built from that solid; otherwise the
                    // clipper is built from the view definition.
                    ObjectId id = view.ClipSolidId;
                    if (!id.IsNull)
                        solid = (Solid3d)trx.GetObject(id, OpenMode.ForRead);
                    double tolerance = view.IsMetricProject() ? 0.04 / 1000.0 : 0.001;
                    var clipper = solid == null ?
                        Dwg2dGen.NewDwgSetClipper(viewDef, tolerance) :
                        Dwg2dGen.NewDwgSetClipper(solid, tolerance);
                    bool clipProject = false;
                    bool isOverlap = false;
                    if (!clipper.ExtentsOverlap(ext, ref isOverlap) && isOverlap)
                        clipProject = true;

                    // Generate View
                    var generator = Dwg2dGen.NewDwgGenerator(
                            orthoProject, sheetDef, view.Name, clipProject, true,
                            clipper, 0.0, frozenLayers,
                            offLayers, view.Offset, view.Rotation);
                    // The generator is run with the update flag set, a rotation of 0, and the
                    // view's stored offset and rotation.
                    generator.UpdateDrawingSheet(null);
                    trx.Commit();
                }
            }
            catch (Exception ex)
            {
                ed.WriteMessage("\n" + ex.Message);
            }
        }

        /// <summary>
        /// Switches into the viewport's model space and then loops over picks until a prompt
        /// returns anything other than OK. For each picked entity it prints the model object's
        /// class name and every property with a non-empty value. An error on one entity is printed
        /// and the loop goes on.
        /// </summary>
        [CommandMethod("ShowProperties")]
        public static void ShowProperties()
        {
            var doc = app.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;

            try
            {
                var sheet = Dwg2dDbx.GetSheet(doc.Database);
                var sheetDef = GetCurDwgSheetDef();
                if (sheetDef is null) return;

                if (sheet is null)
                {
                    ed.WriteMessage("\nDrawing has no views");
                    return;
                }

                // Class names and properties are read through the Piping part's data links
                // manager.
                var dlmgr = PlantApplication.CurrentProject.ProjectParts["Piping"].DataLinksManager;

                // On a layout, this switches into model space so that picks reach the ortho
                // entities shown in the viewport.
                if ((short)app.GetSystemVariable("tilemode") == 0)
                    ed.SwitchToModelSpace();

                for (; ; )
                {
                    var pr = ed.GetEntity("\n\nSelect ortho entity:");
                    if (pr.Status != PromptStatus.OK)
                        break;

                    // Maps a sheet entity back to its model object, and a null id means the entity
                    // has no such link.
                    var mdId = sheet.GetModelObjectId(pr.ObjectId);
                    if (mdId.IsNull)
                        ed.WriteMessage("\nEntity has no model reference");
                    else
                    {
                        try
                        {
                            ed.WriteMessage("\n" + dlmgr.GetObjectClassname(mdId.PrjObjectId));
                            var props = dlmgr.GetAllProperties(mdId.PrjObjectId, true);
                            foreach (var item in props)
                            {
                                if (!string.IsNullOrEmpty(item.Value))
                                    ed.WriteMessage("\n" + item.Key + " = " + item.Value);
                            }
                        }
                        catch (Exception ex)
                        {
                            ed.WriteMessage("\n" + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ed.WriteMessage("\n" + ex.Message);
            }
        }

        /// <summary>
        ///  This is for getting sample to check if drawing db stored 2dDef or not. 
        /// </summary>
        /// <returns></returns>
        private static IDwgSheetDef GetCurDwgSheetDef()
        {
            Document doc = app.DocumentManager.MdiActiveDocument;
            OrthoProject orthoProject = PlantApplication.CurrentProject.ProjectParts["Ortho"] as OrthoProject;

            DataLinksManager dlMgr = orthoProject.DataLinksManager;

            // Stays at -1 if GetDrawingId throws. Only positive ids are searched, so null is then
            // returned.
            int drawingID = -1;
            try
            {
                drawingID = dlMgr.GetDrawingId(doc.Database);
            }
            catch
            {
                doc.Editor.WriteMessage("\nThis is not an Ortho drawing.");
            }

            if (drawingID > 0)
            {
                string dwgGUID = dlMgr.GetDrawingGuid(drawingID);

                foreach (var item in orthoProject.DwgSheetDefinitions) //have to check current dwg have or not
                {
                    // GUIDs are compared without regard to case, and the first definition that
                    // matches is returned.
                    if (string.Compare(dwgGUID, item.DwgGuid, StringComparison.OrdinalIgnoreCase) == 0)
                        return item;
                }
            }

            return null;
        }
        /// <summary>
        /// Turns (path, GUID) pairs into model files with identity transforms, then appends the
        /// xrefs of each and grows ext over all of them. A file is looked up in the project by GUID
        /// first and then by path. A file that is in neither the project nor on disk is skipped.
        /// One that is on disk but not in the project is kept with an empty GUID.
        /// </summary>
        private static ModelFile[] ResolveModelsWithXrefs(IEnumerable<Tuple<string, string>> files, ref Extents3d ext)
        {
            var models = new List<ModelFile>();
            var pipingProject = PlantApplication.CurrentProject.ProjectParts["Piping"];

            var projFiles = new List<PnPProjectFile>();
            foreach (var fileTuple in files)
            {
                var fileName = fileTuple.Item1;
                var guid = fileTuple.Item2;

                PnPProjectFile pFile = null;
                if (!string.IsNullOrEmpty(guid))
                    pFile = pipingProject.FindProjectItem(guid) as PnPProjectFile;
                if (pFile is null)
                    pFile = pipingProject.GetDwgByLocalResolvedPath(fileName);
                if (pFile != null)
                    projFiles.Add(pFile);
                else if (!File.Exists(fileName))
                    continue;

                // The caller's path is kept even when the project item was found by GUID.
                var file = new ModelFile(fileName, Matrix3d.Identity, 
                    false, pFile == null ? string.Empty : pFile.Guid);
                models.Add(file);
            }

            // All the project files found are passed together to ResolvedWorkspaceFiles, before
            // any drawing is opened below.
            if (projFiles.Count > 0)
                pipingProject.ResolvedWorkspaceFiles(projFiles.ToArray());

            // The count is taken before the loop, so only the top-level entries are visited here.
            // The xrefs appended during the loop are handled by the recursion inside
            // ResolveModelWithXrefs.
            int modelsCount = models.Count;
            for (int i = 0; i < modelsCount; i++)
            {
                ResolveModelWithXrefs(models[i], pipingProject, models, ref ext);
            }

            return models.ToArray();
        }

        /// <summary>
        /// Adds one drawing's extents, in top-level coordinates, to ext. If the block table holds
        /// any loaded xref that is not an overlay, it walks the model-space block references and
        /// recurses into each such xref that exists on disk. Each recursion passes the transform
        /// composed so far. The drawing's database is disposed at the end only when fileOpened
        /// comes back false.
        /// </summary>
        private static void ResolveModelWithXrefs(ModelFile file, Project pipingProject, List<ModelFile> models, ref Extents3d ext)
        {
            bool fileOpened = false;
            Database db = PnPDwg2dUtil.GetDwgDatabase(file.ModelFileName, false, ref fileOpened);

            // Extmin and Extmax are moved into the top-level model's coordinates by file.Xform,
            // which is the identity for picked files.
            var ext1 = new Extents3d();
            ext1.AddPoint(db.Extmin);
            ext1.AddPoint(db.Extmax);
            ext1.TransformBy(file.Xform);
            ext.AddExtents(ext1);

            using (var trx = db.TransactionManager.StartOpenCloseTransaction())
            {
                bool hasExternalReference = false;
                BlockTable bt = trx.GetObject(db.BlockTableId, OpenMode.ForRead, false) as BlockTable;
                // This is a quick check for any usable xref definition, and model space is walked
                // only when one exists.
                foreach (ObjectId id in bt)
                {
                    BlockTableRecord btr = trx.GetObject(id, OpenMode.ForRead) as BlockTableRecord;

                    if (btr.IsFromExternalReference && !btr.IsFromOverlayReference && !btr.IsUnloaded)
                    {
                        hasExternalReference = true;
                        break;
                    }
                }

                if (hasExternalReference)
                {
                    BlockTableRecord ms = trx.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                    foreach (ObjectId objectId in ms)
                    {
                        BlockReference blockReference = trx.GetObject(objectId, OpenMode.ForRead, false) as BlockReference;

                        // Entities that are not block references are skipped, and any error on one
                        // reference skips only that reference.
                        if (blockReference is null) continue;
                        try
                        {
                            BlockTableRecord blockTableRecord = (BlockTableRecord)trx.GetObject(blockReference.BlockTableRecord, OpenMode.ForRead);
                            if (blockTableRecord.IsFromExternalReference && !blockTableRecord.IsFromOverlayReference && !blockTableRecord.IsUnloaded)
                            {
                                string fileName;
                                // A relative path is resolved against the parent drawing's folder.
                                // For example, "..\xr\a.dwg" under "D:\p\m\main.dwg" becomes
                                // "D:\p\xr\a.dwg".
                                if (Path.IsPathFullyQualified(blockTableRecord.PathName))
                                    fileName = blockTableRecord.PathName;
                                else
                                {
                                    fileName = Path.Combine(Path.GetDirectoryName(file.ModelFileName), blockTableRecord.PathName);
                                    fileName = Path.GetFullPath(fileName);
                                }

                                if (File.Exists(fileName))
                                {
                                    var pFile = pipingProject.GetDwgByLocalResolvedPath(fileName);
                                    // The result is file.Xform × BlockTransform, so a nested xref
                                    // placed at T1 inside a parent placed at T0 ends up at T0·T1.
                                    var xform = blockReference.BlockTransform.PreMultiplyBy(file.Xform);
                                    var tmpDwg = new ModelFile(fileName, xform, true, 
                                        pFile == null ? string.Empty : pFile.Guid);
                                    // List.Contains uses ModelFile's Equals. An entry it reports
                                    // as already present is neither added nor followed again.
                                    if (!models.Contains(tmpDwg))
                                    {
                                        models.Add(tmpDwg);
                                        ResolveModelWithXrefs(tmpDwg, pipingProject, models, ref ext);
                                    }
                                }
                            }
                        }
                        catch { }
                    }
                }

                trx.Commit();
            }

            if (!fileOpened)
                db.Dispose();
        }

        /// <summary>
        /// Maps a keyword to a view direction and an up vector, and unknown keywords keep the Top
        /// defaults. The two cross products then make up perpendicular to the direction. For SW,
        /// dir (-1,-1,1) with up (0,0,-1) gives right (1,-1,0) and up (-1,-1,-2), whose dot product
        /// with dir is 0. Both vectors are then normalised. For the axis views, up is already
        /// perpendicular and stays the same.
        /// </summary>
        private static void CalculateViewVectors(ref string viewType, out Vector3d viewDirection, out Vector3d upVector)
        {
            viewDirection = Vector3d.ZAxis;
            upVector = -Vector3d.YAxis;

            switch (viewType)
            {
                case "Top":
                    viewDirection = Vector3d.ZAxis;
                    upVector = -Vector3d.YAxis;
                    break;
                case "Bottom":
                    viewDirection = -Vector3d.ZAxis;
                    upVector = Vector3d.YAxis;
                    break;
                case "Front":
                    viewDirection = -Vector3d.YAxis;
                    upVector = -Vector3d.ZAxis;
                    break;
                case "bAck":
                    viewType = "Back";
                    viewDirection = Vector3d.YAxis;
                    upVector = -Vector3d.ZAxis;
                    break;
                case "Left":
                    viewDirection = -Vector3d.XAxis;
                    upVector = -Vector3d.ZAxis;
                    break;
                case "Right":
                    viewDirection = Vector3d.XAxis;
                    upVector = -Vector3d.ZAxis;
                    break;
                case "NW":
                    viewDirection = new Vector3d(-1, 1, 1);
                    upVector = -Vector3d.ZAxis;
                    break;
                case "NE":
                    viewDirection = new Vector3d(1, 1, 1);
                    upVector = -Vector3d.ZAxis;
                    break;
                case "SE":
                    viewDirection = new Vector3d(1, -1, 1);
                    upVector = -Vector3d.ZAxis;
                    break;
                case "SW":
                    viewDirection = new Vector3d(-1, -1, 1);
                    upVector = -Vector3d.ZAxis;
                    break;
            }

            var right = viewDirection.CrossProduct(upVector);
            upVector = right.CrossProduct(viewDirection);

            viewDirection = viewDirection.GetNormal();
            upVector = upVector.GetNormal();
        }

        /// <summary>
        /// Loops until a point is picked, which returns true, or the drag ends with a status other
        /// than OK or a keyword, which returns false. Each pass rebuilds the outline around the
        /// last centre with the current size and rotation. The Scale and Rotate keywords change
        /// these values, and a cancelled sub-prompt simply repeats the drag.
        /// </summary>
        private static bool PlaceViewport(ref double scale, ref double width, ref double height,
            out Point3d center, out double rotation)
        {
            center = Point3d.Origin;
            rotation = 0;

            var ed = app.DocumentManager.MdiActiveDocument.Editor;
            while (true)
            {
                using (var pline = new Polyline())
                {
                    pline.Elevation = 0;
                    pline.Normal = Vector3d.ZAxis;
                    pline.AddVertexAt(0, new Point2d(center.X - width / 2, center.Y - height / 2), 0, 0, 0);
                    pline.AddVertexAt(1, new Point2d(center.X + width / 2, center.Y - height / 2), 0, 0, 0);
                    pline.AddVertexAt(2, new Point2d(center.X + width / 2, center.Y + height / 2), 0, 0, 0);
                    pline.AddVertexAt(3, new Point2d(center.X - width / 2, center.Y + height / 2), 0, 0, 0);
                    pline.Closed = true;
                    var rot = Matrix3d.Rotation(rotation, Vector3d.ZAxis, Point3d.Origin);
                    // The outline is turned about the origin by the current rotation, in radians.
                    pline.TransformBy(rot);

                    var jig = new ViewportJig(pline);
                    jig.JigOptions.Keywords.Add("Scale");
                    jig.JigOptions.Keywords.Add("Rotate");

                    var res = ed.Drag(jig);
                    // The jig tracks the polyline's first vertex, the lower-left corner, so half
                    // the size, turned with the outline, is added back to get the centre.
                    center = jig.Position + new Vector3d(width / 2, height / 2, 0).TransformBy(rot);

                    if (res.Status == PromptStatus.OK)
                        return true;
                    else if (res.Status != PromptStatus.Keyword)
                        return false;

                    if (res.StringResult == "Scale")
                    {
                        var pDblOpts = new PromptDoubleOptions("Specify the scale:");
                        pDblOpts.DefaultValue = scale;
                        pDblOpts.AllowNone = false;
                        pDblOpts.AllowZero = false;

                        var pDblRes = ed.GetDouble(pDblOpts);
                        if (pDblRes.Status != PromptStatus.OK)
                            continue;

                        scale = pDblRes.Value;
                        // Size is rescaled by the ratio of the new scale to the old one. For
                        // example, scale 0.5 and width 100 with a new scale of 0.25 give a width
                        // of 50.
                        width = width * (scale / pDblOpts.DefaultValue);
                        height = height * (scale / pDblOpts.DefaultValue);
                    }
                    else if (res.StringResult == "Rotate")
                    {
                        var pDblOpts = new PromptDoubleOptions("Specify rotation angle:");
                        // The angle is shown to the user in degrees and stored in radians.
                        pDblOpts.DefaultValue = rotation * 180 / Math.PI;
                        pDblOpts.AllowNone = false;
                        pDblOpts.AllowZero = true;

                        var pDblRes = ed.GetDouble(pDblOpts);
                        if (pDblRes.Status != PromptStatus.OK)
                            continue;

                        rotation = pDblRes.Value / 180 * Math.PI;
                    }
                }
            }
        }

        /// <summary>
        /// Drags a polyline so that its first vertex follows the cursor, and Position holds the
        /// latest target for that vertex.
        /// </summary>
        public class ViewportJig : EntityJig
        {
            public JigPromptPointOptions JigOptions { get; set; }
            public Point3d Position { get; set; }

            public ViewportJig(Polyline vp) : base(vp)
            {
                JigOptions = new JigPromptPointOptions("\nSpecify insertion point of viewport or:");
                JigOptions.UserInputControls = UserInputControls.Accept3dCoordinates |
                                   UserInputControls.NoZeroResponseAccepted |
                                   UserInputControls.NoNegativeResponseAccepted;
                JigOptions.BasePoint = Point3d.Origin;
                // With a base point at the origin, the cursor shows a rubber-band line from the
                // origin while dragging.
                JigOptions.UseBasePoint = true;

                Position = vp.GetPoint3dAt(0);
            }

            protected override bool Update()
            {
                var pt = ((Polyline)Entity).GetPoint3dAt(0);
                if (pt != Position)
                {
                    // Moves the polyline by the gap between Position and its current first vertex,
                    // so repeated updates do not add up.
                    Entity.TransformBy(Matrix3d.Displacement(Position - pt));
                }

                return true;
            }

            /// <summary>
            /// A keyword or an empty answer counts as OK, so Drag can return the keyword. An
            /// unchanged point returns NoChange, a new point updates Position, and anything else
            /// cancels.
            /// </summary>
            protected override SamplerStatus Sampler(JigPrompts prompts)
            {
                var status = SamplerStatus.Cancel;
                var res = prompts.AcquirePoint(JigOptions);

                if (res.Status == PromptStatus.Keyword || res.Status == PromptStatus.None)
                    status = SamplerStatus.OK;

                if (res.Status == PromptStatus.OK)
                {
                    if (Position == res.Value)
                        return SamplerStatus.NoChange;
                    else
                    {
                        Position = res.Value;
                        status = SamplerStatus.OK;
                    }
                }
                return status;
            }
        }
    }
}
