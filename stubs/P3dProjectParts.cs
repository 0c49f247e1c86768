// Stand-in for the host's API: a plant project and its parts, read from the project file: `units
// metric|imperial`, `drawing Piping|Ortho <path>` and `row <id> <class> [<name>=<value> ...]`.
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.Drawings2d;
using Autodesk.ProcessPower.Ortho;
using Autodesk.ProcessPower.ProjectManager;

namespace Autodesk.ProcessPower.P3dProjectParts
{
    public class PlantProject
    {
        // Model object data by row id: the row's line, split into its fields.
        private readonly Dictionary<int, string[]> rows = new Dictionary<int, string[]>();

        internal PlantProject(string fileName)
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(fileName));
            var ortho = new OrthoProject(rows, folder);
            ProjectParts["Piping"] = new Project(rows);
            ProjectParts["Ortho"] = ortho;
            var drawingId = 0;
            Database.ReadItems(fileName, fields =>
            {
                if (fields[0] == "units")
                    IsMetric = fields[1] == "metric";
                else if (fields[0] == "drawing")
                    ProjectParts[fields[1]].Files.Add(new PnPProjectFile(++drawingId, Path.GetFullPath(Path.Combine(folder, fields[2]))));
                else if (fields[0] == "row")
                    rows[int.Parse(fields[1])] = fields;
                else
                    throw new FormatException("Unknown item " + fields[0]);
            });
            foreach (var file in ortho.Files)
                ortho.DwgSheetDefinitions.Add(new IDwgSheetDef { DwgGuid = file.Guid });
        }

        public Dictionary<string, Project> ProjectParts { get; } = new Dictionary<string, Project>();
        public bool IsMetric { get; private set; }
    }
}
