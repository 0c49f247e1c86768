// Stand-in for the host's API: the open documents, the active one and its system variables.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class Document
    {
        // System variables by name, ignoring case, with the values a drawing starts with.
        internal readonly Dictionary<string, object> Variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["TILEMODE"] = (short)1,
            ["LIMMIN"] = new Point2d(0, 0),
            ["LIMMAX"] = new Point2d(420, 297),
            ["PLANTORTHOHIDDENLINEMODE"] = (short)0,
            ["PLANTORTHOUSEMODELLAYERSTATES"] = (short)0,
        };

        internal Document(string fileName)
        {
            Database = new Database(fileName);
            Editor = new Editor(Database);
        }

        public Database Database { get; }
        public Editor Editor { get; }
    }

    public class DocumentCollection
    {
        internal readonly List<Document> Documents = new List<Document>();

        public Document MdiActiveDocument { get; private set; }

        // Opens a drawing and makes it the active one.
        public Document Open(string fileName)
        {
            MdiActiveDocument = new Document(fileName);
            Documents.Add(MdiActiveDocument);
            return MdiActiveDocument;
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        public static object GetSystemVariable(string name) => Variables(name)[name];

        // The value is converted to the type the variable holds, as the host does.
        public static void SetSystemVariable(string name, object value) =>
            Variables(name)[name] = Convert.ChangeType(value, Variables(name)[name].GetType());

        private static Dictionary<string, object> Variables(string name)
        {
            var variables = DocumentManager.MdiActiveDocument.Variables;
            if (!variables.ContainsKey(name))
                throw new ArgumentException("Unknown system variable " + name);
            return variables;
        }
    }
}
