// Stand-in for SolidWorks: the host program. It plays SolidWorks' part for the add-in and nothing more:
// it creates the stand-in application, opens the model files named on its command line, loads the add-in
// (ConnectToSW), shows the task pane in its window and unloads the add-in (DisconnectFromSW) on close.
using System;
using System.IO;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SolidWorksHost
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            // Like a .NET host, an exception thrown in a window's message handler is reported and the
            // window goes on (Mono's default would end the message loop).
            Application.ThreadException += (s, e) => Console.Error.WriteLine(e.Exception);
            var app = new SldWorksClass();
            foreach (string file in args)
            {
                int errors = 0, warnings = 0;
                string ext = Path.GetExtension(file).ToLowerInvariant();
                int type = ext == ".sldasm" ? (int)swDocumentTypes_e.swDocASSEMBLY : ext == ".slddrw" ? (int)swDocumentTypes_e.swDocDRAWING : (int)swDocumentTypes_e.swDocPART;
                if (app.OpenDoc6(Path.GetFullPath(file), type, 0, "", ref errors, ref warnings) == null)
                    Console.Error.WriteLine("No se pudo abrir " + file + " (error " + errors + ")");
            }

            var addin = new GarsaLor.Addin();
            if (!addin.ConnectToSW(app, 1))
            {
                Console.Error.WriteLine("ConnectToSW devolvio false.");
                return 1;
            }

            var active = app.ActiveDoc as ModelDoc2;
            var window = new Form
            {
                Text = "SolidWorks (stand-in)" + (active == null ? "" : " - " + active.GetTitle()),
                Width = 420,
                Height = 760
            };
            foreach (TaskpaneViewImpl view in app.TaskpaneViews)
            {
                if (view.GetControl() is Control control)
                {
                    control.Dock = DockStyle.Fill;
                    window.Controls.Add(control);
                }
            }
            window.FormClosed += (s, e) => addin.DisconnectFromSW();
            Application.Run(window);
            return 0;
        }
    }
}
