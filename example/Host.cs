// The host's part: loads the project and opens the drawing that the arguments name, collects the
// plug-in's commands as the host does when it loads a plug-in, and runs what is typed at Command:.
using System;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.ProcessPower.PlantInstance;

using app = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Example
{
    public static class Host
    {
        public static void Main(string[] args)
        {
            PlantApplication.LoadProject(args[0]);
            var ed = app.DocumentManager.Open(args[1]).Editor;
            var commands = typeof(OrthoViewSample.Program).Assembly.GetTypes()
                .SelectMany(t => t.GetMethods())
                .Where(m => m.GetCustomAttribute<CommandMethodAttribute>() != null)
                .ToDictionary(m => m.GetCustomAttribute<CommandMethodAttribute>().GlobalName, StringComparer.OrdinalIgnoreCase);

            // End of input ends the session.
            while (true)
            {
                var res = ed.GetString("\nCommand:");
                if (res.Status != PromptStatus.OK)
                    return;

                if (commands.TryGetValue(res.StringResult, out var command))
                    command.Invoke(null, null);
                else if (res.StringResult != "")
                    ed.WriteMessage("\nUnknown command \"" + res.StringResult.ToUpperInvariant() + "\".");
            }
        }
    }
}
