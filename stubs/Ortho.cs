// Stand-in for the host's API: the Ortho part of a project, its sheet definitions and styles.
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Autodesk.ProcessPower.Drawings2d;
using Autodesk.ProcessPower.ProjectManager;

namespace Autodesk.ProcessPower.Ortho
{
    public class OrthoProject : Project
    {
        public const string DefaultStyleName = "Default";

        private readonly string folder;

        internal OrthoProject(Dictionary<int, string[]> rows, string folder) : base(rows)
        {
            this.folder = folder;
        }

        public DwgSheetDefCollection DwgSheetDefinitions { get; } = new DwgSheetDefCollection();

        // A style is an XML file in the project folder, named after the style.
        public string GetOrthoStyleConfigFile(string styleName) => Path.Combine(folder, styleName + ".xml");
    }

    public static class Util
    {
        public static T Deserialize<T>(string fileName)
        {
            using (var stream = File.OpenRead(fileName))
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
        }
    }
}
