// Stand-in for the host's API: the file dialog, which prompts on the command line as the host
// does with file dialogs turned off.
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.Windows
{
    public class OpenFileDialog
    {
        [Flags]
        public enum OpenFileDialogFlags
        {
            AllowMultiple = 1,
            NoFtpSites = 2,
            DoNotTransferRemoteFiles = 4,
        }

        private readonly string title;
        private string[] fileNames;

        public OpenFileDialog(string title, string defaultName, string extension, string dialogName, OpenFileDialogFlags flags)
        {
            this.title = title;
        }

        // Paths are typed ;-separated and made full; an empty line or Esc is Cancel.
        public DialogResult ShowDialog()
        {
            var line = Editor.Prompt("\n" + title + ":");
            if (string.IsNullOrEmpty(line))
                return DialogResult.Cancel;
            fileNames = line.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => Path.GetFullPath(x.Trim())).ToArray();
            return DialogResult.OK;
        }

        public string[] GetFilenames() => fileNames;
    }
}
