/*
 * Tests of the sheet-metal DXF export form. Open sets the output folder in the path text box, and
 * Export answers the next message box with OK before clicking start. Each test then checks the
 * written DXF files and the log.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GarsaLor;
using SolidWorks.Interop.sldworks;
using Xunit;

namespace AlredexTools.Tests
{
    public class SheetMetalExportTests
    {
        private static FormExportarChapaDXF Open(SldWorksClass app, string output)
        {
            var form = new FormExportarChapaDXF(app);
            form.Show();
            Ui.Get<TextBox>(form, "txtRuta").Text = output;
            return form;
        }

        private static void Export(FormExportarChapaDXF form)
        {
            // The handler shows a modal message box that would block the test. A timer must be
            // armed first so it answers OK from inside that modal loop.
            Ui.AnswerNextDialog("MessageBox", DialogResult.OK);
            Ui.Click(form, "BtnIniciar_Click");
        }

        [Fact]
        public void ExportsEachSheetMetalPartOfTheAssemblyWithMaterialThicknessAndQuantity()
        {
            var app = TestEnvironment.OpenApp(out string folder, "soporte.sldasm");
            string output = Path.Combine(folder, "DXF");
            using (var form = Open(app, output))
            {
                // The two chapa instances make a single row.
                Assert.Equal(1, Ui.Get<DataGridView>(form, "dgvPiezas").Rows.Count);
                Export(form);
            }
            // The file name carries part, material, thickness and quantity.
            string dxf = Path.Combine(output, "chapa - SAE 1010 - 2 mm - 2 qty.dxf");
            Assert.Equal(new[] { dxf }, Directory.GetFiles(output, "*.dxf"));
            string text = File.ReadAllText(dxf);
            // In DXF, group codes 10/20 and 11/21 are a line's start and end. This is an edge from
            // (150, 0) to (150, 138), matching the 150 x 138 flat size.
            Assert.Contains("\n10\n150\n20\n0\n11\n150\n21\n138\n", text);
            Assert.Contains("BEND", text);
            // Exactly one log file must be written in the output folder.
            string log = File.ReadAllText(Directory.GetFiles(output, "AlredexTools_ChapaDXF_Log_*.txt").Single());
            Assert.Contains("OK | chapa - SAE 1010 - 2 mm - 2 qty.dxf", log);
            // The flat pattern is suppressed again in the part.
            var chapa = ((object[])app.GetDocuments()).Cast<ModelDoc2>().Single(d => d.GetTitle() == "chapa.sldprt");
            // The bounding box is back to the value it has with the flat pattern suppressed.
            Assert.Equal(0.04, ((double[])((PartDoc)chapa).GetPartBox(true))[4]);
        }

        [Fact]
        public void APartFlattensThroughItsFlatConfiguration()
        {
            var app = TestEnvironment.OpenApp(out string folder, "escuadra.sldprt");
            string output = Path.Combine(folder, "DXF");
            using (var form = Open(app, output))
                Export(form);
            string text = File.ReadAllText(Path.Combine(output, "escuadra - Acero Galvanizado - 3 mm - 1 qty.dxf"));
            // An edge ending at (107, 80) in the flat geometry.
            Assert.Contains("\n11\n107\n21\n80\n", text);
            // Flattening through another configuration leaves the active one as Default.
            Assert.Equal("Default", ((ModelDoc2)app.ActiveDoc).GetActiveConfiguration().Name);
        }

        [Fact]
        public void APartWithoutSheetMetalIsSkipped()
        {
            var app = TestEnvironment.OpenApp(out string folder, "eje.sldprt");
            string output = Path.Combine(folder, "DXF");
            using (var form = Open(app, output))
            {
                Assert.Equal(0, Ui.Get<DataGridView>(form, "dgvPiezas").Rows.Count);
                string said = null;
                // Captures the box's title and control texts, showing that a message was given to
                // the user.
                Ui.AnswerNextDialog("MessageBox", DialogResult.OK, box => said = box.Text + "|" + string.Join("|", box.Controls.Cast<Control>().Select(c => c.Text)));
                Ui.Click(form, "BtnIniciar_Click");
                Assert.NotNull(said);
            }
            // No DXF is written when nothing qualifies.
            Assert.Empty(Directory.GetFiles(output, "*.dxf"));
        }
    }
}
