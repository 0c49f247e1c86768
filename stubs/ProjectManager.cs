// Stand-in for the host's API: a project part and the drawings it holds.
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.ProcessPower.DataLinks;

namespace Autodesk.ProcessPower.ProjectManager
{
    public class PnPProjectFile
    {
        internal PnPProjectFile(int id, string fileName)
        {
            Id = id;
            FileName = fileName;
        }

        internal int Id { get; }
        internal string FileName { get; }
        public string Guid { get; } = System.Guid.NewGuid().ToString();
    }

    public class Project
    {
        internal readonly List<PnPProjectFile> Files = new List<PnPProjectFile>();

        internal Project(Dictionary<int, string[]> rows)
        {
            DataLinksManager = new DataLinksManager(this, rows);
        }

        public DataLinksManager DataLinksManager { get; }

        public object FindProjectItem(string guid) =>
            Files.Find(f => string.Equals(f.Guid, guid, StringComparison.OrdinalIgnoreCase));

        public PnPProjectFile GetDwgByLocalResolvedPath(string fileName) =>
            Files.Find(f => string.Equals(f.FileName, Path.GetFullPath(fileName), StringComparison.OrdinalIgnoreCase));

        // The stand-in's drawings are local files, so there is no workspace copy to fetch.
        public void ResolvedWorkspaceFiles(PnPProjectFile[] files)
        {
        }
    }
}
