/*
 * xUnit tests that drive FormMetadataEditor against SolidWorks on a copy of the test models and
 * check both its in-memory rows and what ends up written to disk. Most tests follow one sequence:
 * LoadFolder fills the rows, Replace stages a bulk edit, and Save writes it; Save only has rows to
 * act on after a load. Results on disk are read back through ReadProperty, which opens the file in
 * its own SldWorksClass instance, independent of the form's.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GarsaLor;
using SolidWorks.Interop.sldworks;
using Xunit;

namespace AlredexTools.Tests
{
    public class MetadataEditorTests
    {
        /// <summary>
        /// Selects folder mode and sets the path before calling CargarComponentes, then treats
        /// _btnCargar turning enabled again as the sign that loading has finished.
        /// </summary>
        private static FormMetadataEditor LoadFolder(SldWorksClass app, string folder)
        {
            var form = new FormMetadataEditor(app);
            form.Show();
            Ui.Get<RadioButton>(form, "_radioFolder").Checked = true;
            Ui.Get<TextBox>(form, "_txtFolder").Text = folder;
            Ui.Call(form, "CargarComponentes");
            Ui.PumpUntil(() => Ui.Get<Button>(form, "_btnCargar").Enabled);
            return form;
        }

        /// <summary>
        /// Returns the resolved value from Get2; the other out value is discarded.
        /// </summary>
        private static string ReadProperty(string file, string name)
        {
            var app = new SldWorksClass();
            int e = 0, w = 0;
            var doc = app.OpenDoc6(file, 0, 0, "", ref e, ref w);
            doc.Extension.get_CustomPropertyManager("").Get2(name, out _, out string resolved);
            return resolved;
        }

        /// <summary>
        /// The field index picks the column; the tests use 0 for Part Number and 3 for Revision.
        /// The expected values show that only the first match is replaced: with find "0" and
        /// replace "9", EJE-001 becomes EJE-901, not EJE-991.
        /// </summary>
        private static void Replace(FormMetadataEditor form, int field, string find, string replace, bool onlyEmpty)
        {
            Ui.Get<ComboBox>(form, "_cbReplaceField").SelectedIndex = field;
            Ui.Get<TextBox>(form, "_txtBuscar").Text = find;
            Ui.Get<TextBox>(form, "_txtReemplazar").Text = replace;
            Ui.Get<CheckBox>(form, "_chkSoloVacios").Checked = onlyEmpty;
            Ui.Click(form, "BtnApplyReplace_Click");
        }

        /// <summary>
        /// Waits on the same _btnCargar signal as LoadFolder, so the assertions that follow see the
        /// finished save.
        /// </summary>
        private static void Save(FormMetadataEditor form)
        {
            Ui.Click(form, "BtnSave_Click");
            Ui.PumpUntil(() => Ui.Get<Button>(form, "_btnCargar").Enabled);
        }

        [Fact]
        public void LoadsTheFilesOfAFolder()
        {
            var app = new SldWorksClass();
            string folder = TestEnvironment.CopyModels();
            using (var form = LoadFolder(app, folder))
            {
                // Rows are expected in file-name order without extensions, so rows[1] is eje and
                // rows[5] is the soporte assembly.
                var rows = Ui.Get<System.Collections.Generic.List<MetaRow>>(form, "_rows");
                Assert.Equal(new[] { "chapa", "eje", "escuadra", "grupo_eje", "rodamiento", "soporte" }, rows.Select(r => r.FileName));
                var eje = rows[1];
                Assert.Equal("EJE-001", eje.PartNumber);
                Assert.Equal("Eje 200 mm", eje.Description);
                Assert.Equal("AISI 304", eje.Material);
                Assert.Equal("A", eje.Revision);
                Assert.Equal("Ensamblaje", rows[5].Tipo);
                // The scan closes what it opened.
                Assert.Empty((object[])app.GetDocuments());
            }
        }

        [Fact]
        public void ABulkReplaceIsSavedToTheClosedFilesWithALog()
        {
            var app = new SldWorksClass();
            string folder = TestEnvironment.CopyModels();
            using (var form = LoadFolder(app, folder))
            {
                Replace(form, 0, "0", "9", false);
                Save(form);
            }
            // These reads run after the form is disposed, so they check the saved files rather
            // than the form's rows.
            Assert.Equal("EJE-901", ReadProperty(Path.Combine(folder, "eje.sldprt"), "Part Number"));
            Assert.Equal("CH-910", ReadProperty(Path.Combine(folder, "chapa.sldprt"), "Part Number"));
            Assert.Equal("SOP-190", ReadProperty(Path.Combine(folder, "soporte.sldasm"), "Part Number"));
            // Single requires exactly one log file; each change is logged as the old value, an
            // arrow and the new value.
            string log = Directory.GetFiles(folder, "AlredexTools_Metadata_*.log").Single();
            Assert.Contains("EJE-001  →  EJE-901", File.ReadAllText(log));
        }

        [Fact]
        public void AFileThatCannotBeSavedStaysPending()
        {
            var app = new SldWorksClass();
            string folder = TestEnvironment.CopyModels();
            using (var form = LoadFolder(app, folder))
            {
                // The FileStream opened below lets the editor read eje but not write it, so that
                // one save fails.
                Replace(form, 0, "0", "9", false);
                // Another program holds eje open for reading while the editor saves.
                using (new FileStream(Path.Combine(folder, "eje.sldprt"), FileMode.Open, FileAccess.Read, FileShare.Read))
                    Save(form);
                // The failed row keeps EJE-001 as its original value, so it still differs from the
                // edited value and remains pending.
                Assert.StartsWith("⚠  5 OK · 1 error", Ui.Get<Label>(form, "_lblStatus").Text);
                var eje = Ui.Get<System.Collections.Generic.List<MetaRow>>(form, "_rows").Single(r => r.FileName == "eje");
                Assert.Equal("EJE-001", eje.OrigPartNumber);
            }
        }

        [Fact]
        public void FillEmptyOnlyLeavesFilledValues()
        {
            var app = new SldWorksClass();
            string folder = TestEnvironment.CopyModels();
            using (var form = LoadFolder(app, folder))
            {
                // An empty search with onlyEmpty set fills only blank Revision values; eje keeps A
                // and soporte keeps B, while chapa receives R1.
                Replace(form, 3, "", "R1", true);
                Save(form);
            }
            Assert.Equal("A", ReadProperty(Path.Combine(folder, "eje.sldprt"), "Revision"));
            Assert.Equal("B", ReadProperty(Path.Combine(folder, "soporte.sldasm"), "Revision"));
            Assert.Equal("R1", ReadProperty(Path.Combine(folder, "chapa.sldprt"), "Revision"));
        }

        [Fact]
        public void ANewPartNumberIsReadBackAfterSaving()
        {
            var app = new SldWorksClass();
            string folder = TestEnvironment.CopyModels();
            string rodamiento = Path.Combine(folder, "rodamiento.sldprt");
            // Renaming the property in the file's text leaves rodamiento without a Part Number, so
            // the replace below must create the property.
            File.WriteAllText(rodamiento, File.ReadAllText(rodamiento).Replace("\"Part Number\"", "\"Notes\""));
            using (var form = LoadFolder(app, folder))
            {
                Replace(form, 0, "", "PN-NUEVO", true);
                Save(form);
            }
            // A second load shows the newly created property is read back from the saved file.
            using (var form = LoadFolder(app, folder))
                Assert.Equal("PN-NUEVO", Ui.Get<System.Collections.Generic.List<MetaRow>>(form, "_rows").Single(r => r.FileName == "rodamiento").PartNumber);
        }

        [Fact]
        public void LoadsTheComponentsOfTheActiveAssembly()
        {
            // The form is never switched to folder mode, so it loads the components of
            // soporte.sldasm, which is open in the app. Child components carry the "└─ " prefix
            // and Level 1, and every row stays open.
            var app = TestEnvironment.OpenApp(out _, "soporte.sldasm");
            using (var form = new FormMetadataEditor(app))
            {
                form.Show();
                Ui.Call(form, "CargarComponentes");
                Ui.PumpUntil(() => Ui.Get<Button>(form, "_btnCargar").Enabled);
                var rows = Ui.Get<System.Collections.Generic.List<MetaRow>>(form, "_rows");
                Assert.Equal(new[] { "chapa", "grupo_eje", "└─ eje", "└─ rodamiento" }, rows.Select(r => r.FileName));
                Assert.Equal(1, rows[2].Level);
                Assert.All(rows, r => Assert.True(r.IsOpen));
                Assert.Equal("CH-010", rows[0].PartNumber);
            }
        }
    }
}
