/*
 * Tests of add-in start-up and shutdown, the task pane, licensing, path copying and COM
 * registration. Connect creates an Addin, connects it to the application and takes the control of
 * the single task-pane view it adds. Tests that connect also disconnect, so later tests find no
 * leftover task pane.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GarsaLor;
using Microsoft.Win32;
using SolidWorks.Interop.sldworks;
using Xunit;

namespace AlredexTools.Tests
{
    public class StartTests
    {
        private static SWTaskpaneHost_AlredexTools Connect(SldWorksClass app, out Addin addin)
        {
            addin = new Addin();
            Assert.True(addin.ConnectToSW(app, 7));
            // Single fails unless connecting added exactly one task-pane view.
            return (SWTaskpaneHost_AlredexTools)app.TaskpaneViews.Single().GetControl();
        }

        [Fact]
        public void ConnectBuildsTheTaskPaneWithPaletteTabsAndTools()
        {
            var app = TestEnvironment.OpenApp(out _, "soporte.sldasm");
            var pane = Connect(app, out var addin);

            Assert.Same(app, pane.SwApp);
            Assert.NotNull(TestEnvironment.Find<AlredexCommandPalette>(pane));
            var tabs = TestEnvironment.Find<TabControl>(pane);
            Assert.Equal(new[] { "Herramientas", "Agente IA", "Licencia" }, tabs.TabPages.Cast<TabPage>().Select(p => p.Text));
            // The Copiar Ruta tool needs a licence and has search keywords.
            Assert.Contains(pane.Tools, t => t.Name == "Copiar Ruta" && t.RequiresLicense && t.Keywords != null);
            addin.DisconnectFromSW();
        }

        [Fact]
        public void WithoutLicenceAToolIsRefusedAndTheLicenceTabShowsTheMachineId()
        {
            var app = TestEnvironment.OpenApp(out _, "soporte.sldasm");
            var pane = Connect(app, out var addin);
            // The pane is hosted in a shown form so the refusal toast has a window, and the toast
            // is then searched for under that form.
            var form = new Form();
            form.Controls.Add(pane);
            form.Show();

            // The Copiar Ruta button is looked up among the buttons of the first tab page's first
            // control.
            var button = TestEnvironment.Find<TabControl>(pane).TabPages[0].Controls[0].Controls.OfType<Button>().First(b => b.Text.Contains("Copiar Ruta"));
            button.PerformClick();

            var toast = TestEnvironment.Find<AlredexToast>(form);
            Assert.NotNull(toast);
            Assert.Equal(SWTaskpaneHost_AlredexTools.LicenseRequiredMessage, toast.Text);
            // The refused tool must not open its confirmation dialog.
            Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f is FormCopiarRutaConfirm);
            var licencePage = TestEnvironment.Find<TabControl>(pane).TabPages.Cast<TabPage>().Single(p => p.Text == "Licencia");
            Assert.Contains(licencePage.Controls.OfType<TextBox>(), t => t.Text == LicenseManager.MachineId);
            form.Dispose();
            addin.DisconnectFromSW();
        }

        [Fact]
        public void ALicenceFileCannotBeForged()
        {
            // The licence folder is created so the test runs on a fresh data folder.
            Directory.CreateDirectory(Path.GetDirectoryName(LicenseManager.LicenseFilePath));
            // A licence for this machine with a made-up signature; the refusal reason must mention
            // the signature.
            string forged = "{\"machineId\":\"" + LicenseManager.MachineId + "\",\"licensee\":\"x\",\"signature\":\"" + Convert.ToBase64String(new byte[256]) + "\"}";
            Assert.False(LicenseManager.Verify(forged, out string reason));
            Assert.Contains("firma", reason);
            // The same licence with another machine id is refused with a reason naming another
            // computer.
            Assert.False(LicenseManager.Verify(forged.Replace(LicenseManager.MachineId, "0000-0000-0000-0000"), out reason));
            Assert.Contains("otro equipo", reason);
            // Text that is not JSON returns false.
            Assert.False(LicenseManager.Verify("not json", out _));
        }

        [Fact]
        public void CopyPathsGivesTheAssemblyAndItsComponents()
        {
            var app = TestEnvironment.OpenApp(out string folder, "soporte.sldasm");
            var model = (ModelDoc2)app.ActiveDoc;

            // Without components, only the assembly's own path is returned.
            Assert.Equal(new[] { Path.Combine(folder, "soporte.sldasm") }, SWTaskpaneHost_AlredexTools.GetModelPaths(model, false));
            var all = SWTaskpaneHost_AlredexTools.GetModelPaths(model, true);
            Assert.Contains(Path.Combine(folder, "chapa.sldprt"), all);
            Assert.Contains(Path.Combine(folder, "eje.sldprt"), all);
            Assert.Contains(Path.Combine(folder, "grupo_eje.sldasm"), all);

            using (var dialog = new FormCopiarRutaConfirm(include => SWTaskpaneHost_AlredexTools.GetModelPaths(model, include), true))
            {
                // The dialog starts with components off, so it shows a single path.
                Assert.Equal(1, dialog.SelectedRoutesText.Split('\n').Length);
                var toggle = TestEnvironment.Find<AlredexToggleChip>(dialog);
                toggle.Checked = true;
                // With components on, there are five paths.
                Assert.Equal(5, dialog.SelectedRoutesText.Split(new[] { Environment.NewLine }, StringSplitOptions.None).Length);
            }
        }

        [Fact]
        public void RegisterAndUnregisterWriteAndRemoveTheAddinKeys()
        {
            // The add-in key lives under LocalMachine and the start-up key under CurrentUser, both
            // named by the Addin type's GUID.
            string addInKey = @"SOFTWARE\SolidWorks\AddIns\{" + typeof(Addin).GUID + "}";
            string startupKey = @"Software\SolidWorks\AddInsStartup\{" + typeof(Addin).GUID + "}";

            Addin.RegisterFunction(typeof(Addin));
            using (var key = Registry.LocalMachine.OpenSubKey(addInKey))
            {
                Assert.Equal("AlredexTools", key.GetValue("Title"));
                // The default value of each key is 1.
                Assert.Equal(1, key.GetValue(null));
            }
            using (var key = Registry.CurrentUser.OpenSubKey(startupKey))
                Assert.Equal(1, key.GetValue(null));

            Addin.UnregisterFunction(typeof(Addin));
            // Unregistering deletes both keys.
            Assert.Null(Registry.LocalMachine.OpenSubKey(addInKey));
            Assert.Null(Registry.CurrentUser.OpenSubKey(startupKey));
        }

        [Fact]
        public void DisconnectLeavesNothingBehind()
        {
            var app = TestEnvironment.OpenApp(out _, "eje.sldprt");
            var pane = Connect(app, out var addin);

            // Disconnecting removes the task-pane view and disposes the pane.
            Assert.True(addin.DisconnectFromSW());
            Assert.Empty(app.TaskpaneViews);
            Assert.True(pane.IsDisposed);
            // A second disconnect still returns true.
            Assert.True(addin.DisconnectFromSW());
        }
    }
}
