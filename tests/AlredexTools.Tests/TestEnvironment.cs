using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;

namespace AlredexTools.Tests
{
    /// <summary>
    /// Every test runs with its own data folder (settings, licence, logs) and on copies of the sample
    /// models, so nothing outside a temporary folder is written.
    /// </summary>
    internal static class TestEnvironment
    {
        static TestEnvironment()
        {
            Root = Path.Combine(Path.GetTempPath(), "alredex-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("LOCALAPPDATA", Path.Combine(Root, "data"));
            // As a .NET host does, an exception thrown while a window paints is reported and the window
            // goes on; Mono's default is to end the message loop. (Mono's DataGridView throws while
            // painting a cell whose style has no font.)
            Application.ThreadException += (s, e) => Console.Error.WriteLine(e.Exception.Message);
        }

        public static string Root { get; }

        public static string RepoRoot
        {
            get
            {
                var dir = new DirectoryInfo(Path.GetDirectoryName(typeof(TestEnvironment).Assembly.Location));
                while (dir != null && !File.Exists(Path.Combine(dir.FullName, "AlredexTools.sln"))) dir = dir.Parent;
                return dir?.FullName ?? throw new InvalidOperationException("AlredexTools.sln not found");
            }
        }

        /// <summary>A fresh copy of stubs/models in its own folder.</summary>
        public static string CopyModels()
        {
            string target = Path.Combine(Root, "models-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(Path.Combine(RepoRoot, "stubs", "models")))
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
            return target;
        }

        /// <summary>A stand-in application with the given sample models open, the last one active.</summary>
        public static SldWorksClass OpenApp(out string folder, params string[] models)
        {
            folder = CopyModels();
            var app = new SldWorksClass();
            foreach (string model in models)
            {
                int errors = 0, warnings = 0;
                if (app.OpenDoc6(Path.Combine(folder, model), 0, 0, "", ref errors, ref warnings) == null)
                    throw new InvalidOperationException("cannot open " + model);
            }
            return app;
        }

        public static T Find<T>(Control root) where T : Control =>
            root.Controls.OfType<T>().FirstOrDefault() ?? root.Controls.Cast<Control>().Select(Find<T>).FirstOrDefault(c => c != null);
    }
}
