using System;
using System.IO;
using System.Windows.Forms;

namespace RallanexAddon
{
    internal static class Program
    {
        /// <summary>
        /// RallanexAddon.exe [program [part.stl]]: opens the main window with that program loaded
        /// and simulated, and that STL file as the part.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            MainForm form = new MainForm();
            if (args.Length > 1)
            {
                form.PartFile = args[1];
            }
            if (args.Length > 0)
            {
                form.ProgramText.Text = File.ReadAllText(args[0]);
                form.Shown += (sender, e) => form.Simulate();
            }
            Application.Run(form);
        }
    }
}
