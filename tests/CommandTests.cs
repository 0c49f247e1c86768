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
        private readonly string project = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public CommandTests()
        {
            var sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "project");
            foreach (var file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
            {
                var copy = project + file.Substring(sample.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
        }

        public void Dispose() => Directory.Delete(project, true);

        private static Database Database => app.DocumentManager.MdiActiveDocument.Database;
        private static IDwgSheetDef SheetDef => ((OrthoProject)PlantApplication.CurrentProject.ProjectParts["Ortho"]).DwgSheetDefinitions[0];
        private static IDwgView View(string name = "V1") => Dwg2dDbx.GetSheet(Database).GetView(name);
        private static Viewport Viewport =>
            (Viewport)Database.TransactionManager.StartOpenCloseTransaction().GetObject(View().ViewportId, OpenMode.ForRead);

        private string Model(string name) => Path.Combine(project, "models", name);

        // The lines that create a view of the plant model, placed at 10,10 unless others are given.
        private object[] CreateView(string name = "V1", string type = "Top", params object[] placement) =>
            new object[] { "CreateView", Model("plant.dwg"), name, type }.Concat(placement.Length > 0 ? placement : new[] { "10,10" }).ToArray();

        private string Run(params object[] input) => RunOn("orthos/sheet1.dwg", input);

        private string RunOn(string drawing, params object[] input)
        {
            var output = new StringWriter();
            Console.SetIn(new Session(input));
            Console.SetOut(output);
            Host.Main(new[] { Path.Combine(project, "project.txt"), Path.Combine(project, drawing) });
            return output.ToString();
        }

        private static string F(params double[] values) =>
            string.Join(" ", values.Select(x => x.ToString("0.###", CultureInfo.InvariantCulture)));

        private static int Count(string output, string text) => output.Split(new[] { text }, StringSplitOptions.None).Length - 1;

        // Typed lines, given as lines or arrays of them; an action among them runs when the host
        // reads past it.
        private class Session : TextReader
        {
            private readonly Queue<object> input;

            public Session(object[] input)
            {
                this.input = new Queue<object>(input.SelectMany(x => x as object[] ?? new[] { x }));
            }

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
            var output = Run(CreateView());

            Assert.Contains("View V1 (Top) scale 0.084, 420 x 84 at 220,52: viewport 4, border 5, objects 6 7 8", output);
            var viewDef = Assert.Single(SheetDef.DwgViewDefs);
            var c = viewDef.OCCenterPoint;
            Assert.Equal("Top 0.084", viewDef.ViewType + " " + F(viewDef.ViewScale));
            Assert.Equal("2500 500 1500 5000 1000 3000", F(c.X, c.Y, c.Z, viewDef.OCLength, viewDef.OCWidth, viewDef.OCHeight));
            var query = (IDwgQueryByBox)viewDef.DwgQuery;
            Assert.Equal("0 0 0 5000 1000 3000", F(query.Origin.X, query.Origin.Y, query.Origin.Z, query.XAxis.X, query.YAxis.Y, query.Height));
            // The overlay and the unloaded reference are left out; the attached one is found beside
            // plant.dwg, turned a quarter and moved to 5000,0,0.
            Assert.Equal(new[] { Model("plant.dwg"), Model("equipment.dwg") }, query.ModelFiles.Select(x => x.ModelFileName));
            Assert.Equal(new[] { false, true }, query.ModelFiles.Select(x => x.IsReferencedDwg));
            var p = new Point3d(1000, 0, 0).TransformBy(query.ModelFiles[1].Xform);
            Assert.Equal("5000 1000 0", F(p.X, p.Y, p.Z));
        }
    }
}
