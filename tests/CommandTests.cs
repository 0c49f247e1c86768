/*
 * Runs the plug-in's commands end to end through Host.Main: typed lines are fed through
 * Console.In, printed text is captured from Console.Out, and the assertions then read the Ortho
 * part's sheet definitions and the views in the active drawing. Each test gets its own copy of the
 * sample project under the temp folder, made in the constructor and deleted in Dispose, so file
 * edits stay within one test. Input can mix lines with Action delegates that run between reads,
 * which lets a test change files or a viewport in the middle of a session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.Drawings2d;
using Autodesk.ProcessPower.Ortho;
using Autodesk.ProcessPower.PlantInstance;
using Example;
using Xunit;

using app = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Tests
{
    // Runs the host on a copy of the sample project with the commands typed in, as a user would.
    public class CommandTests : IDisposable
    {
        /// <summary>
        /// Only a name at first; the folder comes into being when CreateDirectory makes the parent
        /// of the first copied file.
        /// </summary>
        private readonly string project = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public CommandTests()
        {
            var sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "project");
            foreach (var file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
            {
                // The substring keeps the leading separator, so plain concatenation yields a path
                // at the same relative place, e.g. sample\models\plant.dwg becomes
                // project\models\plant.dwg.
                var copy = project + file.Substring(sample.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
        }

        /// <summary>
        /// Recursive, so files a test added or edited go too.
        /// </summary>
        public void Dispose() => Directory.Delete(project, true);

        /// <summary>
        /// These read host state after Run has returned, so they reflect the last session's active
        /// drawing and project.
        /// </summary>
        private static Database Database => app.DocumentManager.MdiActiveDocument.Database;
        private static DwgSheetDefCollection SheetDefs => ((OrthoProject)PlantApplication.CurrentProject.ProjectParts["Ortho"]).DwgSheetDefinitions;
        /// <summary>
        /// Index 0 is the sheet definition the assertions take to belong to the drawing the session
        /// ran on.
        /// </summary>
        private static IDwgSheetDef SheetDef => SheetDefs[0];
        private static IDwgView View(string name = "V1") => Dwg2dDbx.GetSheet(Database).GetView(name);
        private static Viewport Viewport =>
            (Viewport)Database.TransactionManager.StartOpenCloseTransaction().GetObject(View().ViewportId, OpenMode.ForRead);

        private string Model(string name) => Path.Combine(project, "models", name);

        // The lines that create a view of the plant model, placed at 10,10 unless others are given.
        private object[] CreateView(string name = "V1", string type = "Top", params object[] placement) =>
            new object[] { "CreateView", Model("plant.dwg"), name, type }.Concat(placement.Length > 0 ? placement : new[] { "10,10" }).ToArray();

        private string Run(params object[] input) => RunOn("orthos/sheet1.dwg", input);

        /// <summary>
        /// Host.Main gets the project file, then the drawing to open; Console's reader and writer
        /// are replaced on every call.
        /// </summary>
        private string RunOn(string drawing, params object[] input)
        {
            var output = new StringWriter();
            Console.SetIn(new Session(input));
            Console.SetOut(output);
            Host.Main(new[] { Path.Combine(project, "project.txt"), Path.Combine(project, drawing) });
            return output.ToString();
        }

        /// <summary>
        /// Up to three decimals in the invariant culture, so 420.0 prints as 420 and 0.084 as
        /// 0.084; comparing joined strings hides differences below 0.0005.
        /// </summary>
        private static string F(params double[] values) =>
            string.Join(" ", values.Select(x => x.ToString("0.###", CultureInfo.InvariantCulture)));

        /// <summary>
        /// Splitting on n non-overlapping occurrences gives n + 1 pieces.
        /// </summary>
        private static int Count(string output, string text) => output.Split(new[] { text }, StringSplitOptions.None).Length - 1;

        // Typed lines, given as lines or arrays of them; an action among them runs when the host
        // reads past it.
        private class Session : TextReader
        {
            private readonly Queue<object> input;

            public Session(object[] input)
            {
                // Flattens one level, so CreateView's arrays sit inline with single lines; a
                // string[] also flattens, since arrays of strings are object arrays.
                this.input = new Queue<object>(input.SelectMany(x => x as object[] ?? new[] { x }));
            }

            /// <summary>
            /// Every Action at the head runs before the next line is returned, so one placed last
            /// runs only if the host reads once more; null signals the end of input.
            /// </summary>
            public override string ReadLine()
            {
                while (input.Count > 0 && input.Peek() is Action)
                    ((Action)input.Dequeue())();
                return input.Count > 0 ? (string)input.Dequeue() : null;
            }
        }

        [Fact]
        public void CreateViewRegistersAndGeneratesTheView()
        {
            // The asserted numbers agree with each other: 420 / 5000 = 0.084, 1000 * 0.084 = 84,
            // and the corner at 10,10 puts the centre at 10 + 210, 10 + 42 = 220,52.
            var output = Run(CreateView());

            Assert.Contains("View V1 (Top) scale 0.084, 420 x 84 at 220,52: viewport 4, border 5, objects 6 7 8", output);
            Assert.Single(SheetDefs);
            var viewDef = Assert.Single(SheetDef.DwgViewDefs);
            var c = viewDef.OCCenterPoint;
            Assert.Equal("Top 0.084", viewDef.ViewType + " " + F(viewDef.ViewScale));
            // The centre is the middle of a 5000 x 1000 x 3000 box that starts at the origin,
            // matching the query below.
            Assert.Equal("2500 500 1500 5000 1000 3000", F(c.X, c.Y, c.Z, viewDef.OCLength, viewDef.OCWidth, viewDef.OCHeight));
            var query = (IDwgQueryByBox)viewDef.DwgQuery;
            Assert.Equal("0 0 0 5000 1000 3000", F(query.Origin.X, query.Origin.Y, query.Origin.Z, query.XAxis.X, query.YAxis.Y, query.Height));
            // The overlay and the unloaded reference are left out; the attached one is found beside
            // plant.dwg, turned a quarter and moved to 5000,0,0.
            Assert.Equal(new[] { Model("plant.dwg"), Model("equipment.dwg") }, query.ModelFiles.Select(x => x.ModelFileName));
            Assert.Equal(new[] { false, true }, query.ModelFiles.Select(x => x.IsReferencedDwg));
            // A quarter turn about Z takes 1000,0,0 to 0,1000,0, and the move adds 5000 to X.
            var p = new Point3d(1000, 0, 0).TransformBy(query.ModelFiles[1].Xform);
            Assert.Equal("5000 1000 0", F(p.X, p.Y, p.Z));
        }

        [Fact]
        public void ViewNameInUseIsAskedAgainAndEmptyOrEscEndsCreateView()
        {
            // The second CreateView repeats V1 and is asked again, an empty line ends it, and the
            // third is cancelled at the name, so the name is asked four times.
            var output = Run(CreateView(), "CreateView", Model("plant.dwg"), "V1", "", "CreateView", Model("plant.dwg"), "*Cancel*");

            Assert.Equal(1, Count(output, "View already exists."));
            Assert.Equal(4, Count(output, "Specify view name:"));
            Assert.Single(SheetDef.DwgViewDefs);
        }

        [Fact]
        public void ViewTypesStoreTheirNameAndSizeAlongTheirDirection()
        {
            // The type is typed in lower case but stored as Back.
            Run(CreateView("V1", "back"), CreateView("V2", "SW"));

            var back = SheetDef.DwgViewDefs[0];
            // 3000 * 0.084 = 252 across the view's height.
            Assert.Equal("Back 420 252", back.ViewType + " " + F(back.Params.m_width, back.Params.m_height));
            // Seen from the south west the box spans (5000 + 1000) / √2 across and
            // (5000 + 1000 + 2 * 3000) / √6 up, which fits the paper's height.
            var sw = SheetDef.DwgViewDefs[1].Params;
            // The ratio is (6000 / √2) / (12000 / √6) = √3 / 2, so with the height at 297 the
            // width is 297 * √3 / 2.
            Assert.Equal(F(297 * Math.Sqrt(3) / 2, 297), F(sw.m_width, sw.m_height));
        }

        [Fact]
        public void ScaleOptionRescalesAndRotateOptionTurnsTheViewportAboutItsCorner()
        {
            // A scale of 0 is asked again before 0.042 is taken, hence two scale prompts.
            var output = Run(CreateView("V1", "Top", "S", "0", "0.042", "10,10"), CreateView("V2", "Top", "R", "90", "10,10"));

            Assert.Equal(2, Count(output, "Specify the scale:"));
            var scaled = SheetDef.DwgViewDefs[0];
            // 5000 * 0.042 = 210 and 1000 * 0.042 = 42.
            Assert.Equal("0.042 210 42", F(scaled.ViewScale, scaled.Params.m_width, scaled.Params.m_height));
            var center = SheetDef.DwgViewDefs[1].Params.m_centerPoint;
            // The unturned centre lies 210,42 from the corner at 10,10; a quarter turn makes that
            // -42,210, giving -32,220.
            Assert.Equal("-32 220", F(center.X, center.Y));
        }

        [Fact]
        public void StyleRotationTurnsTheExtentsAndNoStyleLeavesNoOffset()
        {
            var style = Path.Combine(project, "Default.xml");
            File.WriteAllText(style, File.ReadAllText(style).Replace("<Rotation>0<", "<Rotation>90<"));

            // The action deletes the style between the two commands, so V2 is made with no style
            // file present.
            Run(CreateView("V1"), (Action)(() => File.Delete(style)), CreateView("V2"));

            var turned = SheetDef.DwgViewDefs[0];
            var c = turned.OCCenterPoint;
            // A quarter turn about Z takes the centre 2500,500 to -500,2500 and swaps length and
            // width.
            Assert.Equal("-500 2500 1500 1000 5000 3000", F(c.X, c.Y, c.Z, turned.OCLength, turned.OCWidth, turned.OCHeight));
            // The view stores the style's 90 degrees in radians.
            Assert.Equal(F(10, 20, Math.PI / 2), F(View().Offset.X, View().Offset.Y, View().Rotation));
            Assert.Equal("0 0 0", F(View("V2").Offset.X, View("V2").Offset.Y, View("V2").Rotation));
        }

        [Fact]
        public void CreateViewOnADrawingOutsideTheOrthoPartEnds()
        {
            // A drawing from the models folder is not among the Ortho part's drawings.
            var output = RunOn("models/plant.dwg", CreateView());

            Assert.Contains("This is not an Ortho drawing.", output);
            Assert.DoesNotContain("Select model drawings", output);
        }

        [Fact]
        public void ReferencesAreFollowedTwoLevelsDownAndMissingPicksSkipped()
        {
            File.AppendAllText(Model("equipment.dwg"), "xref valves/valve.dwg 100,0,0\n");
            Directory.CreateDirectory(Model("valves"));
            File.WriteAllText(Model("valves/valve.dwg"), "box 3 0,0,0 10,10,10\n");

            // The second path names no file and is dropped from the picks.
            Run("CreateView", Model("plant.dwg") + ";" + Model("nowhere.dwg"), "V1", "Top", "10,10");

            var files = SheetDef.DwgViewDefs[0].DwgQuery.ModelFiles;
            Assert.Equal(new[] { "plant.dwg", "equipment.dwg", "valve.dwg" }, files.Select(x => Path.GetFileName(x.ModelFileName)));
            // Inserted at 100,0,0 in the equipment drawing, which is turned a quarter and moved to 5000,0,0.
            var p = Point3d.Origin.TransformBy(files[2].Xform);
            // The origin goes to 100,0,0 in the equipment drawing, the quarter turn makes that
            // 0,100,0, and the move adds 5000 to X.
            Assert.Equal("5000 100 0", F(p.X, p.Y, p.Z));
        }

        [Fact]
        public void UpdateViewRegeneratesTheViewAsItsViewportIsNow()
        {
            // The action runs when the host reads the UpdateView line, after the view has been
            // made.
            var output = Run(CreateView(), (Action)(() =>
            {
                Viewport.Width = 300;
                Viewport.CenterPoint = new Point3d(200, 100, 0);
                Viewport.CustomScale = 0.06;
                View().HiddenLineMode = 2;
            }), "UpdateView", "4");

            // The new width and centre are used while the height stays 84, and the regenerated
            // objects get new handles.
            Assert.Contains("View V1 (Top) scale 0.06, 300 x 84 at 200,100: viewport 4, border 5, objects 9 A B", output);
            Assert.Equal((short)2, app.GetSystemVariable("PLANTORTHOHIDDENLINEMODE"));
            // The offset survives the update.
            Assert.Equal(F(10, 20), F(View().Offset.X, View().Offset.Y));
        }

        [Fact]
        public void UpdateViewTakesInAReferenceAddedSinceAndClipsToTheViewBox()
        {
            var output = Run(CreateView(), (Action)(() =>
            {
                File.AppendAllText(Model("plant.dwg"), "xref extra.dwg 0,0,0\n");
                File.WriteAllText(Model("extra.dwg"), "box 1 100,100,100 200,200,200\nbox 2 9000,0,0 9100,100,100\n");
            }), "UpdateView", "4");

            // The trailing newline ends the list at C: only the box inside the 5000 x 1000 x 3000
            // view box adds an object, the one at 9000,0,0 is clipped.
            Assert.Contains("objects 9 A B C\n", output);
            Assert.Equal(3, SheetDef.DwgViewDefs[0].DwgQuery.ModelFiles.Length);
        }

        [Fact]
        public void UpdateViewAsksAgainForAnEntityThatIsNoViewAndTakesTheBorder()
        {
            // Entity 6 is a model object, not a view; picking the border, 5, then selects its
            // view.
            var output = Run(CreateView(), "UpdateView", "6", "*Cancel*", "UpdateView", "5");

            Assert.Equal(1, Count(output, "Invalid selection"));
            Assert.Contains("objects 9 A B", output);
        }

        [Fact]
        public void UpdateViewAndShowPropertiesNeedAView()
        {
            // Both commands run in one session, and each reports the missing view once.
            Assert.Equal(2, Count(Run("UpdateView", "ShowProperties"), "Drawing has no views"));
        }

        [Fact]
        public void ShowPropertiesPrintsTheClassAndTheNonEmptyProperties()
        {
            // An empty line ends the picking.
            var output = Run(CreateView(), "ShowProperties", "6", "8", "");

            Assert.Contains("\nPump\nTag = P-101\nManufacturer = Acme\n", output);
            Assert.Contains("\nVessel\nTag = V-301\nPressure = 10bar\n", output);
            Assert.DoesNotContain("Description", output);
        }

        [Fact]
        public void ShowPropertiesAsksAgainForAnEntityWithoutModelReference()
        {
            // Entity 4 is the viewport, which has no model reference, so the prompt repeats until
            // 6 is picked.
            var output = Run(CreateView(), "ShowProperties", "4", "6", "");

            Assert.Contains("Entity has no model reference", output);
            Assert.Contains("Pump", output);
        }
    }
}
