// Stand-in for SMath Studio's viewer (SMath.Viewer.dll), a host program that is not rebuilt here.
// It holds only the two constructors that Runner's Init.Start calls: the window names the worksheets' assembly.
using System.Reflection;
using System.Windows.Forms;

namespace SMath.Viewer
{
    public class Worksheets
    {
        internal static Assembly Assembly;

        public Worksheets(Assembly assembly)
        {
            Assembly = assembly;
        }
    }

    public class Viewer : Form
    {
        public Viewer(string file, bool option1, bool option2, string arguments)
        {
            Text = "SMath Viewer: " + Worksheets.Assembly.GetName().Name;
        }
    }
}
