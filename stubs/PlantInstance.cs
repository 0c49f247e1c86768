// Stand-in for the host's API: the running plant application and its current project.
using Autodesk.ProcessPower.P3dProjectParts;

namespace Autodesk.ProcessPower.PlantInstance
{
    public static class PlantApplication
    {
        public static PlantProject CurrentProject { get; private set; }

        public static void LoadProject(string fileName)
        {
            CurrentProject = new PlantProject(fileName);
        }
    }
}
