/*
 * Plugs a task pane into SolidWorks as a COM add-in. Registration writes the registry keys that
 * let SolidWorks find and start the add-in, and unregistration deletes them. At startup SolidWorks
 * calls ConnectToSW with its application object and a cookie. ConnectToSW checks startup trust,
 * stores both values, tries licence activation and builds the task pane, handing the hosted
 * control the application and the licence state. DisconnectFromSW deletes the pane and releases
 * the COM references taken at connect.
 */
using System;
using System.IO;
using System.Resources;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace GarsaLor
{
    [Guid("A1F47E11-3E44-4C5C-83C1-52951F10D157")]
    [ComVisible(true)]
    [SolidWorksTools.SwAddin(
        Description = "AlredexTools Plugin",
        Title = "AlredexTools",
        LoadAtStartup = true
    )]
    public class Addin : SolidWorks.Interop.swpublished.SwAddin
    {
        private SldWorks swApp;
        private int addinID;
        private ICommandManager cmdMgr;
        private string[] icons;
        private TaskpaneView taskpaneView;
        private SWTaskpaneHost_AlredexTools taskpaneControl;

        public Addin() { }

        public bool ConnectToSW(object ThisSW, int Cookie)
        {
            // Returning false here happens before any field is set, so the host does not load the
            // add-in and a later DisconnectFromSW only finds null fields.
            if (!SecurityRuntime.EnsureStartupTrusted()) return false;

            swApp = (SldWorks)ThisSW;
            addinID = Cookie;
            // Needs addinID already assigned, because callbacks are registered under that same
            // cookie.
            swApp.SetAddinCallbackInfo(0, this, addinID);
            cmdMgr = swApp.GetCommandManager(addinID);

            // Activacion por soft-lock explicita al conectar el add-in.
            try
            {
                // Any exception is reported and swallowed, so a failed activation still lets the
                // task pane be built and the add-in connect.
                LicenseManager.EnsureLicense(swApp, false);
            }
            catch (Exception ex)
            {
                PluginTelemetry.ReportException(ex, "Addin", "ConnectToSW");
            }

            // An InvalidOperationException thrown here is not caught, so it leaves ConnectToSW
            // instead of returning false.
            SetupTaskpane();
            return true;
        }

        public bool DisconnectFromSW()
        {
            if (taskpaneView != null)
            {
                // The view is deleted before its wrapper is released; the fields are then nulled
                // so a second call skips both blocks.
                taskpaneView.DeleteView();
                if (Marshal.IsComObject(taskpaneView)) Marshal.ReleaseComObject(taskpaneView);
                taskpaneView = null;
            }
            if (cmdMgr != null)
            {
                if (Marshal.IsComObject(cmdMgr)) Marshal.ReleaseComObject(cmdMgr);
                cmdMgr = null;
            }
            swApp = null;
            return true;
        }

        private void SetupTaskpane()
        {
            string addinFolder = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            string[] candidateIcons16 = new[]
            {
                System.IO.Path.Combine(addinFolder, "yibtools_16x16.ico"),
                System.IO.Path.Combine(addinFolder, "yibtools_24x24.ico"),
                System.IO.Path.Combine(addinFolder, "yibtools_32x32.ico"),
                System.IO.Path.Combine(addinFolder, "yibtools_48x48.ico"),
                System.IO.Path.Combine(addinFolder, "yibtools_64x64.ico"),
                System.IO.Path.Combine(addinFolder, "yibtools_128x128.ico")
            };

            string[] candidateIcons20 = new[]
            {
                System.IO.Path.Combine(addinFolder, "AlredexTools_20x20.png"),
                System.IO.Path.Combine(addinFolder, "AlredexTools_32x32.png"),
                System.IO.Path.Combine(addinFolder, "AlredexTools_40x40.png"),
                System.IO.Path.Combine(addinFolder, "AlredexTools_64x64.png"),
                System.IO.Path.Combine(addinFolder, "AlredexTools_96x96.png"),
                System.IO.Path.Combine(addinFolder, "AlredexTools_128x128.png")
            };

            string[] candidateIconsDesigner = new[]
            {
                System.IO.Path.Combine(addinFolder, "AlredexToolsIcon.ico"),
                System.IO.Path.Combine(addinFolder, "AlredexToolsIcon.ico"),
                System.IO.Path.Combine(addinFolder, "AlredexToolsIcon.ico"),
                System.IO.Path.Combine(addinFolder, "AlredexToolsIcon.ico"),
                System.IO.Path.Combine(addinFolder, "AlredexToolsIcon.ico"),
                System.IO.Path.Combine(addinFolder, "AlredexToolsIcon.ico")
            };

            // Each attempt yields null when a file in its set is missing or the host call throws,
            // so the next set is tried; for example, with the 16x16 icon missing but every PNG
            // present, the PNG set is used.
            taskpaneView =
                TryCreateTaskpaneView(candidateIcons16) ??
                TryCreateTaskpaneView(candidateIcons20) ??
                TryCreateTaskpaneView(candidateIconsDesigner);

            if (taskpaneView == null)
                throw new InvalidOperationException("No se pudo crear el taskpane por iconos no validos o faltantes.");

            // Uses the same order and file-existence test as the creation chain above.
            icons = (AreIconFilesValid(candidateIcons16) ? candidateIcons16 : (AreIconFilesValid(candidateIcons20) ? candidateIcons20 : candidateIconsDesigner));

            // The host instantiates the control from its type name, and GetControl hands back that
            // instance; the null check covers a control that was not created.
            taskpaneView.AddControl(typeof(SWTaskpaneHost_AlredexTools).FullName, string.Empty);
            taskpaneControl = (SWTaskpaneHost_AlredexTools)taskpaneView.GetControl();
            if (taskpaneControl != null)
            {
                // The application is set before the licence state is applied, so the control
                // already has it.
                taskpaneControl.SwApp = swApp;
                LicenseManager.ApplyLicenseToTaskpane(taskpaneControl);
            }
        }

        [ComRegisterFunction]
        public static void RegisterFunction(Type t)
        {
            // Register under HKLM (add-in entry) and HKCU (load at startup).
            var attr = (SolidWorksTools.SwAddinAttribute)Attribute
                .GetCustomAttribute(t, typeof(SolidWorksTools.SwAddinAttribute));

            // The tripled braces produce literal braces around the GUID, giving a key ending in
            // {A1F47E11-3E44-4C5C-83C1-52951F10D157}.
            string addInKey  = string.Format(
                @"SOFTWARE\SolidWorks\AddIns\{{{0}}}", t.GUID);
            string startupKey = string.Format(
                @"Software\SolidWorks\AddInsStartup\{{{0}}}", t.GUID);

            using (var hklm = Registry.LocalMachine.CreateSubKey(addInKey))
            {
                // t must carry SwAddinAttribute, otherwise attr is null and these calls throw. The
                // default value 1 is set under the add-in key.
                hklm.SetValue(null, 1);
                hklm.SetValue("Description", attr.Description);
                hklm.SetValue("Title",       attr.Title);
            }

            using (var hkcu = Registry.CurrentUser.CreateSubKey(startupKey))
            {
                // The bool is stored as a DWord, so true becomes 1 and false 0.
                hkcu.SetValue(null, attr.LoadAtStartup, RegistryValueKind.DWord);
            }
        }

        [ComUnregisterFunction]
        public static void UnregisterFunction(Type t)
        {
            string addInKey   = string.Format(
                @"SOFTWARE\SolidWorks\AddIns\{{{0}}}", t.GUID);
            string startupKey = string.Format(
                @"Software\SolidWorks\AddInsStartup\{{{0}}}", t.GUID);

            try
            {
                // Missing keys are not treated as errors; any other exception is swallowed, so
                // unregistration never fails, although a throw on the first delete skips the
                // second.
                Registry.LocalMachine.DeleteSubKey(addInKey,   false);
                Registry.CurrentUser.DeleteSubKey(startupKey, false);
            }
            catch { }
        }

        // ── Helpers ────────────────────────────────────────────────────────

        internal static bool AreIconFilesValid(string[] files)
        {
            // A null or empty list counts as invalid, and one blank or nonexistent path rejects
            // the whole set.
            if (files == null || files.Length == 0)
                return false;

            foreach (string file in files)
            {
                if (string.IsNullOrWhiteSpace(file) || !System.IO.File.Exists(file))
                    return false;
            }

            return true;
        }

        private TaskpaneView TryCreateTaskpaneView(string[] files)
        {
            if (!AreIconFilesValid(files))
                return null;

            try
            {
                // Any exception from the host becomes null, which lets the caller's ?? chain fall
                // through to the next icon set.
                return (TaskpaneView)swApp.CreateTaskpaneView3(files, "AlredexTools");
            }
            catch
            {
                return null;
            }
        }

    }
}
