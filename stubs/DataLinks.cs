// Stand-in for the host's API: a project part's links from drawings and entities to project data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.ProjectManager;

namespace Autodesk.ProcessPower.DataLinks
{
    public class DataLinksManager
    {
        private readonly Project part;
        private readonly Dictionary<int, string[]> rows;

        internal DataLinksManager(Project part, Dictionary<int, string[]> rows)
        {
            this.part = part;
            this.rows = rows;
        }

        public int GetDrawingId(Database db)
        {
            var file = part.GetDwgByLocalResolvedPath(db.Filename);
            if (file is null)
                throw new ArgumentException(Path.GetFileName(db.Filename) + " is not a drawing of this project part.");
            return file.Id;
        }

        public string GetDrawingGuid(int drawingId) => part.Files.First(f => f.Id == drawingId).Guid;

        public string GetObjectClassname(int rowId) => Row(rowId)[2];

        // The stand-in keeps no hidden properties, so the flag changes nothing.
        public List<KeyValuePair<string, string>> GetAllProperties(int rowId, bool flag) => Row(rowId).Skip(3)
            .Select(x => x.Split(new[] { '=' }, 2))
            .Select(x => new KeyValuePair<string, string>(x[0], x.Length > 1 ? x[1] : ""))
            .ToList();

        private string[] Row(int rowId) =>
            rows.TryGetValue(rowId, out var row) ? row : throw new KeyNotFoundException($"Row {rowId} is not in the project.");
    }
}
