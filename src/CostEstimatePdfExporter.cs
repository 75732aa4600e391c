/*
 * Renders a cost estimate as an A4 PDF with iTextSharp and writes it to a file path. Export builds
 * the whole PDF in memory, adding sections as full-width nested tables in a fixed order: header,
 * client and quote panels, cost cards, then optional tier cards, the line table, totals, optional
 * notes and terms, and an optional signature block. A nested page-event class is attached before
 * the document opens; it draws the footer and a diagonal status watermark on every page, and it
 * fills in the total page count once the document closes. All sections share the palette, the font
 * factories, the money and percent formatters, and NormalizeStatusKey, which drives the status
 * colour, the watermark colour and the signature gating.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace GarsaLor
{
    // ════════════════════════════════════════════════════════════════════
    //  CostEstimatePdfExporter — PDF profesional con estilo AlredexTools
    //
    //  DISEÑO:
    //    • Fuentes: solo built-in Type 1 (Helvetica, Helvetica-Bold,
    //      Helvetica-Oblique) con Cp1252.
    //    • Marca de agua diagonal con el estado del presupuesto.
    //    • Panel de cliente: nombre, contacto, email, teléfono, RUC, dirección.
    //    • Número de presupuesto y fecha destacados.
    //    • Tabla de cantidades por partida con material, tipo y proceso.
    //    • Desglose de costo con tarjetas de colores.
    // ════════════════════════════════════════════════════════════════════
    internal static class CostEstimatePdfExporter
    {
        // ── Paleta AlredexBrand ──────────────────────────────────────────────
        private static readonly BaseColor CN = new BaseColor(8, 12, 28);
        /// <summary>
        /// CN and CN2 are the dark fills for the header halves, the table header, the total card
        /// and the final total row; CN3 only borders the total cost card.
        /// </summary>
        private static readonly BaseColor CN2 = new BaseColor(18, 26, 54);
        private static readonly BaseColor CN3 = new BaseColor(28, 38, 76);
        private static readonly BaseColor CCyan = new BaseColor(0, 210, 215);
        private static readonly BaseColor CGreen = new BaseColor(16, 185, 129);
        private static readonly BaseColor CAmber = new BaseColor(245, 158, 11);
        private static readonly BaseColor COrange = new BaseColor(255, 107, 53);
        private static readonly BaseColor CViolet = new BaseColor(139, 92, 246);
        private static readonly BaseColor CBlue = new BaseColor(122, 162, 247);
        private static readonly BaseColor CRed = new BaseColor(220, 53, 53);
        private static readonly BaseColor CWhite = BaseColor.White;
        private static readonly BaseColor CTextDark = new BaseColor(15, 23, 42);
        private static readonly BaseColor CTextMid = new BaseColor(71, 85, 105);
        private static readonly BaseColor CTextLight = new BaseColor(148, 163, 184);
        private static readonly BaseColor CBorder = new BaseColor(220, 226, 238);
        private static readonly BaseColor CRowAlt = new BaseColor(247, 249, 253);
        /// <summary>
        /// CRowAsm marks assembly rows in the line table; CRowAlt stripes odd-numbered rows; every
        /// other row stays white.
        /// </summary>
        private static readonly BaseColor CRowAsm = new BaseColor(238, 242, 255);
        private static readonly BaseColor CInfoHdr = new BaseColor(228, 233, 248);
        /// <summary>
        /// CCardBg fills the five non-total cost cards; the TOTAL card uses CN instead.
        /// </summary>
        private static readonly BaseColor CCardBg = new BaseColor(244, 246, 254);

        // ── Fuentes Type 1 built-in (siempre disponibles en iTextSharp) ──
        // Cp1252 = codificación Windows Latin-1, cubre á é í ó ú ñ € °
        private static BaseFont BfR => BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.CP1252, false);
        private static BaseFont BfB => BaseFont.CreateFont(BaseFont.HELVETICA_BOLD, BaseFont.CP1252, false);
        private static BaseFont BfI => BaseFont.CreateFont(BaseFont.HELVETICA_OBLIQUE, BaseFont.CP1252, false);
        private static BaseFont BfBI => BaseFont.CreateFont(BaseFont.HELVETICA_BOLDOBLIQUE, BaseFont.CP1252, false);

        /// <summary>
        /// Font.UNDEFINED leaves weight and slant to the base font, so bold or italic is chosen by
        /// passing BfB or BfI, never by a style flag.
        /// </summary>
        private static Font F(BaseFont bf, float sz, BaseColor c) => new Font(bf, sz, Font.UNDEFINED, c);
        /// <summary>
        /// The optional colour lets callers override the default; null falls back to the colour
        /// after ??, e.g. FH2() is 9pt bold in CTextDark.
        /// </summary>
        private static Font FH1(BaseColor c = null) => F(BfB, 16, c ?? CWhite);
        private static Font FH2(BaseColor c = null) => F(BfB, 9, c ?? CTextDark);
        private static Font FH3(BaseColor c = null) => F(BfB, 8, c ?? CTextDark);
        private static Font FBody(BaseColor c = null) => F(BfR, 8, c ?? CTextDark);
        private static Font FBodyB(BaseColor c = null) => F(BfB, 8, c ?? CTextDark);
        private static Font FSmall(BaseColor c = null) => F(BfR, 7, c ?? CTextMid);
        private static Font FSmallB(BaseColor c = null) => F(BfB, 7, c ?? CTextMid);
        private static Font FTiny(BaseColor c = null) => F(BfR, 6.5f, c ?? CTextLight);
        private static Font FItalic(BaseColor c = null) => F(BfI, 7.5f, c ?? CTextLight);

        // ── Márgenes ─────────────────────────────────────────────────────
        private const float MarginH = 36f;
        /// <summary>
        /// Units are PDF points. The footer is drawn inside the bottom margin: its baseline sits at
        /// 42 - 18 - 2 = 22pt from the page bottom.
        /// </summary>
        private const float MarginVTop = 42f;
        private const float MarginVBot = 42f;

        // ════════════════════════════════════════════════════════════════
        //  PUBLIC ENTRY POINT
        // ════════════════════════════════════════════════════════════════
        public static void Export(string outputPath, CostEstimatePdfDocument doc)
        {
            // doc is checked up front because the page event and every section builder dereference
            // it without further checks.
            if (doc == null) throw new ArgumentNullException("doc");
            // Either a null Current or a null Company falls back to an empty CompanySettings, so
            // the header still renders with its default tagline and no contact line.
            CompanySettings co = AlredexSettings.Current?.Company ?? new CompanySettings();

            // Building into a MemoryStream means the target file is written only after the PDF
            // completes; an exception while building leaves outputPath untouched.
            using (var ms = new MemoryStream())
            {
                var pageSize = PageSize.A4;
                var document = new Document(pageSize, MarginH, MarginH, MarginVTop, MarginVBot);
                // GetInstance binds the writer to the in-memory stream; nothing reaches disk until
                // WriteAllBytes at the end.
                var writer = PdfWriter.GetInstance(document, ms);

                // The page event has to be attached before Open, because OnOpenDocument is where
                // it creates the template that later receives the total page count.
                var pageEvent = new QuotePdfPageEvent(doc);
                writer.PageEvent = pageEvent;

                document.Open();

                // 1. ENCABEZADO
                document.Add(BuildHeader(doc, co));
                // Gap spaces sections with a blank paragraph; the argument splits evenly into
                // spacing before and after.
                document.Add(Gap(7));

                // 2. PANELES: cliente + presupuesto
                document.Add(BuildInfoGrid(doc));
                document.Add(Gap(9));

                // 3. TARJETAS DE COSTO (una por categoría)
                document.Add(BuildCostCards(doc));
                document.Add(Gap(10));

                // The tier section is added only when the list is non-empty. BuildTierCards
                // filters again, so a list holding only null or zero-quantity tiers still shows
                // the label followed by an empty table.
                if (doc.TierQuotes != null && doc.TierQuotes.Count > 0)
                {
                    document.Add(BuildSectionLabel("ESCALONES DE CANTIDAD"));
                    document.Add(Gap(4));
                    document.Add(BuildTierCards(doc));
                    document.Add(Gap(8));
                }

                // 4. TABLA DE LÍNEAS
                document.Add(BuildSectionLabel("DETALLE DE PARTIDAS"));
                document.Add(Gap(4));
                document.Add(BuildLineTable(doc));
                document.Add(Gap(10));

                // 5. TOTALES
                document.Add(BuildTotalsBlock(doc));

                // 6. NOTAS — solo si tienen contenido real (no vacías, guión ni títulos genéricos)
                bool hasNotes = HasRealNotesContent(doc.Notes);
                // Notes and terms are checked with the same filter used inside BuildNotesTerms, so
                // the block is added only when at least one of them will actually render a cell.
                bool hasTerms = HasRealNotesContent(doc.Terms);
                bool hasNotesBlock = hasNotes || hasTerms;

                if (hasNotesBlock)
                {
                    document.Add(Gap(10));
                    document.Add(BuildNotesTerms(doc));
                }

                // 7. FIRMA — solo si el presupuesto está Aprobado
                if (ShouldIncludeSignatureBlock(doc))
                {
                    document.Add(Gap(8));
                    // The signature block appears only for an approved status (see
                    // ShouldIncludeSignatureBlock); every other status, including empty, skips it.
                    document.Add(BuildSignatureBlock());
                }

                // Close must run before ToArray: it finishes the PDF structure and triggers
                // OnCloseDocument, which writes the page total into the shared footer template.
                document.Close();

                // File.WriteAllBytes creates or overwrites outputPath in a single call.
                File.WriteAllBytes(outputPath, ms.ToArray());
            }
        }

        // ════════════════════════════════════════════════════════════════
        //  SECCIONES
        // ════════════════════════════════════════════════════════════════

        // ── HEADER ────────────────────────────────────────────────────────
        private static PdfPTable BuildHeader(CostEstimatePdfDocument doc, CompanySettings co)
        {
            // Two columns split 62/38: branding and company data on the left, quote number and
            // status on the right.
            var t = FullTable(2);
            t.SetWidths(new float[] { 62f, 38f });

            // — Izquierda: Logo de texto + empresa —
            var left = new PdfPCell { BackgroundColor = CN, Border = 0, PaddingTop = 14, PaddingBottom = 14, PaddingLeft = 18, PaddingRight = 10 };

            // Logo cian/blanco con fondo oscuro
            var logo = new Phrase();
            // The logo text is made of two chunks in one phrase, so both halves share a baseline
            // while taking different colours.
            logo.Add(new Chunk("Alredex", F(BfB, 22, CCyan)));
            logo.Add(new Chunk("Tools", F(BfB, 22, CWhite)));
            var logoPara = new Paragraph(logo) { SpacingAfter = 3 };
            left.AddElement(logoPara);

            // When no company name is configured, an italic tagline takes its place, so the left
            // panel never shows a blank line under the logo.
            if (!string.IsNullOrWhiteSpace(co.Name))
            {
                left.AddElement(new Paragraph(
                    co.Name.ToUpper(), F(BfB, 8, new BaseColor(200, 210, 240))) { SpacingAfter = 1 });
            }
            else
            {
                left.AddElement(new Paragraph(
                    "Estimador de Coste — Plugin para SolidWorks",
                    F(BfI, 7.5f, CTextLight)) { SpacingAfter = 1 });
            }

            // Datos empresa / contacto
            var contactParts = new List<string>();
            // Blank company fields are skipped, so the joined contact line has no empty segments
            // or doubled separators; e.g. only phone and email give "Tel: X  ·  Y".
            if (!string.IsNullOrWhiteSpace(co.Address)) contactParts.Add(co.Address);
            if (!string.IsNullOrWhiteSpace(co.Phone)) contactParts.Add("Tel: " + co.Phone);
            if (!string.IsNullOrWhiteSpace(co.Email)) contactParts.Add(co.Email);
            if (!string.IsNullOrWhiteSpace(co.Website)) contactParts.Add(co.Website);
            if (!string.IsNullOrWhiteSpace(co.VatNumber)) contactParts.Add("RUT/NIF: " + co.VatNumber);

            if (contactParts.Count > 0)
                left.AddElement(new Paragraph(
                    string.Join("  ·  ", contactParts),
                    F(BfR, 6.5f, new BaseColor(150, 160, 195))) { SpacingBefore = 4 });

            // Ensamble raíz (pequeño texto informativo)
            if (!string.IsNullOrWhiteSpace(doc.DocumentName))
                left.AddElement(new Paragraph(
                    "Ensamble: " + doc.DocumentName,
                    F(BfI, 7, new BaseColor(100, 115, 160))) { SpacingBefore = 5 });

            // Each header cell carries its own background and padding, so the two halves look like
            // adjacent colour blocks with no borders.
            t.AddCell(left);

            // — Derecha: Título + número de presupuesto + fecha —
            var right = new PdfPCell
            {
                BackgroundColor = CN2,
                Border = 0,
                PaddingTop = 14,
                PaddingBottom = 14,
                PaddingLeft = 12,
                PaddingRight = 18,
                HorizontalAlignment = Element.ALIGN_RIGHT,
                VerticalAlignment = Element.ALIGN_MIDDLE
            };

            right.AddElement(Aligned("PRESUPUESTO", F(BfB, 8f, CTextLight), Element.ALIGN_RIGHT));
            // A missing quote number is shown as a dash rather than leaving the large title line
            // empty.
            string nroPres = string.IsNullOrWhiteSpace(doc.QuoteNumber) ? "—" : doc.QuoteNumber;
            right.AddElement(Aligned(nroPres, F(BfB, 20, CWhite), Element.ALIGN_RIGHT));
            // A revision already starting with "Rev" (any case, leading spaces ignored) is printed
            // as given; otherwise "Rev. " is prefixed, e.g. "B" becomes "Rev. B" while "rev2"
            // stays "rev2".
            if (!string.IsNullOrWhiteSpace(doc.Revision)) right.AddElement(Aligned((doc.Revision.TrimStart().StartsWith("Rev", StringComparison.OrdinalIgnoreCase) ? "" : "Rev. ") + doc.Revision, F(BfR, 8f, CTextLight), Element.ALIGN_RIGHT));
            right.AddElement(Gap(4));

            // The status colour comes from the normalized status key; unknown or empty statuses
            // get the default grey-blue, and a null status is labelled "Borrador".
            BaseColor statusClr = StatusColor(doc.Status);
            Font statusFont = new Font(BfB, 8f, Font.UNDEFINED, statusClr);
            right.AddElement(Aligned("● " + (doc.Status ?? "Borrador"), statusFont, Element.ALIGN_RIGHT));

            t.AddCell(right);

            // Barra de acento inferior cian
            t.AddCell(AccentBar(2, CCyan, 3.5f));

            return t;
        }

        // ── INFO GRID (2 paneles) ─────────────────────────────────────────
        private static PdfPTable BuildInfoGrid(CostEstimatePdfDocument doc)
        {
            // The outer table holds the two bordered panels side by side at equal widths; each
            // panel is a nested one-column table of rows.
            var outer = FullTable(2);
            outer.SetWidths(new float[] { 50, 50 });

            var left = InfoPanel("DATOS DEL CLIENTE");
            // InfoRow always adds its row and shows a dash for blank values, whereas
            // InfoRowIfValue drops the row; so Cliente, Proyecto, Configuración and Lote are
            // always present while the contact fields appear only when filled.
            InfoRow(left, "Cliente", doc.Customer);
            InfoRowIfValue(left, "Contacto", doc.CustomerContactName);
            InfoRowIfValue(left, "Email", doc.CustomerEmail);
            InfoRowIfValue(left, "Telefono", doc.CustomerPhone);
            InfoRowIfValue(left, "Id fiscal", doc.CustomerTaxId);
            InfoRowIfValue(left, "Direccion", doc.CustomerAddress);
            InfoRow(left, "Proyecto", doc.Project);
            InfoRow(left, "Configuración", doc.SourceConfig);
            InfoRow(left, "Lote", doc.LotQuantity.ToString() + " unidades");
            outer.AddCell(PanelCell(left, right: true));

            var rightP = InfoPanel("DATOS DEL PRESUPUESTO");
            // Dates use dd/MM/yyyy with the invariant culture, so the printed format does not
            // depend on the machine's regional settings.
            InfoRow(rightP, "Fecha de emisión", doc.IssueDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture));
            InfoRow(rightP, "Válido hasta", doc.ValidUntil.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture));
            InfoRow(rightP, "Plazo de entrega", doc.DeliveryLeadTime);
            InfoRow(rightP, "Condic. de pago", doc.PaymentTerms);
            InfoRow(rightP, "Moneda", doc.Currency);
            outer.AddCell(PanelCell(rightP, right: false));

            return outer;
        }

        /// <summary>
        /// Returns a one-column table that already holds a shaded title row; callers then append
        /// rows through InfoRow.
        /// </summary>
        private static PdfPTable InfoPanel(string title)
        {
            var inner = FullTable(1);
            inner.AddCell(new PdfPCell(new Phrase(title, F(BfB, 6.5f, CN2)))
            {
                BackgroundColor = CInfoHdr,
                Border = 0,
                Padding = 5,
                PaddingLeft = 8
            });
            return inner;
        }

        /// <summary>
        /// Builds a two-column row (42/58 label/value split) and wraps it in a single borderless
        /// cell of the panel, so each row keeps its own column widths inside the one-column panel.
        /// </summary>
        private static void InfoRow(PdfPTable tbl, string label, string value)
        {
            // Cada fila de info: etiqueta izq + valor der
            var row = new PdfPTable(2) { WidthPercentage = 100 };
            row.SetWidths(new float[] { 42f, 58f });

            row.AddCell(new PdfPCell(new Phrase(label, FSmall(CTextMid)))
            {
                Border = Rectangle.BOTTOM_BORDER,
                BorderColor = CBorder,
                BorderWidthBottom = 0.5f,
                Padding = 4.5f,
                PaddingLeft = 8
            });
            row.AddCell(new PdfPCell(new Phrase(string.IsNullOrWhiteSpace(value) ? "—" : value, FBodyB(CTextDark)))
            {
                Border = Rectangle.BOTTOM_BORDER,
                BorderColor = CBorder,
                BorderWidthBottom = 0.5f,
                Padding = 4.5f,
                PaddingLeft = 6
            });

            tbl.AddCell(new PdfPCell(row) { Border = Rectangle.NO_BORDER, Padding = 0 });
        }

        /// <summary>
        /// Whitespace-only values count as empty here, matching the dash rule in InfoRow.
        /// </summary>
        private static void InfoRowIfValue(PdfPTable tbl, string label, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            InfoRow(tbl, label, value);
        }


        /// <summary>
        /// The right flag means the panel sits in the left column: it gets 4pt padding on its right
        /// side, otherwise on its left, so the inner side of each panel is padded toward the other.
        /// </summary>
        private static PdfPCell PanelCell(PdfPTable tbl, bool right)
        {
            var c = new PdfPCell(tbl)
            {
                Border = Rectangle.BOX,
                BorderColor = CBorder,
                BorderWidth = 0.75f,
                Padding = 0,
                // padding derecho para separar paneles
                PaddingRight = right ? 4 : 0,
                PaddingLeft = right ? 0 : 4
            };
            return c;
        }

        // ── TARJETAS DE COSTO ─────────────────────────────────────────────
        private static PdfPTable BuildCostCards(CostEstimatePdfDocument doc)
        {
            // The same currency string prefixes every card amount; a null currency becomes "USD"
            // inside Mon.
            string cur = doc.Currency;

            // Fila de 6 tarjetas: Material | Proceso | Setup | Indirectos | Margen | Total
            var cards = new[]
            {
                ("MATERIAL",    Mon(doc.MaterialTotal,  cur), CBlue,    false),
                ("PROCESO",     Mon(doc.ProcessTotal,   cur), CAmber,   false),
                ("SETUP",       Mon(doc.SetupTotal,     cur), COrange,  false),
                ("INDIRECTOS",  Mon(doc.IndirectTotal,  cur), CViolet,  false),
                ("MARGEN",      Mon(doc.MarkupTotal,    cur), CGreen,   false),
                ("TOTAL",       Mon(doc.FinalTotal,     cur), CCyan,    true),
            };

            // Six equal-width columns, one per tuple; only the last tuple has isTotal set and gets
            // the dark styling and the larger value font.
            var row = FullTable(6);

            foreach (var (label, value, accentClr, isTotal) in cards)
            {
                BaseColor bg = isTotal ? CN : CCardBg;
                BaseColor lbl = isTotal ? new BaseColor(165, 180, 215) : CTextMid;
                BaseColor val = isTotal ? CWhite : CTextDark;
                float valSize = isTotal ? 10f : 9f;

                // Each card is a nested one-column table: a 3.5pt accent strip with a single-space
                // phrase, a label cell and a value cell, wrapped in a bordered outer cell.
                var card = new PdfPTable(1) { WidthPercentage = 100 };
                // Barra de color superior
                card.AddCell(new PdfPCell(new Phrase(" "))
                {
                    BackgroundColor = accentClr,
                    Border = 0,
                    FixedHeight = 3.5f,
                    Padding = 0
                });
                // Etiqueta
                card.AddCell(new PdfPCell(new Phrase(label, F(BfB, 6.5f, lbl)))
                {
                    // The label and value cells share one background so the card reads as a single
                    // block below its accent strip.
                    BackgroundColor = bg,
                    Border = 0,
                    Padding = 6,
                    PaddingBottom = 1
                });
                // Valor
                card.AddCell(new PdfPCell(new Phrase(value, F(BfB, valSize, val)))
                {
                    BackgroundColor = bg,
                    Border = 0,
                    Padding = 6,
                    PaddingTop = 2,
                    PaddingBottom = 9
                });

                // The total card's border uses CN3 instead of CBorder so its outline stays dark
                // against its dark fill.
                row.AddCell(new PdfPCell(card)
                {
                    Border = Rectangle.BOX,
                    BorderColor = isTotal ? CN3 : CBorder,
                    BorderWidth = 0.75f,
                    Padding = 0
                });
            }

            return row;
        }

        private static PdfPTable BuildTierCards(CostEstimatePdfDocument doc)
        {
            // Null tiers and tiers with lot quantity zero or below are dropped, and the rest are
            // sorted by ascending lot size, so the cards read left to right from smallest lot to
            // largest.
            var tiers = (doc.TierQuotes ?? new List<CostEstimatePdfDocument.CostEstimateTierQuote>())
                .Where(t => t != null && t.LotQuantity > 0)
                .OrderBy(t => t.LotQuantity)
                .ToList();

            // With nothing left after filtering, an empty one-column table is returned so the
            // caller can still add a table.
            if (tiers.Count == 0)
                return FullTable(1);

            // One column per remaining tier, all with weight 1, e.g. three tiers give three
            // columns of a third each.
            var row = FullTable(tiers.Count);
            row.SetWidths(Enumerable.Repeat(1f, tiers.Count).ToArray());

            foreach (var tier in tiers)
            {
                var card = new PdfPTable(1) { WidthPercentage = 100 };
                // The lot number uses the invariant culture, so it prints without locale-specific
                // digit grouping.
                card.AddCell(new PdfPCell(new Phrase("LOTE " + tier.LotQuantity.ToString(CultureInfo.InvariantCulture), F(BfB, 6.5f, CCyan)))
                {
                    BackgroundColor = CN,
                    Border = 0,
                    Padding = 6,
                    PaddingBottom = 3,
                    HorizontalAlignment = Element.ALIGN_CENTER
                });
                // Unit price is shown in the larger bold font with a "/u" suffix; the tier's final
                // total sits below it in small text.
                card.AddCell(new PdfPCell(new Phrase(Mon(tier.UnitPrice, doc.Currency) + " /u", F(BfB, 9f, CTextDark)))
                {
                    BackgroundColor = CWhite,
                    Border = 0,
                    Padding = 6,
                    PaddingTop = 6,
                    PaddingBottom = 2,
                    HorizontalAlignment = Element.ALIGN_CENTER
                });
                card.AddCell(new PdfPCell(new Phrase("Total " + Mon(tier.FinalTotal, doc.Currency), FSmall(CTextMid)))
                {
                    BackgroundColor = CWhite,
                    Border = 0,
                    Padding = 6,
                    PaddingTop = 1,
                    PaddingBottom = 8,
                    HorizontalAlignment = Element.ALIGN_CENTER
                });

                row.AddCell(new PdfPCell(card)
                {
                    Border = Rectangle.BOX,
                    BorderColor = CBorder,
                    BorderWidth = 0.75f,
                    Padding = 0
                });
            }

            return row;
        }

        // ── TABLA DE LÍNEAS ───────────────────────────────────────────────
        private static PdfPTable BuildLineTable(CostEstimatePdfDocument doc)
        {
            // Columnas: # | Nro. Pieza | Descripción | Cant | Material | Tipo | Proceso | P.Unit | Total
            var tbl = new PdfPTable(9) { WidthPercentage = 100, HeaderRows = 1 };
            // Relative widths for the nine columns; they must stay aligned with hCols and hAlign,
            // which are indexed by the same column position.
            tbl.SetWidths(new float[] { 20, 66, 98, 34, 68, 54, 56, 62, 65 });

            string[] hCols = { "#", "Nro. Pieza", "Descripción", "Cant.", "Material", "Tipo", "Proceso", "P. Unit.", "Total" };
            int[] hAlign = { Element.ALIGN_CENTER, Element.ALIGN_LEFT, Element.ALIGN_LEFT, Element.ALIGN_CENTER, Element.ALIGN_LEFT, Element.ALIGN_CENTER, Element.ALIGN_LEFT, Element.ALIGN_RIGHT, Element.ALIGN_RIGHT };

            // The header loop and the row loop share hAlign, so each column's alignment is set
            // once and holds for header and body alike.
            for (int i = 0; i < hCols.Length; i++)
                tbl.AddCell(new PdfPCell(new Phrase(hCols[i], F(BfB, 7f, CWhite)))
                {
                    BackgroundColor = CN2,
                    Border = 0,
                    Padding = 6,
                    PaddingTop = 7,
                    PaddingBottom = 7,
                    HorizontalAlignment = hAlign[i]
                });

            string cur = doc.Currency;
            // rowAlt counts every row, assemblies included, so stripes resume after an assembly by
            // position; e.g. rows 0 and 2 are white and row 1 striped unless it is an assembly.
            int rowAlt = 0;

            foreach (var r in doc.Rows)
            {
                bool assembly = r.IsAssembly;
                bool alt = rowAlt % 2 == 1;
                BaseColor bg = assembly ? CRowAsm : (alt ? CRowAlt : CWhite);
                BaseColor cTxt = assembly ? CN2 : CTextDark;

                // A blank description falls back to the file name, and a null file name to an
                // empty string.
                string desc = string.IsNullOrWhiteSpace(r.Description) ? r.FileName ?? "" : r.Description;

                // Columna proceso: si tiene descuento de línea lo muestra debajo
                string procCell = assembly
                    ? ""
                    : string.IsNullOrWhiteSpace(r.Process)
                        ? (r.LineDiscountPercent > 0
                            ? ("Desc. " + r.LineDiscountPercent.ToString("0.##", CultureInfo.InvariantCulture) + "%")
                            : "")
                        : r.Process + (r.LineDiscountPercent > 0
                            ? "\nDesc. " + r.LineDiscountPercent.ToString("0.##", CultureInfo.InvariantCulture) + "%"
                            : "");

                // Order must match hCols. Assembly rows blank material, type, process and unit
                // price, and their total column shows the rollup total instead of the line total.
                string[] vals =
                {
                    r.Item.ToString(),
                    r.PartNumber ?? "",
                    desc,
                    r.Quantity.ToString(),
                    assembly ? "" : (r.Material ?? ""),
                    assembly ? "" : (r.Type     ?? ""),
                    procCell,
                    assembly ? "" : Mon(r.TotalUnit, cur),
                    assembly ? Mon(r.RollupTotal, cur) : Mon(r.TotalLine, cur),
                };

                for (int i = 0; i < vals.Length; i++)
                {
                    // Columns 7 and 8 are the unit price and total; on part rows they always use
                    // the dark text colour, while assembly rows use their own colour throughout.
                    bool isMoney = (i == 7 || i == 8);
                    BaseColor clr = (isMoney && !assembly) ? CTextDark : cTxt;
                    // Assembly rows are set in bold so they stand apart from the part rows beneath
                    // them.
                    tbl.AddCell(new PdfPCell(new Phrase(vals[i], F(assembly ? BfB : BfR, 7.5f, clr)))
                    {
                        BackgroundColor = bg,
                        Border = Rectangle.BOTTOM_BORDER,
                        BorderColor = CBorder,
                        BorderWidthBottom = 0.4f,
                        Padding = 5,
                        PaddingTop = 5.5f,
                        PaddingBottom = 5.5f,
                        HorizontalAlignment = hAlign[i],
                        VerticalAlignment = Element.ALIGN_MIDDLE
                    });
                }

                // The counter advances after each row, so the first data row (rowAlt 0) is never
                // striped.
                rowAlt++;
            }

            return tbl;
        }

        // ── BLOQUE DE TOTALES ─────────────────────────────────────────────
        private static PdfPTable BuildTotalsBlock(CostEstimatePdfDocument doc)
        {
            string cur = doc.Currency;
            // Three columns split 20/42/38: an empty spacer, a validity and currency note, and the
            // bordered totals breakdown on the right.
            var box = FullTable(3);
            box.SetWidths(new float[] { 20, 42, 38 });

            // Celda izquierda vacía (espaciador para que caigan a la derecha)
            box.AddCell(NoBorder());

            // Celda del medio: nota informativa
            var notesCell = new PdfPCell
            {
                Border = 0,
                Padding = 6,
                VerticalAlignment = Element.ALIGN_BOTTOM
            };
            // The {0:dd/MM/yyyy} format runs under the current culture, unlike the invariant
            // formatting used in the info panel.
            notesCell.AddElement(new Paragraph(
                string.Format("Presupuesto válido hasta el {0:dd/MM/yyyy}.", doc.ValidUntil),
                FItalic(CTextLight)));
            notesCell.AddElement(new Paragraph(
                "Precios expresados en " + cur + " sin impuestos salvo indicación.",
                FItalic(CTextLight)));
            box.AddCell(notesCell);

            // Celda derecha: mini tabla de desglose
            var totTbl = FullTable(2);
            totTbl.SetWidths(new float[] { 55, 45 });

            // The breakdown always starts with Subtotal, then adds rows only when they apply, and
            // ends with a separator and the final total.
            TotalRow(totTbl, "Subtotal", Mon(doc.Subtotal, cur), false, false);
            // The 0.001 threshold treats tiny or zero percentages as no discount; when one
            // applies, the discount shows in red with a leading minus and is followed by the net
            // base before tax.
            if (doc.DiscountPercent > 0.001)
            {
                TotalRow(
                    totTbl,
                    "Descuento (" + Pct(doc.DiscountPercent) + ")",
                    "- " + Mon(doc.DiscountAmount, cur),
                    false,
                    false,
                    CRed,
                    true);
                TotalRow(totTbl, "Base imponible", Mon(doc.NetBeforeTax, cur), false, false);
            }
            // The tax row follows the same 0.001 threshold and shows its percent in the label,
            // e.g. 21 gives "IVA / Imp. (21 %)".
            if (doc.TaxPercent > 0.001)
            {
                TotalRow(totTbl, "IVA / Imp. (" + Pct(doc.TaxPercent) + ")", Mon(doc.TaxAmount, cur), false, false);
            }
            // Línea separadora
            totTbl.AddCell(new PdfPCell { Colspan = 2, Border = Rectangle.TOP_BORDER, BorderWidthTop = 1.5f, BorderColor = CN2, FixedHeight = 1, Padding = 0 });
            // The final row carries the currency in its label, so the value uses Amt without a
            // currency prefix.
            TotalRow(totTbl, "TOTAL  " + cur, Amt(doc.FinalTotal), true, true);

            box.AddCell(new PdfPCell(totTbl)
            {
                Border = Rectangle.BOX,
                BorderColor = CBorder,
                BorderWidth = 0.75f,
                Padding = 0
            });

            return box;
        }

        /// <summary>
        /// Adds a label cell and a right-aligned value cell. final switches to the dark background,
        /// larger fonts and taller padding; valueColor overrides the value colour, which otherwise
        /// is the cyan accent for the final row and dark text elsewhere.
        /// </summary>
        private static void TotalRow(PdfPTable tbl, string label, string value, bool final, bool big, BaseColor valueColor = null, bool isDiscount = false)
        {
            var bg = final ? CN : CWhite;
            float szL = final ? 9f : 7.5f;
            float szV = final ? 12f : 8f;
            var cLbl = final ? new BaseColor(170, 185, 220) : CTextMid;
            var cVal = valueColor ?? (final ? CCyan : CTextDark);
            var fL = final ? BfB : BfR;
            var fV = BfB; // valor siempre bold

            tbl.AddCell(new PdfPCell(new Phrase(label, F(fL, szL, cLbl)))
            {
                BackgroundColor = bg,
                Border = 0,
                Padding = 7,
                PaddingLeft = 12,
                PaddingTop = final ? 10 : 7,
                PaddingBottom = final ? 10 : 7
            });
            tbl.AddCell(new PdfPCell(new Phrase(value, F(fV, szV, cVal)))
            {
                BackgroundColor = bg,
                Border = 0,
                Padding = 7,
                PaddingRight = 12,
                PaddingTop = final ? 10 : 7,
                PaddingBottom = final ? 10 : 7,
                HorizontalAlignment = Element.ALIGN_RIGHT
            });
        }

        // ── OBSERVACIONES Y CONDICIONES ───────────────────────────────────
        private static PdfPTable BuildNotesTerms(CostEstimatePdfDocument doc)
        {
            // These checks repeat the ones in Export, so the layout adapts: two columns when both
            // texts are real, otherwise one column holding the only text present.
            bool hasNotes = HasRealNotesContent(doc.Notes);
            bool hasTerms = HasRealNotesContent(doc.Terms);
            int cols = (hasNotes && hasTerms) ? 2 : 1;

            var t = FullTable(cols);

            // The padH argument is 8 only when both cells share the row; NotesCell clamps it to at
            // least 10, so the inner padding is 10 in every case.
            if (hasNotes)
                t.AddCell(NotesCell("OBSERVACIONES", doc.Notes, hasTerms ? 8f : 0, true));
            if (hasTerms)
                t.AddCell(NotesCell("CONDICIONES COMERCIALES", doc.Terms, hasNotes ? 8f : 0, false));

            return t;
        }

        // Devuelve true si el texto tiene contenido real del usuario.
        // Rechaza: null, vacío, guión y los títulos genéricos sin contenido.
        private static bool HasRealNotesContent(string text)
        {
            // Null, empty and whitespace-only text is rejected before any normalization.
            if (string.IsNullOrWhiteSpace(text)) return false;
            // After trimming, accents on the five vowels are removed and the text lowercased, so
            // "Observación", "OBSERVACIONES" and " - " all match a rejected value; any other text
            // counts as real content.
            string t = text.Trim();
            // Normaliza para comparar (quita acentos comunes)
            string norm = t
                .Replace("Á", "A").Replace("É", "E").Replace("Í", "I").Replace("Ó", "O").Replace("Ú", "U")
                .Replace("á", "a").Replace("é", "e").Replace("í", "i").Replace("ó", "o").Replace("ú", "u")
                .Trim().ToLowerInvariant();
            return norm != "-"
                && norm != "observacion"
                && norm != "observaciones"
                && norm != "condicion"
                && norm != "condiciones";
        }

        /// <summary>
        /// isLeft selects which side gets padH: the right side for the left cell, the left side for
        /// the right cell, each clamped to at least 10pt.
        /// </summary>
        private static PdfPCell NotesCell(string title, string text, float padH, bool isLeft)
        {
            var inner = new PdfPCell
            {
                Border = Rectangle.BOX,
                BorderColor = CBorder,
                BorderWidth = 0.75f,
                Padding = 10,
                PaddingRight = isLeft ? Math.Max(10f, padH) : 10f,
                PaddingLeft = isLeft ? 10f : Math.Max(10f, padH)
            };
            inner.AddElement(new Paragraph(title, F(BfB, 7f, CN2)) { SpacingAfter = 4 });
            // The text goes in unchanged, so line breaks inside the notes are preserved in the
            // PDF.
            inner.AddElement(new Paragraph(text, FBody(CTextDark)));
            return inner;
        }

        // ── FIRMA ─────────────────────────────────────────────────────────
        private static PdfPTable BuildSignatureBlock()
        {
            var t = FullTable(3);
            // KeepTogether keeps the three signature boxes on one page instead of letting the row
            // split across a page break.
            t.KeepTogether = true;

            string[] roles = { "Preparado por", "Revisado por", "Aprobado por" };

            foreach (var role in roles)
            {
                // FixedHeight 46 gives every box the same height whatever the role label, leaving
                // room for a handwritten signature above the line.
                var cell = new PdfPCell
                {
                    Border = Rectangle.BOX,
                    BorderColor = CBorder,
                    BorderWidth = 0.75f,
                    Padding = 9,
                    PaddingBottom = 5,
                    FixedHeight = 46
                };
                cell.AddElement(new Paragraph(role, FSmall(CTextMid)) { SpacingAfter = 9 });
                cell.AddElement(new Paragraph("____________________________", F(BfR, 7.5f, CBorder)));
                t.AddCell(cell);
            }

            return t;
        }

        private static bool ShouldIncludeSignatureBlock(CostEstimatePdfDocument doc)
        {
            // A null doc or blank status means no signature block.
            if (doc == null || string.IsNullOrWhiteSpace(doc.Status))
                return false;

            // Normalization makes " APROBADO " and "Aprobado" match, but other word forms such as
            // "Aprobada" do not.
            string key = NormalizeStatusKey(doc.Status);
            return key == "aprobado";
        }

        /// <summary>
        /// Trims, strips acute accents from the five vowels in both cases, then lowercases with the
        /// invariant culture; blank input returns an empty string, which matches no status case.
        /// </summary>
        private static string NormalizeStatusKey(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;

            return text
                .Trim()
                .Replace("Á", "A").Replace("É", "E").Replace("Í", "I").Replace("Ó", "O").Replace("Ú", "U")
                .Replace("á", "a").Replace("é", "e").Replace("í", "i").Replace("ó", "o").Replace("ú", "u")
                .ToLowerInvariant();
        }

        // ════════════════════════════════════════════════════════════════
        //  HELPERS
        // ════════════════════════════════════════════════════════════════

        private static PdfPTable FullTable(int cols) => new PdfPTable(cols) { WidthPercentage = 100 };

        /// <summary>
        /// The single-space paragraph gives iTextSharp something to lay out; spacing is split
        /// evenly, e.g. Gap(10) adds 5pt before and 5pt after plus one line of body height.
        /// </summary>
        private static Paragraph Gap(float h) => new Paragraph(" ") { SpacingBefore = h / 2f, SpacingAfter = h / 2f };

        private static PdfPCell NoBorder() => new PdfPCell { Border = Rectangle.NO_BORDER };

        /// <summary>
        /// The single-space phrase keeps the cell from being empty; FixedHeight and zero padding
        /// then set the bar's exact thickness.
        /// </summary>
        private static PdfPCell AccentBar(int colspan, BaseColor color, float height) =>
            new PdfPCell(new Phrase(" ")) { Colspan = colspan, BackgroundColor = color, Border = 0, FixedHeight = height, Padding = 0 };

        private static PdfPTable BuildSectionLabel(string text)
        {
            // Only the left border is drawn, 3pt wide in CCyan, as an accent strip beside the
            // shaded label.
            var t = FullTable(1);
            t.AddCell(new PdfPCell(new Phrase(text, F(BfB, 7.5f, CN2)))
            {
                BackgroundColor = CInfoHdr,
                BorderColorLeft = CCyan,
                BorderWidthLeft = 3f,
                Border = Rectangle.LEFT_BORDER,
                Padding = 5,
                PaddingLeft = 10
            });
            return t;
        }

        private static Paragraph Aligned(string text, Font font, int align) =>
            new Paragraph(text, font) { Alignment = align };

        /// <summary>
        /// Invariant N2 always gives comma thousands separators and two decimals, e.g. 1234.5 with
        /// "EUR" gives "EUR 1,234.50"; a null currency prints "USD".
        /// </summary>
        private static string Mon(double value, string currency) =>
            (currency ?? "USD") + " " + value.ToString("N2", CultureInfo.InvariantCulture);

        private static string Amt(double value) =>
            value.ToString("N2", CultureInfo.InvariantCulture);

        /// <summary>
        /// Up to two decimals with trailing zeros dropped, e.g. 12.5 gives "12.5 %" and 21 gives
        /// "21 %".
        /// </summary>
        private static string Pct(double value) =>
            value.ToString("0.##", CultureInfo.InvariantCulture) + " %";

        private static BaseColor StatusColor(string status)
        {
            // Input is normalized first, so the uppercased watermark text and the raw status
            // resolve to the same colour.
            string key = NormalizeStatusKey(status);

            switch (key)
            {
                case "aprobado": return CGreen;
                case "enviado": return new BaseColor(56, 189, 248);
                case "rechazado": return CRed;
                case "vencido": return CAmber;
                case "oficial": return new BaseColor(37, 99, 235);
                // Any status not listed, including empty, gets this neutral colour for the header
                // badge and the watermark.
                default: return new BaseColor(160, 170, 195);
            }
        }

        // ════════════════════════════════════════════════════════════════
        //  PAGE EVENT — marca de agua + footer
        // ════════════════════════════════════════════════════════════════
        private sealed class QuotePdfPageEvent : PdfPageEventHelper
        {
            /// <summary>
            /// The event keeps the whole document to read the export time, project and document
            /// name while drawing each footer.
            /// </summary>
            private readonly CostEstimatePdfDocument _doc;
            private readonly string _statusKey;
            /// <summary>
            /// The status trimmed and uppercased, or "BORRADOR" when the status is blank; it is the
            /// watermark text and also the key for its colour.
            /// </summary>
            private readonly string _watermarkText;
            /// <summary>
            /// Shared template placed in every footer and filled only at close, so each page shows
            /// the final page total.
            /// </summary>
            private PdfTemplate _tplTotal;
            /// <summary>
            /// Updated at each page end with the writer's current page number, so at close it holds
            /// the number of the last page.
            /// </summary>
            private int _renderedPageCount;

            public QuotePdfPageEvent(CostEstimatePdfDocument doc)
            {
                _doc = doc;
                _statusKey = CostEstimatePdfExporter.NormalizeStatusKey(doc.Status);
                string raw = string.IsNullOrWhiteSpace(doc.Status) ? "Borrador" : doc.Status.Trim();
                _watermarkText = raw.ToUpperInvariant();
            }

            public override void OnOpenDocument(PdfWriter writer, Document document)
            {
                // A 32x10pt template matches the totalTplW width reserved in DrawFooter; it stays
                // empty until OnCloseDocument.
                _tplTotal = writer.DirectContent.CreateTemplate(32, 10);
            }

            public override void OnEndPage(PdfWriter writer, Document document)
            {
                // The footer goes first and the watermark is then painted over the page content at
                // low opacity.
                _renderedPageCount = writer.PageNumber;
                DrawFooter(writer, document);
                if (!string.IsNullOrWhiteSpace(_watermarkText))
                    DrawWatermark(writer, document);
            }

            /// <summary>
            /// Runs while the document closes, after the last page has ended; text written into the
            /// template then appears on every page that placed it.
            /// </summary>
            public override void OnCloseDocument(PdfWriter writer, Document document)
            {
                // Rellenar template con número total de páginas
                var bf = BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.CP1252, false);
                _tplTotal.BeginText();
                _tplTotal.SetFontAndSize(bf, 6.5f);
                _tplTotal.SetColorFill(new BaseColor(130, 140, 165));
                // Math.Max keeps the total at least 1 in case no page end was recorded.
                _tplTotal.ShowText(Math.Max(1, _renderedPageCount).ToString());
                _tplTotal.EndText();
            }

            // ── Footer ────────────────────────────────────────────────────
            private void DrawFooter(PdfWriter writer, Document document)
            {
                float ps = document.PageSize.Width;
                // With a 42pt bottom margin, y is 24: the separator line sits at 33pt and the
                // footer text baseline at 22pt above the page bottom.
                float y = document.BottomMargin - 18f;
                float xL = document.LeftMargin;
                float xR = ps - document.RightMargin;

                var cb = writer.DirectContent;
                var bf = BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.CP1252, false);

                // Línea separadora ligera
                cb.SaveState();
                cb.SetLineWidth(0.5f);
                cb.SetColorStroke(new BaseColor(200, 208, 225));
                cb.MoveTo(xL, y + 9);
                cb.LineTo(xR, y + 9);
                cb.Stroke();
                cb.RestoreState();

                // Texto izquierda: generado por AlredexTools
                string leftText = string.Format("Generado por AlredexTools  ·  {0:dd/MM/yyyy HH:mm}", _doc.ExportedAt);
                cb.BeginText();
                cb.SetFontAndSize(bf, 6.5f);
                cb.SetColorFill(new BaseColor(140, 150, 175));
                cb.SetTextMatrix(xL, y - 2);
                cb.ShowText(leftText);
                cb.EndText();

                // Texto centro: proyecto o ensamble
                string centerText = !string.IsNullOrWhiteSpace(_doc.Project)
                    ? _doc.Project
                    : _doc.DocumentName;
                if (!string.IsNullOrWhiteSpace(centerText))
                {
                    float w = bf.GetWidthPoint(centerText, 6.5f);
                    // Horizontal centring uses the measured width at the same 6.5pt size, e.g. a
                    // 100pt-wide string on A4 (595pt) starts at x = 247.5.
                    float xC = (ps - w) / 2f;
                    cb.BeginText();
                    cb.SetFontAndSize(bf, 6.5f);
                    cb.SetColorFill(new BaseColor(140, 150, 175));
                    cb.SetTextMatrix(xC, y - 2);
                    cb.ShowText(centerText);
                    cb.EndText();
                }

                // Texto derecha: Pág. X / Y
                string pageLabel = string.Format("Pág. {0}  /  ", writer.PageNumber);
                float pageLabelW = bf.GetWidthPoint(pageLabel, 6.5f);
                float totalTplW = 32f;
                float xPageStart = xR - pageLabelW - totalTplW;

                cb.BeginText();
                cb.SetFontAndSize(bf, 6.5f);
                cb.SetColorFill(new BaseColor(140, 150, 175));
                cb.SetTextMatrix(xPageStart, y - 2);
                cb.ShowText(pageLabel);
                cb.EndText();

                // The template drawn here is still empty; its contents are written once the
                // document closes.
                cb.AddTemplate(_tplTotal, xR - totalTplW, y - 2);
            }

            // ── Watermark ─────────────────────────────────────────────────
            private void DrawWatermark(PdfWriter writer, Document document)
            {
                float pw = document.PageSize.Width;
                float ph = document.PageSize.Height;
                var cb = writer.DirectContent;
                var bf = BaseFont.CreateFont(BaseFont.HELVETICA_BOLD, BaseFont.CP1252, false);

                cb.SaveState();
                // FillOpacity 0.065 keeps the watermark faint enough that the content beneath
                // stays readable; SaveState and RestoreState stop the opacity and colour from
                // leaking into later drawing.
                var g = new PdfGState { FillOpacity = 0.065f };
                cb.SetGState(g);
                cb.SetColorFill(StatusColor(_watermarkText));
                cb.SetFontAndSize(bf, 88f);

                // The text is rotated 45 degrees. Its start is moved back by half its width along
                // the rotated baseline so the baseline's midpoint lands at the page centre: on A4
                // a 400pt-wide text starts near x = 297.5 - 141.4 = 156.1, y = 421 - 141.4 =
                // 279.6.
                double angle = 45.0 * Math.PI / 180.0;
                float cosA = (float)Math.Cos(angle);
                float sinA = (float)Math.Sin(angle);
                float width = bf.GetWidthPoint(_watermarkText, 88f);
                float x = (pw / 2f) - (cosA * width / 2f);
                float y = (ph / 2f) - (sinA * width / 2f);

                cb.BeginText();
                // The matrix (cos, sin, -sin, cos, x, y) rotates the text counterclockwise and
                // places its origin at the computed start point.
                cb.SetTextMatrix(cosA, sinA, -sinA, cosA, x, y);
                cb.ShowText(_watermarkText);
                cb.EndText();
                cb.RestoreState();
            }
        }
    }
}
