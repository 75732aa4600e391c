/*
 * Exercises the cost estimator end to end. It covers pricing from material rates and mass or sheet
 * area, the engine's rules for lots, minimums, discount and tax, rate import, per-row overrides,
 * customers, quote history, scenarios and exports. Most tests install KnownRates into the shared
 * AlredexSettings.Current before opening the form, which reads rates from there. Several put back
 * a fresh CostEstimatorSettings at the end so later tests start from defaults. Open waits until
 * the first analysis has finished, so rows exist when a test begins. Dialogs are handled by
 * queuing an answer with Ui.AnswerNextDialog before the call that shows them.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using GarsaLor;
using iTextSharp.text.pdf;
using SolidWorks.Interop.sldworks;
using Xunit;

namespace AlredexTools.Tests
{
    public class CostEstimatorTests
    {
        /// <summary>
        /// AISI 304 has only a weight rate. SAE 1010 also has the per-square-metre rate that the
        /// sheet-metal part is priced by. Auto numbering is off so the quote number stays P-1,
        /// which the PDF and history tests look for.
        /// </summary>
        private static CostEstimatorSettings KnownRates() => new CostEstimatorSettings
        {
            MaterialRates = new List<CostMaterialRateSettings>
            {
                new CostMaterialRateSettings { MaterialKey = "AISI 304", CostPerKg = 4.0 },
                new CostMaterialRateSettings { MaterialKey = "SAE 1010", CostPerKg = 1.95, CostPerSquareMeter = 14.5 }
            },
            QuoteAutoNumberEnabled = false,
            QuoteNumber = "P-1"
        };

        private static FormEstimadorCoste Open(SldWorksClass app)
        {
            var form = new FormEstimadorCoste(app);
            form.Show();
            // Waiting for `_hasAnalyzed` as well as for `_computing` to clear makes sure at least
            // one analysis has completed, not merely that none is running.
            Ui.PumpUntil(() => Ui.Get<bool>(form, "_hasAnalyzed") && !Ui.Get<bool>(form, "_computing"));
            return form;
        }

        private static List<CostEstimatorRow> Rows(FormEstimadorCoste form) => Ui.Get<List<CostEstimatorRow>>(form, "_viewRows");

        private static void Select(FormEstimadorCoste form, string file)
        {
            var grid = Ui.Get<DataGridView>(form, "_grid");
            grid.ClearSelection();
            // Each grid row carries its CostEstimatorRow in Tag. Rows are matched on FileName,
            // which callers pass without extension, and any previous selection is cleared so
            // exactly one row is selected.
            grid.Rows.Cast<DataGridViewRow>().First(r => ((CostEstimatorRow)r.Tag).FileName == file).Selected = true;
        }

        [Fact]
        public void PricesAPartFromItsRatesAndMass()
        {
            AlredexSettings.Current.CostEstimator = KnownRates();
            var app = TestEnvironment.OpenApp(out _, "eje.sldprt");
            using (var form = Open(app))
            {
                var eje = Rows(form).Single();
                // 1.116836 kg: material 4/kg, process 2.25/kg, setup 12, +10 % indirect, +18 % markup.
                Assert.Equal("kg", eje.MaterialBasis);
                Assert.Equal(4.47, eje.MaterialCostUnit, 2);
                // Traced from the comment above: 1.116836 × 4 = 4.47 material and 1.116836 × 2.25
                // = 2.51 process. Adding 12 setup gives 18.98, then × 1.10 = 20.88 and × 1.18 =
                // 24.64.
                Assert.Equal(24.64, eje.TotalUnit, 2);
            }
        }

        [Fact]
        public void EngineRulesSheetMetalLotMinimumMarkupDiscountAndTax()
        {
            var app = TestEnvironment.OpenApp(out _, "chapa.sldprt");
            var engine = new CostEstimatorEngine(app);
            var model = (ModelDoc2)app.ActiveDoc;

            var settings = KnownRates();
            // The engine is called directly here, without the form, on the active part and its
            // Default configuration.
            var chapa = engine.Estimate(model, "Default", settings).Rows.Single();
            // Flat blank 150 x 138 mm at 14.5 /m2; cut 0.576 m at 1.2 /m and two bends at 0.35.
            Assert.Equal("m2", chapa.MaterialBasis);
            Assert.Equal(0.30, chapa.MaterialCostUnit, 2);
            Assert.Equal(1.39, chapa.ProcessCostUnit, 2);
            // Traced: 0.150 × 0.138 = 0.0207 m² × 14.5 = 0.30, and 0.576 × 1.2 + 2 × 0.35 = 1.39.
            // With the same 12 setup, 10 % and 18 % as the shaft, (0.30 + 1.39 + 12) × 1.10 × 1.18
            // = 17.77.
            Assert.Equal(17.77, chapa.TotalUnit, 2);

            settings.PreferSheetAreaPricing = false;
            // With area pricing off, the same part falls back to pricing by weight.
            Assert.Equal("kg", engine.Estimate(model, "Default", settings).Rows.Single().MaterialBasis);

            // Each rule is checked on a fresh KnownRates so a previous change does not combine
            // with the next one.
            settings = KnownRates();
            settings.LotQuantity = 10;
            // The 12 setup is spread over the lot: 12 / 10 = 1.2 per unit.
            Assert.Equal(1.2, engine.Estimate(model, "Default", settings).Rows.Single().SetupCostUnit, 2);

            settings = KnownRates();
            settings.MinimumLeafCost = 50;
            // The cost is raised to the 50 minimum. The asserted 59 equals 50 × 1.18, so only the
            // markup is added on top of the floor.
            Assert.Equal(59.0, engine.Estimate(model, "Default", settings).Rows.Single().TotalUnit, 2);

            var rows = new List<CostEstimatorRow> { new CostEstimatorRow { TotalLine = 1000, CountsTowardGrandTotal = true } };
            // CalculateCommercialTotals is called on the type with one 1000 row that counts toward
            // the total. The 10 and 21 act as discount and tax: 1000 × 0.90 × 1.21 = 1089.
            dynamic totals = Ui.Call(typeof(FormEstimadorCoste), "CalculateCommercialTotals", rows, 10.0, 21.0);
            Assert.Equal(1089.0, (double)Ui.Get<double>(totals, "FinalTotal"), 6);
        }

        [Fact]
        public void ImportsRatesFromBothCsvFormsAndSpreadsheetXml()
        {
            AlredexSettings.Current.CostEstimator = KnownRates();
            var app = TestEnvironment.OpenApp(out string folder, "eje.sldprt");
            using (var form = Open(app))
            {
                // The first CSV uses semicolons with decimal commas, the second commas with
                // decimal points. Each must yield a single Acero rate.
                string semicolon = Path.Combine(folder, "tarifas1.csv"), comma = Path.Combine(folder, "tarifas2.csv"), xml = Path.Combine(folder, "tarifas.xml");
                File.WriteAllText(semicolon, "Material;Costo/kg;Costo m2\nAcero;1,95;14,5\n");
                File.WriteAllText(comma, "Material,Costo/kg,Costo m2\nAcero,2.10,15\n");
                // The Inox row jumps to the third cell with ss:Index="3", so the kg cell is empty
                // and stays 0. Its 0.4 is read as the finish cost per square metre from the third
                // column.
                File.WriteAllText(xml, "<?xml version=\"1.0\"?><Workbook xmlns=\"urn:schemas-microsoft-com:office:spreadsheet\" xmlns:ss=\"urn:schemas-microsoft-com:office:spreadsheet\"><Worksheet ss:Name=\"T\"><Table>" +
                    "<Row><Cell><Data ss:Type=\"String\">Material</Data></Cell><Cell><Data ss:Type=\"String\">kg</Data></Cell><Cell><Data ss:Type=\"String\">Acabado</Data></Cell></Row>" +
                    "<Row><Cell><Data ss:Type=\"String\">Inox</Data></Cell><Cell ss:Index=\"3\"><Data ss:Type=\"Number\">0.4</Data></Cell></Row></Table></Worksheet></Workbook>");

                var fromSemicolon = (List<CostMaterialRateSettings>)Ui.Call(form, "LoadRatesFromFile", semicolon);
                Assert.Equal(1.95, fromSemicolon.Single().CostPerKg, 6);
                Assert.Equal(14.5, fromSemicolon.Single().CostPerSquareMeter, 6);
                Assert.Equal(2.10, ((List<CostMaterialRateSettings>)Ui.Call(form, "LoadRatesFromFile", comma)).Single().CostPerKg, 6);
                var fromXml = ((List<CostMaterialRateSettings>)Ui.Call(form, "LoadRatesFromFile", xml)).Single();
                Assert.Equal("Inox", fromXml.MaterialKey);
                Assert.Equal(0, fromXml.CostPerKg);
                Assert.Equal(0.4, fromXml.FinishCostPerSquareMeter, 6);
                // A file of an unsupported kind, here a part model, makes the loader throw
                // InvalidOperationException.
                Assert.Throws<System.InvalidOperationException>(() => Ui.Call(form, "LoadRatesFromFile", Path.Combine(folder, "eje.sldprt")));
            }
        }

        [Fact]
        public void AManualPriceAndALineDiscountAreKeptAcrossRuns()
        {
            AlredexSettings.Current.CostEstimator = KnownRates();
            var app = TestEnvironment.OpenApp(out _, "soporte.sldasm");
            using (var form = Open(app))
            {
                // The edit commands act on the grid's selected row, so Select must run before each
                // one.
                Select(form, "rodamiento");
                // The dialog is filled and closed through its own Guardar button, so the queued
                // result is None. The tick and the value set a manual price of 7.5.
                Ui.AnswerNextDialog("Precio manual por fila", DialogResult.None, dlg =>
                {
                    Ui.All(dlg).OfType<CheckBox>().Single().Checked = true;
                    Ui.All(dlg).OfType<NumericUpDown>().Single().Value = 7.5m;
                    Ui.All(dlg).OfType<Button>().Single(b => b.Text == "Guardar").PerformClick();
                });
                Ui.Call(form, "EditManualPricingForSelectedRow");
                // Waiting here lets the repricing started by the edit finish before the next row
                // is selected.
                Ui.PumpUntil(() => !Ui.Get<bool>(form, "_computing"));

                Select(form, "chapa");
                Ui.AnswerNextDialog("Descuento por linea", DialogResult.None, dlg =>
                {
                    Ui.All(dlg).OfType<NumericUpDown>().Single().Value = 10m;
                    Ui.All(dlg).OfType<Button>().Single(b => b.Text == "Guardar").PerformClick();
                });
                Ui.Call(form, "EditLineDiscountForSelectedRow");
                Ui.PumpUntil(() => !Ui.Get<bool>(form, "_computing"));
            }

            // A second form on the same app must bring both overrides back. The bearing is flagged
            // purchased at 7.5 each, which gives 15 for its quantity of 2.
            using (var again = Open(app))
            {
                var rodamiento = Rows(again).Single(r => r.FileName == "rodamiento");
                Assert.True(rodamiento.IsPurchased);
                Assert.Equal(7.5, rodamiento.TotalUnit);
                Assert.Equal(15.0, rodamiento.TotalLine);
                Assert.Equal(10, Rows(again).Single(r => r.FileName == "chapa").LineDiscountPercent);
            }
            // An empty settings object is put back so the saved overrides and rates do not reach
            // later tests.
            AlredexSettings.Current.CostEstimator = new CostEstimatorSettings();
        }

        [Fact]
        public void ExportsExcelXmlPdfHtmlAndCsv()
        {
            AlredexSettings.Current.CostEstimator = KnownRates();
            var app = TestEnvironment.OpenApp(out string folder, "soporte.sldasm");
            using (var form = Open(app))
            {
                string xml = Path.Combine(folder, "q.xml"), pdf = Path.Combine(folder, "q.pdf"), html = Path.Combine(folder, "q.html"), csv = Path.Combine(folder, "q.csv");
                Ui.Call(form, "ExportExcelXmlFile", xml);
                Ui.Call(form, "ExportPdfFile", pdf);
                Ui.Call(form, "ExportHtmlFile", html);
                Ui.Call(form, "ExportCsvFile", csv);

                XNamespace ss = "urn:schemas-microsoft-com:office:spreadsheet";
                Assert.Contains(XDocument.Load(xml).Descendants(ss + "Data"), d => d.Value == "ROD-6004");
                Assert.Contains("<td class=\"path-wrap\">", File.ReadAllText(html));
                Assert.Contains(File.ReadAllLines(csv), l => l.Contains("CH-010"));

                var reader = new PdfReader(pdf);
                // Each page's content stream is decoded with code page 1252. Text written as PDF
                // literal strings sits in parentheses, hence the "(P-1)" and "(Rev. 0)" checks.
                string text = string.Concat(Enumerable.Range(1, reader.NumberOfPages).Select(p => Encoding.GetEncoding(1252).GetString(reader.GetPageContent(p))));
                Assert.Contains("(P-1)", text);
                Assert.Contains("CH-010", text);
                Assert.Contains("ROD-6004", text);
                Assert.Contains("(Rev. 0)", text);
            }
            AlredexSettings.Current.CostEstimator = new CostEstimatorSettings();
        }
    
        /// <summary>
        /// Single() requires exactly one button with that caption in the dialog.
        /// </summary>
        private static Button Button(Form dialog, string text) => Ui.All(dialog).OfType<Button>().Single(b => b.Text == text);

        [Fact]
        public void ACustomerIsSavedWithItsDefaults()
        {
            AlredexSettings.Current.CostEstimator = KnownRates();
            var app = TestEnvironment.OpenApp(out _, "eje.sldprt");
            using (var form = Open(app))
            {
                // The first TextBox takes the customer name and the dialog's only NumericUpDown
                // takes the default discount.
                Ui.AnswerNextDialog("Ficha de cliente", DialogResult.None, dlg =>
                {
                    Ui.All(dlg).OfType<TextBox>().First().Text = "ACME";
                    Ui.All(dlg).OfType<NumericUpDown>().Single().Value = 5m;
                    Button(dlg, "Guardar").PerformClick();
                });
                Ui.Call(form, "EditCurrentCustomer");

                var customer = AlredexSettings.Current.CostEstimator.CustomerCatalog.Single();
                Assert.Equal("ACME", customer.Name);
                Assert.Equal(5, customer.DefaultDiscountPercent);
                // Saving the customer also copies its default discount into the form's quote
                // discount.
                Assert.Equal(5m, Ui.Get<NumericUpDown>(form, "_numQuoteDiscountPercent").Value);
            }
            AlredexSettings.Current.CostEstimator = new CostEstimatorSettings();
        }

        [Fact]
        public void TheQuoteHistoryKeepsASnapshot()
        {
            AlredexSettings.Current.CostEstimator = KnownRates();
            var app = TestEnvironment.OpenApp(out _, "eje.sldprt");
            using (var form = Open(app))
            {
                int rows = -1;
                // The current quote is saved inside the dialog, so its grid then shows one entry.
                // Only after that is the dialog closed.
                Ui.AnswerNextDialog("Historial de presupuestos", DialogResult.None, dlg =>
                {
                    Button(dlg, "Guardar actual").PerformClick();
                    rows = Ui.All(dlg).OfType<DataGridView>().Single().Rows.Count;
                    Button(dlg, "Cerrar").PerformClick();
                });
                Ui.Call(form, "ShowQuoteHistoryDialog");

                Assert.Equal(1, rows);
                var entry = AlredexSettings.Current.CostEstimator.QuoteHistory.Single();
                Assert.Equal("P-1", entry.QuoteNumber);
                // The snapshot keeps the quote number and the 24.64 total traced for the same
                // shaft in PricesAPartFromItsRatesAndMass.
                Assert.Equal(24.64, entry.FinalTotal, 2);
            }
            AlredexSettings.Current.CostEstimator = new CostEstimatorSettings();
        }

        [Fact]
        public void ScenariosShowBothEditorsRepriceAndApply()
        {
            AlredexSettings.Current.CostEstimator = KnownRates();
            var app = TestEnvironment.OpenApp(out _, "eje.sldprt");
            using (var form = Open(app))
            {
                string before = null, after = null, forecast = null;
                Ui.AnswerNextDialog("Escenarios A/B", DialogResult.None, dlg =>
                {
                    // Scenario editors are the panels holding exactly three NumericUpDowns.
                    // Ordering them by Left puts A before B.
                    var editors = Ui.All(dlg).OfType<Panel>().Where(p => p.Controls.OfType<NumericUpDown>().Count() == 3).OrderBy(p => p.Left).ToList();
                    Assert.Equal(2, editors.Count);
                    Label Summary(Panel p) => p.Controls.OfType<Label>().First(l => l.Text.StartsWith("Subtotal"));
                    before = Summary(editors[0]).Text;
                    // The first numeric of editor A is its lot quantity, as the form's value after
                    // Aplicar A shows. Changing it must reprice the subtotal label while the
                    // dialog is open.
                    editors[0].Controls.OfType<NumericUpDown>().First().Value = 10m;
                    after = Summary(editors[0]).Text;
                    forecast = editors[0].Controls.OfType<Label>().First(l => l.Text.StartsWith("Lote 1:")).Text;
                    Button(dlg, "Aplicar A").PerformClick();
                });
                Ui.Call(form, "ShowQuoteScenariosDialog");

                Assert.NotEqual(before, after);
                // The forecast label lists more than lot 1 and must include lot 50.
                Assert.Contains("Lote 50:", forecast);
                Assert.Equal(10m, Ui.Get<NumericUpDown>(form, "_numLotQuantity").Value);
            }
            AlredexSettings.Current.CostEstimator = new CostEstimatorSettings();
        }
}
}
