// Stand-in for the host's API: an Ortho style as its XML file holds it.
namespace Autodesk.ProcessPower.Ortho.Config
{
    public class OrthoConfigDefinition
    {
        public OrthoConfigTheme DefaultTheme;
    }

    public class OrthoConfigTheme
    {
        public double OffsetX;
        public double OffsetY;
        public double OffsetZ;

        // Degrees about Z.
        public double Rotation;
    }
}
