/*
 * Drives the bill-of-materials form against an opened test assembly and checks three things: the
 * rows each BOM type produces, that an edited part number is written back to the part file, and
 * the export files. Each test opens the model through TestEnvironment, shows the form, and reaches
 * its controls, fields and handlers by name through Ui. Extract is the shared path. It sets the
 * BOM type, starts extraction and pumps messages until the form's `_computing` flag clears.
 * Grouping and hidden-suppressed settings stay on the form between extractions and shape the next
 * run.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using GarsaLor;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using Xunit;

namespace AlredexTools.Tests
{
    public class BomTests
    {
        /// <summary>
        /// As the asserted rows show, the tests use index 0 for top level, 1 for flat, 2 for
        /// indented and 3 for parts only. `_rows` is read only after `_computing` drops, so the
        /// list belongs to the finished run.
        /// </summary>
        private static List<BomRow> Extract(FormBOM form, int type)
        {
            Ui.Get<ComboBox>(form, "_cbBomType").SelectedIndex = type;
            Ui.Call(form, "RunExtraction");
            Ui.PumpUntil(() => !Ui.Get<bool>(form, "_computing"));
            return Ui.Get<List<BomRow>>(form, "_rows");
        }

        /// <summary>
        /// Shows the form so its load work runs; callers dispose it through using.
        /// </summary>
        private static FormBOM Open(SldWorksClass app)
        {
            var form = new FormBOM(app);
            form.Show();
            return form;
        }

        [Fact]
        public void EachBomTypeListsItsComponentsWithQuantitiesAndLevels()
        {
            var app = TestEnvironment.OpenApp(out _, "soporte.sldasm");
            using (var form = Open(app))
            {
                var top = Extract(form, 0);
                // Only top-level components appear here. The flat run below adds EJE-001 and
                // ROD-6004 after them.
                Assert.Equal(new[] { "CH-010:2", "GR-200:1" }, top.Select(r => r.PartNumber + ":" + r.Quantity));
                Assert.True(top[0].IsSheetMetal && top[0].IsSheetMetalBent);
                Assert.Equal("2 mm", top[0].Thickness);

                var flat = Extract(form, 1);
                Assert.Equal(new[] { "CH-010:2", "GR-200:1", "EJE-001:1", "ROD-6004:2" }, flat.Select(r => r.PartNumber + ":" + r.Quantity));

                // Children of item 3 are numbered 3.1 to 3.3 at level 1, while top items stay at
                // level 0.
                var indented = Extract(form, 2);
                Assert.Equal(new[] { "1", "2", "3", "3.1", "3.2", "3.3" }, indented.Select(r => r.ItemNumber));
                Assert.Equal(new[] { 0, 0, 0, 1, 1, 1 }, indented.Select(r => r.Level));

                // The indented view turns grouping off; the user turns it back on.
                Assert.False(Ui.Get<CheckBox>(form, "_chkGroup").Checked);
                // Grouping is switched back on before the parts-only run. That list drops GR-200
                // and keeps the three part numbers with their counts.
                Ui.Get<CheckBox>(form, "_chkGroup").Checked = true;
                var parts = Extract(form, 3);
                Assert.Equal(new[] { "CH-010:2", "EJE-001:1", "ROD-6004:2" }, parts.Select(r => r.PartNumber + ":" + r.Quantity));

                // Clearing the hide box raises ROD-6004 from 2 to 3, so one suppressed instance is
                // counted only when suppressed items are shown.
                Ui.Get<CheckBox>(form, "_chkHideSuppressed").Checked = false;
                Assert.Equal(3, Extract(form, 3).Single(r => r.PartNumber == "ROD-6004").Quantity);
            }
        }

        [Fact]
        public void AnEditIsWrittenBackToTheModel()
        {
            var app = TestEnvironment.OpenApp(out string folder, "soporte.sldasm");
            using (var form = Open(app))
            {
                // The EJE-001 row is found by the part number in column 1 of the parts-only grid.
                // Editing that cell is what the save handler later writes.
                Extract(form, 3);
                var grid = Ui.Get<DataGridView>(form, "_grid");
                int row = grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[1].Value == "EJE-001").Index;
                grid.Rows[row].Cells[1].Value = "EJE-777";
                // The Yes answer is queued before the click because the save handler asks for
                // confirmation before writing.
                Ui.AnswerNextDialog("MessageBox", DialogResult.Yes);
                Ui.Click(form, "BtnSave_Click");

                // Single() requires exactly one save log, and it must record the old and new part
                // number.
                var log = Directory.GetFiles(Path.Combine(AlredexSettings.DataFolder, "logs"), "bom-save-*.log").Single();
                Assert.Contains("PN: 'EJE-001' -> 'EJE-777'", File.ReadAllText(log));
            }
            // As the toast says, the user saves the changed part from SolidWorks.
            var eje = ((object[])app.GetDocuments()).Cast<ModelDoc2>().Single(d => d.GetTitle() == "eje.sldprt");
            // The form changes the part in memory only. Saving it here and reopening it from disk
            // through a new SldWorksClass proves the property reached the file.
            int e = 0, w = 0;
            eje.Save3(1, ref e, ref w);

            var reopened = new SldWorksClass().OpenDoc6(Path.Combine(folder, "eje.sldprt"), 1, 0, "", ref e, ref w);
            reopened.Extension.get_CustomPropertyManager("Default").Get2("Part Number", out string value, out _);
            Assert.Equal("EJE-777", value);
        }

        [Fact]
        public void ExportsEveryFormat()
        {
            var app = TestEnvironment.OpenApp(out string folder, "soporte.sldasm");
            using (var form = Open(app))
            {
                Extract(form, 1);
                // The column chooser is answered with Revision ticked, and the grid must then show
                // that column, which the exports below carry.
                Ui.AnswerNextDialog("ColumnSelectorDialog", DialogResult.OK, dialog =>
                {
                    var list = TestEnvironment.Find<CheckedListBox>(dialog);
                    list.SetItemChecked(list.Items.IndexOf("Revision"), true);
                });
                Ui.Click(form, "BtnColumns_Click");
                Assert.Contains(Ui.Get<DataGridView>(form, "_grid").Columns.Cast<DataGridViewColumn>(), c => c.HeaderText == "Revision");

                string csv = Path.Combine(folder, "bom.csv"), tsv = Path.Combine(folder, "bom.tsv"), html = Path.Combine(folder, "bom.html"),
                    json = Path.Combine(folder, "bom.json"), xml = Path.Combine(folder, "bom.xml");
                Ui.Call(form, "ExportDelimited", csv, ';');
                Ui.Call(form, "ExportDelimited", tsv, '\t');
                Ui.Call(form, "ExportHtml", html);
                Ui.Call(form, "ExportJson", json);
                Ui.Call(form, "ExportExcelXml", xml);

                string[] csvLines = File.ReadAllLines(csv);
                // Five lines: one header plus the four rows of the flat BOM extracted above.
                Assert.Equal(5, csvLines.Length);
                Assert.Contains("Revision", csvLines[0]);
                Assert.Contains("ROD-6004\t", File.ReadAllText(tsv));
                Assert.Contains("GR-200", File.ReadAllText(html));
                var parsed = JToken.Parse(File.ReadAllText(json));
                Assert.Contains("EJE-001", parsed.ToString());
                XNamespace ss = "urn:schemas-microsoft-com:office:spreadsheet";
                Assert.Contains(XDocument.Load(xml).Descendants(ss + "Data"), d => d.Value == "CH-010");
            }
        }
    }
}
