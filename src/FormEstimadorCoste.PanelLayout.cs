/*
 * Positions the estimator form's child controls by hand from each host's current client size,
 * builds its themed input controls, and moves settings between a CostEstimatorSettings object and
 * the UI. Toolbar chips flow left to right and push the lot and configuration block, the analyze
 * button and the search box further right. RelayoutSettingsSections places all three settings
 * sections at the same offset, lays out the customer and quote-number hosts, then shows only the
 * section matching _settingsPaneMode and sizes _settingsContent to it. The search box's Enter,
 * Leave and TextChanged handlers share _searchPlaceholderActive to tell placeholder text from a
 * real query. CaptureSettingsFromUi copies fields the UI does not edit from
 * AlredexSettings.Current so saving keeps them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace GarsaLor
{
    public sealed partial class FormEstimadorCoste : Form
    {
        /// <summary>
        /// Lays out the top toolbar on two rows: toggle chips, the stacked lot and configuration
        /// inputs, the analyze button and the search box on the top row, and the status label on
        /// the bottom row at bottomY.
        /// </summary>
        private void LayoutToolbar()
        {
            if (_toolbarPanel == null || _toolbarPanel.IsDisposed) return;

            // Suspending layout batches the many Location and Size changes; ResumeLayout(false) in
            // the finally block re-enables layout without forcing an immediate layout pass.
            _toolbarPanel.SuspendLayout();
            try
            {
                const int pad = 16;
                const int topY = 10;
                const int bottomY = 48;
                int left = pad;
                const int gap = 10;

                // The subassembly chip is hidden when _isPart is set, and the Where filter below
                // skips hidden chips, so the remaining chips close the gap instead of leaving an
                // empty slot.
                if (_isPart) _tglIncludeSubassemblies.Visible = false;
                else _tglIncludeSubassemblies.Visible = true;

                // Each visible chip takes the current left edge, which then advances by its width
                // plus gap; for chips 108 and 130 wide, the first sits at 16, the second at 134,
                // and left ends at 274.
                foreach (AlredexToggleChip chip in new[] { _tglIncludeSubassemblies, _tglOmitSuppressed, _tglOmitVirtual, _tglPreferArea, _tglGroupRepeated }.Where(c => c.Visible))
                {
                    chip.Location = new Point(left, topY);
                    left += chip.Width + gap;
                }

                // The lot and configuration labels share one column 12 px past the last chip, and
                // their inputs share a second column 86 px further right, so the two rows line up.
                int lotLabelX = left + 12;
                int lotBoxX = lotLabelX + 86;
                // The configuration combo is drawn wider when _isAssembly is set.
                int cfgWidth = _isAssembly ? 192 : 174;

                _lblLot.Location = new Point(lotLabelX, topY - 4);
                _lblLot.Size = new Size(76, 16);
                _numLotQuantity.Location = new Point(lotBoxX, topY - 6);
                _numLotQuantity.Size = new Size(76, 24);

                _lblConfig.Location = new Point(lotLabelX, topY + 20);
                _lblConfig.Size = new Size(82, 16);
                _cbConfig.Location = new Point(lotBoxX, topY + 18);
                _cbConfig.Size = new Size(cfgWidth, 24);

                // Taking the larger Right of the two stacked inputs keeps the analyze button clear
                // of whichever box extends further.
                int rightEdge = Math.Max(_numLotQuantity.Right, _cbConfig.Right);
                _btnAnalyze.Location = new Point(rightEdge + 12, COL_MAT_COST);

                int searchX = _btnAnalyze.Right + 12;
                // The search box fills whatever width is left up to the right padding, but never
                // drops below 220 px, so on a narrow toolbar it can run past the panel's edge.
                int searchW = Math.Max(220, _toolbarPanel.ClientSize.Width - searchX - pad);
                _txtSearch.Location = new Point(searchX, COL_MAT_COST);
                _txtSearch.Size = new Size(searchW, 24);

                _lblStatus.Location = new Point(pad, bottomY);
                _lblStatus.Size = new Size(_toolbarPanel.ClientSize.Width - (pad * 2), COL_PROC_COST);
            }
            finally
            {
                // Runs even if a positioning step throws, so the panel is never left with layout
                // suspended.
                _toolbarPanel.ResumeLayout(false);
            }
        }

        /// <summary>
        /// Spreads the summary cards across the panel in equal-width columns and places each card's
        /// value and caption labels in coordinates relative to that card.
        /// </summary>
        private void LayoutSummaryPanel()
        {
            // Returning on an empty list also avoids dividing by zero in the card width
            // calculation.
            if (_summaryCards.Count == 0) return;

            int sidePad = COL_PROC_COST;
            int availableWidth = Math.Max(200, _summaryPanel.ClientSize.Width - (sidePad * 2));
            int gap = 10;
            // Width is split after removing the gaps between cards; with 800 px available and four
            // cards, (800 - 30) / 4 gives 192 px each. The 140 px floor can make the row wider
            // than the panel.
            int cardWidth = Math.Max(140, (availableWidth - (gap * (_summaryCards.Count - 1))) / _summaryCards.Count);
            int x = sidePad;

            foreach (SummaryCard card in _summaryCards)
            {
                card.Panel.Location = new Point(x, 0);
                card.Panel.Size = new Size(cardWidth, 54);
                card.ValueLabel.Location = new Point(sidePad, 12);
                card.ValueLabel.Size = new Size(card.Panel.Width - 28, 22);
                card.CaptionLabel.Location = new Point(sidePad, 36);
                card.CaptionLabel.Size = new Size(card.Panel.Width - 28, 16);
                x += cardWidth + gap;
            }
        }

        /// <summary>
        /// Arranges the quote number text box, generate button and auto-number checkbox inside
        /// their host, switching to two rows when the host is too narrow for one.
        /// </summary>
        private void LayoutQuoteNumberHost()
        {
            if (_quoteNumberHost == null || _txtQuoteNumber == null || _btnGenerateQuoteNumber == null || _chkQuoteAutoNumber == null)
                return;

            int width = Math.Max(180, _quoteNumberHost.ClientSize.Width);
            // Width is floored at 180 before the test, so a host narrower than that is laid out as
            // if it were 180 px wide and stacked.
            bool stacked = width < 240;

            // Stacked mode gives the text box the full width and puts the button and checkbox on a
            // second row, growing the host to TierSummaryHeight.
            if (stacked)
            {
                _quoteNumberHost.Height = TierSummaryHeight;
                _txtQuoteNumber.Location = new Point(0, 0);
                _txtQuoteNumber.Size = new Size(width, 28);
                _btnGenerateQuoteNumber.Location = new Point(0, 30);
                _btnGenerateQuoteNumber.Size = new Size(82, 22);
                _chkQuoteAutoNumber.Location = new Point(_btnGenerateQuoteNumber.Right + 10, 32);
            }
            else
            {
                // Single-row mode reserves 146 px for the button and checkbox; at width 300 the
                // text box is 154 px, the button spans 160 to 234, and the checkbox starts at 242.
                _quoteNumberHost.Height = 28;
                _txtQuoteNumber.Location = new Point(0, 0);
                _txtQuoteNumber.Size = new Size(Math.Max(92, width - 146), 28);
                _btnGenerateQuoteNumber.Location = new Point(_txtQuoteNumber.Right + 6, 0);
                _btnGenerateQuoteNumber.Size = new Size(74, 28);
                _chkQuoteAutoNumber.Location = new Point(_btnGenerateQuoteNumber.Right + 8, 5);
            }
        }

        /// <summary>
        /// Arranges the customer text box and edit button inside their host, stacking them when the
        /// host is narrower than 236 px.
        /// </summary>
        private void LayoutCustomerHost()
        {
            if (_customerHost == null || _txtQuoteCustomer == null || _btnEditCustomer == null)
                return;

            int width = Math.Max(180, _customerHost.ClientSize.Width);
            bool stacked = width < 236;

            if (stacked)
            {
                _customerHost.Height = TierSummaryHeight;
                _txtQuoteCustomer.Location = new Point(0, 0);
                _txtQuoteCustomer.Size = new Size(width, 28);
                _btnEditCustomer.Size = new Size(76, 22);
                _btnEditCustomer.Location = new Point(0, 30);
            }
            else
            {
                // The button is sized and right-aligned before the text box because the text box
                // width is derived from the button's Left; at width 300 the button starts at 224
                // and the text box is 216 px wide.
                _customerHost.Height = 28;
                _btnEditCustomer.Size = new Size(76, 28);
                _btnEditCustomer.Location = new Point(width - _btnEditCustomer.Width, 0);
                _txtQuoteCustomer.Location = new Point(0, 0);
                _txtQuoteCustomer.Size = new Size(Math.Max(90, _btnEditCustomer.Left - 8), 28);
            }
        }

        /// <summary>
        /// Places the two commercial summary labels one above the other across the padded width of
        /// the panel, skipping either label that has not been created.
        /// </summary>
        private void LayoutCommercialPanel()
        {
            if (_commercialPanel == null || _commercialPanel.IsDisposed) return;

            int topY = 10;
            int sidePad = COL_PROC_COST;
            int width = Math.Max(220, _commercialPanel.ClientSize.Width - (sidePad * 2));

            if (_lblCommercialPrimary != null)
            {
                _lblCommercialPrimary.Location = new Point(sidePad, topY);
                _lblCommercialPrimary.Size = new Size(width, 16);
            }
            if (_lblCommercialSecondary != null)
            {
                _lblCommercialSecondary.Location = new Point(sidePad, topY + 14);
                _lblCommercialSecondary.Size = new Size(width, 16);
            }
        }

        /// <summary>
        /// Lays out the quantity tier cards in equal-width columns like the summary cards, with a
        /// 150 px minimum per card and a fixed 48 px height.
        /// </summary>
        private void LayoutTierSummaryPanel()
        {
            // Returning on an empty list also avoids dividing by zero in the card width
            // calculation.
            if (_tierCards.Count == 0 || _tierPanel == null || _tierPanel.IsDisposed) return;

            int sidePad = COL_PROC_COST;
            const int gap = 10;
            int availableWidth = Math.Max(RatesSectionBaseHeight, _tierPanel.ClientSize.Width - (sidePad * 2));
            int cardWidth = Math.Max(150, (availableWidth - (gap * (_tierCards.Count - 1))) / _tierCards.Count);
            int x = sidePad;
            const int cardHeight = 48;

            foreach (QuantityTierCard card in _tierCards)
            {
                card.Panel.Location = new Point(x, 0);
                card.Panel.Size = new Size(cardWidth, cardHeight);

                // Lot, unit and total labels are stacked at 8, 22 and 36 px inside each card, all
                // inset 12 px on both sides.
                card.LotLabel.Location = new Point(12, 8);
                card.LotLabel.Size = new Size(cardWidth - 24, COL_PROC_COST);

                card.UnitLabel.Location = new Point(12, 22);
                card.UnitLabel.Size = new Size(cardWidth - 24, 16);

                card.TotalLabel.Location = new Point(12, 36);
                card.TotalLabel.Size = new Size(cardWidth - 24, 12);

                x += cardWidth + gap;
            }
        }

        /// <summary>
        /// Places the two export toggles from the left edge and chains the action buttons leftward
        /// from the right edge of the footer.
        /// </summary>
        private void LayoutFooterPanel()
        {
            const int topY = 6;
            const int btnGap = 10;
            int x = 0;

            _tglOpenExported.Location = new Point(x, topY + 4);
            x = _tglOpenExported.Right + 10;
            _tglOpenFolder.Location = new Point(x, topY + 4);

            int edge = _footerPanel.ClientSize.Width;

            // Each button is placed against the Left of the button to its right, so these
            // assignments must run in this order; with a 1000 px footer and 90 px buttons, close
            // sits at 910 and the CSV button at 810.
            _btnClose.Location = new Point(edge - _btnClose.Width, topY);
            _btnCsv.Location = new Point(_btnClose.Left - btnGap - _btnCsv.Width, topY);
            _btnHtml.Location = new Point(_btnCsv.Left - btnGap - _btnHtml.Width, topY);
            _btnPdf.Location = new Point(_btnHtml.Left - btnGap - _btnPdf.Width, topY);
            _btnExcel.Location = new Point(_btnPdf.Left - btnGap - _btnExcel.Width, topY);
        }

        /// <summary>
        /// Lays out the quote, general and rates sections of the settings pane, then shows only the
        /// one matching _settingsPaneMode and sizes the scrolling content to it.
        /// </summary>
        private void RelayoutSettingsSections()
        {
            // Content width follows the scroll viewport minus COL_CFG, but never less than 340 px,
            // so a narrow viewport scrolls horizontally instead of squeezing the sections.
            var availableWidth = Math.Max(340, _settingsScroll.ClientSize.Width - COL_CFG);
            int y = 0;

            _settingsContent.Location = new Point(10, 8);
            _settingsContent.Width = availableWidth;

            _settingsModePanel.Location = new Point(0, y);
            _settingsModePanel.Size = new Size(availableWidth, 38);
            _btnShowQuote.Location = new Point(0, 4);
            _btnShowGeneral.Location = new Point(_btnShowQuote.Right + 8, 4);
            _btnShowRates.Location = new Point(_btnShowGeneral.Right + 8, 4);

            // All three sections start at this same offset below the mode buttons; they overlap,
            // and only the visible one matters.
            y = _settingsModePanel.Bottom + 8;

            // allSectionHeight fills the viewport below the mode bar with a 500 px floor, and
            // singleColumnHeight is the offset used further down to push the general and rates
            // action bars toward the bottom.
            var allSectionHeight = Math.Max(500, _settingsScroll.ClientSize.Height - y - 20);
            var singleViewHeight = Math.Max(300, _settingsScroll.ClientSize.Height - COL_CFG - 32 - 8);
            var singleColumnHeight = Math.Max(300, singleViewHeight - y);

            _sectionQuote.Location = new Point(0, y);
            _sectionQuote.Size = new Size(availableWidth, allSectionHeight);
            // The history button is optional; when present it is right-aligned near the top of the
            // quote section.
            if (_btnQuoteHistory != null)
                _btnQuoteHistory.Location = new Point(availableWidth - COL_PROC_COST - _btnQuoteHistory.Width, 36);
            _tableQuote.Location = new Point(COL_PROC_COST, 78);
            int tableW = availableWidth - 28;
            int sectionPad = COL_PROC_COST;
            int gap = 10;
            int summaryLabelH = 16;
            int summaryGap = 6;
            int summaryRowsH = SummaryHeight;
            int summaryHeaderBand = summaryLabelH + summaryGap;
            const int quoteTableH = 406;
            _tableQuote.Size = new Size(tableW, quoteTableH);
            // The customer and quote-number hosts are re-laid out together with the settings pane
            // so their stacked or single-row choice follows the current widths.
            LayoutCustomerHost();
            LayoutQuoteNumberHost();

            const int footerGap = 10;
            int textBlockTop = _tableQuote.Bottom + footerGap;
            // Notes and terms share the table width in two columns separated by gap; a 600 px
            // table gives (600 - 10) / 2 = 295 px per column.
            int textColWidth = Math.Max(120, (tableW - gap) / 2);
            _lblQuoteNotesCaption.Location = new Point(COL_PROC_COST, textBlockTop);
            _lblQuoteNotesCaption.Size = new Size(textColWidth, summaryLabelH);
            _lblQuoteTermsCaption.Location = new Point(COL_PROC_COST + textColWidth + gap, textBlockTop);
            _lblQuoteTermsCaption.Size = new Size(textColWidth, summaryLabelH);
            int textTop = textBlockTop + summaryHeaderBand;
            // The text boxes fill the rest of the quote section down to its bottom padding, but
            // are never shorter than SummaryHeight.
            int textH = Math.Max(summaryRowsH, _sectionQuote.Height - textTop - sectionPad);
            _txtQuoteNotes.Location = new Point(COL_PROC_COST, textTop);
            _txtQuoteNotes.Size = new Size(textColWidth, textH);
            _txtQuoteTerms.Location = new Point(COL_PROC_COST + textColWidth + gap, textTop);
            _txtQuoteTerms.Size = new Size(textColWidth, textH);

            _sectionGeneral.Location = new Point(0, y);
            // The general section is at least as tall as the viewport area and tall enough to hold
            // its action bar at singleColumnHeight.
            _sectionGeneral.Size = new Size(availableWidth, Math.Max(allSectionHeight, singleColumnHeight + 32 + COL_PROC_COST));
            _tableGeneral.Location = new Point(COL_PROC_COST, 54);
            int actionsHeight = 32;
            int actionsGap = 10;
            const int generalTableH = 319;
            _tableGeneral.Size = new Size(availableWidth - 28, generalTableH);
            // The action bar sits 12 px below the fixed-height table, or lower at
            // singleColumnHeight when there is more room.
            int generalActionsTop = Math.Max(_tableGeneral.Bottom + 12, singleColumnHeight);
            _generalActionsPanel.Location = new Point(COL_PROC_COST, generalActionsTop);
            _generalActionsPanel.Size = new Size(availableWidth - 28, actionsHeight);
            _btnSaveSettings.Location = new Point(0, 0);
            _btnRestoreDefaults.Location = new Point(_btnSaveSettings.Right + actionsGap, 0);

            _sectionRates.Location = new Point(0, y);
            _sectionRates.Size = new Size(availableWidth, Math.Max(allSectionHeight, singleColumnHeight + 32 + COL_PROC_COST));
            _ratesGrid.Location = new Point(COL_PROC_COST, 54);
            // The rates grid keeps at least 252 px; with the grid at 54 the action bar sits no
            // higher than 318, and if singleColumnHeight is 500 the bar moves to 500 and the grid
            // grows to 500 - 12 - 54 = 434 px.
            int configuredRatesTop = Math.Max(_ratesGrid.Top + 252 + 12, singleColumnHeight);
            int ratesHeight = Math.Max(252, configuredRatesTop - 12 - _ratesGrid.Top);
            _ratesGrid.Size = new Size(availableWidth - 28, ratesHeight);
            _ratesActionsPanel.Location = new Point(COL_PROC_COST, configuredRatesTop);
            _ratesActionsPanel.Size = new Size(availableWidth - 28, actionsHeight);
            _btnRateAdd.Location = new Point(0, 0);
            _btnRateRemove.Location = new Point(_btnRateAdd.Right + actionsGap, 0);
            _btnRateImport.Location = new Point(_btnRateRemove.Right + actionsGap, 0);

            // Exactly one section is visible for each of the three modes checked here; any other
            // mode value hides all three.
            _sectionQuote.Visible = _settingsPaneMode == SettingsPaneMode.Quote;
            _sectionGeneral.Visible = _settingsPaneMode == SettingsPaneMode.General;
            _sectionRates.Visible = _settingsPaneMode == SettingsPaneMode.Rates;

            // Content height follows the visible section so the scroll range matches what is
            // shown; the general section is the fallback for any mode other than Quote or Rates.
            Panel maxSectionPanel = _sectionGeneral;
            if (_settingsPaneMode == SettingsPaneMode.Quote) maxSectionPanel = _sectionQuote;
            else if (_settingsPaneMode == SettingsPaneMode.Rates) maxSectionPanel = _sectionRates;

            _settingsContent.Height = maxSectionPanel.Bottom + 12;
        }

        /// <summary>
        /// Scrolls the settings pane back to its top-left corner, doing nothing when the scroll
        /// panel is missing or disposed.
        /// </summary>
        private void NormalizeSettingsScroll()
        {
            if (_settingsScroll == null || _settingsScroll.IsDisposed) return;

            try
            {
                // Any exception from setting the scroll position is swallowed, leaving the current
                // position in place.
                _settingsScroll.AutoScrollPosition = new Point(0, 0);
            }
            catch
            {
                // Ignorar errores de estado transitorio del scroll.
            }
        }

        /// <summary>
        /// Raises the form's minimum size so the settings content fits, counting the title bar and
        /// borders outside the client area.
        /// </summary>
        private void UpdateMinimumWindowSize()
        {
            if (_sectionRates == null || _sectionGeneral == null)
                return;

            const int fixedSettingsHeight = 588;
            int compactContentMin = 294 + fixedSettingsHeight;
            // The difference between the outer and client heights is the window chrome; with 39 px
            // of chrome the minimum becomes max(850, 882 + 39) = 921.
            int chromeHeight = Height - ClientSize.Height;
            int minHeight = Math.Max(850, compactContentMin + chromeHeight);

            // The minimum width is at least 1200 and never lowered below the current MinimumSize
            // width.
            int minWidth = Math.Max(1200, MinimumSize.Width);

            // MinimumSize is assigned only when a value differs, so repeated calls leave an
            // unchanged form alone.
            if (MinimumSize.Height != minHeight || MinimumSize.Width != minWidth)
                MinimumSize = new Size(minWidth, minHeight);
        }

        /// <summary>
        /// Shrinks the window to fit the screen's working area less a 28 px margin; it never
        /// enlarges the window and never goes below MinimumSize.
        /// </summary>
        private void FitWindowToWorkingArea()
        {
            try
            {
                Rectangle workingArea = Screen.FromControl(this).WorkingArea;
                int margin = 28;
                // Because MinimumSize wins over the working area, on a small screen the window can
                // still end up taller or wider than the screen.
                int fitHeight = Math.Max(MinimumSize.Height, workingArea.Height - margin);
                int fitWidth = Math.Max(MinimumSize.Width, workingArea.Width - margin);

                if (Height > fitHeight)
                    Height = fitHeight;
                if (Width > fitWidth)
                    Width = fitWidth;
            }
            catch
            {
                // Si Screen.FromControl falla, mantenemos el tamaño actual.
            }
        }

        /// <summary>
        /// The factory methods below create unpositioned controls that share the dark background,
        /// primary text color and fonts; callers place them.
        /// </summary>
        private static TextBox MakeTextInput(int minWidth)
        {
            return new TextBox
            {
                MinimumSize = new Size(minWidth, 28),
                Height = 28,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(16, COL_UNIT, 30),
                ForeColor = ClrTextPrim,
                Font = FntNormal
            };
        }

        /// <summary>
        /// DropDown style lets the user type a value not in the list, while autocomplete suggests
        /// entries from the combo's own items.
        /// </summary>
        private static ComboBox MakeEditableCombo(int minWidth)
        {
            var combo = new ComboBox
            {
                MinimumSize = new Size(minWidth, 28),
                Height = 28,
                DropDownStyle = ComboBoxStyle.DropDown,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(16, COL_UNIT, 30),
                ForeColor = ClrTextPrim,
                Font = FntNormal,
                AutoCompleteMode = AutoCompleteMode.SuggestAppend,
                AutoCompleteSource = AutoCompleteSource.ListItems,
                MaxDropDownItems = COL_PROC_COST
            };
            return combo;
        }

        private static TextBox MakeMultilineInput()
        {
            return new TextBox
            {
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(16, COL_UNIT, 30),
                ForeColor = ClrTextPrim,
                Font = FntSmall
            };
        }

        /// <summary>
        /// Shows dates as day/month/year; the picker rejects any Value outside the MinDate to
        /// MaxDate window set here, so callers assigning Value must stay inside it.
        /// </summary>
        private static DateTimePicker MakeDateInput()
        {
            return new DateTimePicker
            {
                Format = DateTimePickerFormat.Custom,
                CustomFormat = "dd/MM/yyyy",
                MinDate = new DateTime(2020, 1, 1),
                MaxDate = new DateTime(2099, 12, 31),
                CalendarMonthBackground = Color.FromArgb(16, COL_UNIT, 30),
                CalendarForeColor = ClrTextPrim,
                CalendarTitleBackColor = Color.FromArgb(22, 24, 38),
                CalendarTitleForeColor = ClrTextPrim,
                CalendarTrailingForeColor = ClrTextSec,
                Height = 28,
                Font = FntNormal
            };
        }

        /// <summary>
        /// A list-only status combo; its first item, "Borrador", is also the default that
        /// ApplySettingsToUi and CaptureSettingsFromUi fall back to.
        /// </summary>
        private static ComboBox MakeCommercialStatusCombo()
        {
            var combo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Color.FromArgb(16, COL_UNIT, 30),
                ForeColor = ClrTextPrim,
                Font = FntNormal,
                FlatStyle = FlatStyle.Flat,
                Height = 28,
                MaxDropDownItems = 10
            };
            // ApplySettingsToUi finds the saved status with IndexOf, so a saved value must match
            // one of these strings exactly to be selected.
            combo.Items.AddRange(new object[] { "Borrador", "Oficial", "Enviado", "Aprobado", "Rechazado", "Vencido" });
            return combo;
        }

        private static Label MakeSectionSubLabel(string text)
        {
            return new Label
            {
                Text = text,
                AutoSize = false,
                Height = 16,
                ForeColor = ClrTextSec,
                BackColor = Color.Transparent,
                Font = FntSmall
            };
        }

        /// <summary>
        /// Builds a right-aligned spinner with thousands separators; decimals sets how many
        /// fractional digits are displayed and entered.
        /// </summary>
        private static NumericUpDown MakeNumeric(decimal min, decimal max, decimal increment, int decimals)
        {
            return new NumericUpDown
            {
                Minimum = min,
                Maximum = max,
                Increment = increment,
                DecimalPlaces = decimals,
                ThousandsSeparator = true,
                Height = 28,
                BackColor = Color.FromArgb(16, COL_UNIT, 30),
                ForeColor = ClrTextPrim,
                BorderStyle = BorderStyle.FixedSingle,
                Font = FntNormal,
                TextAlign = HorizontalAlignment.Right
            };
        }

        /// <summary>
        /// Builds a fixed-size caption label, 110 px wide, at the given position, with text
        /// vertically centered.
        /// </summary>
        private static Label MakeLabel(string text, int x, int y)
        {
            return new Label
            {
                Text = text,
                AutoSize = false,
                Location = new Point(x, y),
                Size = new Size(110, COL_UNIT),
                BackColor = Color.Transparent,
                ForeColor = ClrTextSec,
                Font = FntSmall,
                TextAlign = ContentAlignment.MiddleLeft
            };
        }

        private static ComboBox MakeCombo()
        {
            return new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                Font = FntNormal,
                BackColor = Color.FromArgb(16, COL_UNIT, 30),
                ForeColor = ClrTextPrim,
                IntegralHeight = false,
                MaxDropDownItems = COL_UNIT
            };
        }

        /// <summary>
        /// The box starts out showing placeholder text in the placeholder color; SearchBox_Leave
        /// restores the same string, so both must change together.
        /// </summary>
        private static TextBox MakeSearchBox()
        {
            return new TextBox
            {
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(16, COL_UNIT, 30),
                ForeColor = ClrPlaceholder,
                Font = FntNormal,
                Text = "Buscar por archivo, pieza, descripcion o material"
            };
        }

        /// <summary>
        /// Delegates to the shared theme helper at the origin; callers set the final location
        /// during layout.
        /// </summary>
        private static Button MakeButton(string text, int w, int h, Color bg, Color accent)
        {
            return AlredexFormTheme.CreateActionButton(text, 0, 0, w, h, bg, accent, FntSmallBold);
        }

        /// <summary>
        /// Chip width is the measured text width plus 24 px of padding, but at least 108; hover,
        /// checked and border colors are blends of the dark fill with the accent color.
        /// </summary>
        private static AlredexToggleChip MakeToggle(string text, bool isChecked, Color accent)
        {
            int width = Math.Max(108, TextRenderer.MeasureText(text, FntSmall).Width + 24);
            var toggle = new AlredexToggleChip
            {
                Text = text,
                Checked = isChecked,
                Size = new Size(width, 24),
                TextColor = ClrTextPrim,
                CheckedTextColor = Color.FromArgb(236, 247, 245),
                FillColor = Color.FromArgb(12, COL_UNIT, 28),
                FillHoverColor = Blend(Color.FromArgb(12, COL_UNIT, 28), accent, 0.16f),
                FillCheckedColor = Blend(Color.FromArgb(12, COL_UNIT, 28), accent, 0.24f),
                BorderColor = Blend(accent, ClrBorder, 0.56f),
                AccentColor = accent,
                Cursor = Cursors.Hand
            };
            return toggle;
        }

        /// <summary>
        /// On first focus, clears the placeholder and switches to the primary text color. The flag
        /// is cleared before Text is reset, so the TextChanged handler sees a real, empty query and
        /// reapplies the filter when a result is loaded.
        /// </summary>
        private void SearchBox_Enter(object sender, EventArgs e)
        {
            if (!_searchPlaceholderActive) return;
            _searchPlaceholderActive = false;
            _txtSearch.Text = "";
            _txtSearch.ForeColor = ClrTextPrim;
        }

        /// <summary>
        /// On losing focus with an empty or whitespace-only box, restores the placeholder. The flag
        /// is set before Text changes, so TextChanged ignores the placeholder instead of filtering
        /// on it.
        /// </summary>
        private void SearchBox_Leave(object sender, EventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(_txtSearch.Text)) return;
            _searchPlaceholderActive = true;
            _txtSearch.Text = "Buscar por archivo, pieza, descripcion o material";
            _txtSearch.ForeColor = ClrPlaceholder;
        }

        /// <summary>
        /// Filters only on real input and only once a result has been loaded into _currentResult.
        /// </summary>
        private void SearchBox_TextChanged(object sender, EventArgs e)
        {
            if (_searchPlaceholderActive || _currentResult == null) return;
            ApplySearchFilter();
        }

        /// <summary>
        /// Fills a section panel with its back color and draws a 1 px border; the rectangle is one
        /// pixel smaller than the panel so the right and bottom lines fall inside the client area.
        /// </summary>
        private void PaintSectionPanel(object sender, PaintEventArgs e)
        {
            var panel = sender as Panel;
            if (panel == null) return;

            using (var back = new SolidBrush(panel.BackColor))
                e.Graphics.FillRectangle(back, panel.ClientRectangle);

            using (var pen = new Pen(ClrBorder))
                e.Graphics.DrawRectangle(pen, 0, 0, panel.Width - 1, panel.Height - 1);
        }

        /// <summary>
        /// Paints a summary card like a section panel, then adds a 3 px accent strip along the
        /// bottom edge inside the border.
        /// </summary>
        private void PaintSummaryCard(object sender, PaintEventArgs e)
        {
            Panel panel = sender as Panel;
            if (panel == null) return;

            using (SolidBrush back = new SolidBrush(panel.BackColor))
                e.Graphics.FillRectangle(back, panel.ClientRectangle);

            using (Pen pen = new Pen(ClrBorder))
                e.Graphics.DrawRectangle(pen, 0, 0, panel.Width - 1, panel.Height - 1);

            // The card's accent color is found by matching the painted panel by reference; a panel
            // that is not a registered summary card gets no strip.
            SummaryCard meta = _summaryCards.FirstOrDefault(c => c.Panel == panel);
            if (meta != null)
            {
                using (SolidBrush accent = new SolidBrush(Color.FromArgb(210, meta.AccentColor)))
                    e.Graphics.FillRectangle(accent, 1, panel.Height - 3, panel.Width - 2, 3);
            }
        }

        /// <summary>
        /// Loads settings into the controls, using a fresh CostEstimatorSettings when null is
        /// passed and text defaults such as "Rev. 0", "1,5,10,50" and "USD" for blank fields.
        /// </summary>
        private void ApplySettingsToUi(CostEstimatorSettings settings)
        {
            settings = settings ?? new CostEstimatorSettings();
            // The customer catalog is loaded before the customer name is set into the text box.
            LoadCustomerCatalog(settings.CustomerCatalog);
            _txtQuoteCustomer.Text = settings.QuoteCustomerName ?? "";
            _txtQuoteNumber.Text = settings.QuoteNumber ?? "";
            _txtQuoteProject.Text = settings.QuoteProjectName ?? "";
            _txtQuoteRevision.Text = string.IsNullOrWhiteSpace(settings.QuoteRevision) ? "Rev. 0" : settings.QuoteRevision;
            _txtQuoteNotes.Text = settings.QuoteNotes ?? "";
            _txtQuoteTerms.Text = settings.QuoteCommercialTerms ?? "";
            _txtQuoteDeliveryLeadTime.Text = settings.QuoteDeliveryLeadTime ?? "";
            _txtQuotePaymentTerms.Text = settings.QuotePaymentTerms ?? "";
            _txtQuoteQuantityBreaks.Text = string.IsNullOrWhiteSpace(settings.QuoteQuantityBreaksCsv) ? "1,5,10,50" : settings.QuoteQuantityBreaksCsv;
            _dtQuoteIssue.Value = ParseSavedDate(settings.QuoteIssueDate, DateTime.Today);
            _dtQuoteValidUntil.Value = ParseSavedDate(settings.QuoteValidUntil, DateTime.Today.AddDays(15));
            _chkQuoteAutoNumber.Checked = settings.QuoteAutoNumberEnabled;
            SetNumericValue(_numQuoteDiscountPercent, settings.QuoteDiscountPercent);
            SetNumericValue(_numQuoteTaxPercent, settings.QuoteTaxPercent);

            // A blank status defaults to "Borrador"; a saved status not found among the items
            // selects the first item.
            if (_cbQuoteStatus.Items.Count > 0)
            {
                string statusValue = string.IsNullOrWhiteSpace(settings.QuoteStatus) ? "Borrador" : settings.QuoteStatus.Trim();
                int idx = _cbQuoteStatus.Items.IndexOf(statusValue);
                _cbQuoteStatus.SelectedIndex = idx >= 0 ? idx : 0;
            }

            _txtCurrency.Text = string.IsNullOrWhiteSpace(settings.CurrencySymbol) ? "USD" : settings.CurrencySymbol.Trim();
            // The lot quantity is clamped to at least 1 before being set on the control.
            SetNumericValue(_numLotQuantity, Math.Max(1, settings.LotQuantity));
            SetNumericValue(_numDefaultMaterialKg, settings.DefaultMaterialCostPerKg);
            SetNumericValue(_numDefaultSheetM2, settings.DefaultSheetCostPerSquareMeter);
            SetNumericValue(_numDefaultFinishM2, settings.DefaultFinishCostPerSquareMeter);
            SetNumericValue(_numCutPerMeter, settings.SheetCutCostPerMeter);
            SetNumericValue(_numBendCost, settings.BendCostPerBend);
            SetNumericValue(_numSolidProcessKg, settings.SolidProcessCostPerKg);
            SetNumericValue(_numSetupLot, settings.SetupCostPerLot);
            SetNumericValue(_numIndirectPercent, settings.IndirectPercent);
            SetNumericValue(_numMarkupPercent, settings.MarkupPercent);
            SetNumericValue(_numMinimumLeafCost, settings.MinimumLeafCost);
            _tglIncludeSubassemblies.Checked = settings.IncludeSubassemblies;
            _tglOmitSuppressed.Checked = settings.OmitSuppressed;
            _tglOmitVirtual.Checked = settings.OmitVirtual;
            _tglPreferArea.Checked = settings.PreferSheetAreaPricing;
            _tglGroupRepeated.Checked = settings.GroupRepeatedItems;
            _tglOpenExported.Checked = settings.OpenExportedDocumentAfterExport;
            _tglOpenFolder.Checked = settings.OpenExportFolderAfterExport;
            LoadRatesGrid(settings.MaterialRates);
            // Runs after every field has been filled, so quote numbering and the commercial
            // summary see the loaded values.
            EnsureQuoteNumber(false);
            UpdateCommercialSummary();
        }

        /// <summary>
        /// Builds a new settings object from the controls, copying the last output folder, quote
        /// sequence year and counter, manual overrides, history and scenarios from the currently
        /// stored settings so saving from the UI keeps them.
        /// </summary>
        private CostEstimatorSettings CaptureSettingsFromUi()
        {
            CostEstimatorSettings existing = AlredexSettings.Current.CostEstimator ?? new CostEstimatorSettings();
            var customerCatalog = SyncCustomerCatalog(existing.CustomerCatalog);
            // Text fields are trimmed, dates are written as yyyy-MM-dd with the invariant culture,
            // numeric controls are converted from decimal to double, and lot quantity is stored as
            // at least 1.
            return new CostEstimatorSettings
            {
                LastOutputFolder = existing.LastOutputFolder,
                QuoteCustomerName = (_txtQuoteCustomer.Text ?? "").Trim(),
                QuoteNumber = (_txtQuoteNumber.Text ?? "").Trim(),
                QuoteProjectName = (_txtQuoteProject.Text ?? "").Trim(),
                QuoteIssueDate = _dtQuoteIssue.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                QuoteValidUntil = _dtQuoteValidUntil.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                QuoteNotes = (_txtQuoteNotes.Text ?? "").Trim(),
                QuoteRevision = string.IsNullOrWhiteSpace(_txtQuoteRevision.Text) ? "Rev. 0" : (_txtQuoteRevision.Text ?? "").Trim(),
                QuoteStatus = _cbQuoteStatus.SelectedItem != null ? _cbQuoteStatus.SelectedItem.ToString() : "Borrador",
                QuoteDiscountPercent = (double)_numQuoteDiscountPercent.Value,
                QuoteTaxPercent = (double)_numQuoteTaxPercent.Value,
                QuoteDeliveryLeadTime = (_txtQuoteDeliveryLeadTime.Text ?? "").Trim(),
                QuotePaymentTerms = (_txtQuotePaymentTerms.Text ?? "").Trim(),
                QuoteCommercialTerms = (_txtQuoteTerms.Text ?? "").Trim(),
                QuoteQuantityBreaksCsv = string.IsNullOrWhiteSpace(_txtQuoteQuantityBreaks.Text) ? "1,5,10,50" : (_txtQuoteQuantityBreaks.Text ?? "").Trim(),
                QuoteAutoNumberEnabled = _chkQuoteAutoNumber.Checked,
                QuoteSequenceYear = existing.QuoteSequenceYear,
                QuoteSequenceCounter = existing.QuoteSequenceCounter,
                CurrencySymbol = string.IsNullOrWhiteSpace(_txtCurrency.Text) ? "USD" : _txtCurrency.Text.Trim(),
                IncludeSubassemblies = _tglIncludeSubassemblies.Checked,
                OmitSuppressed = _tglOmitSuppressed.Checked,
                OmitVirtual = _tglOmitVirtual.Checked,
                PreferSheetAreaPricing = _tglPreferArea.Checked,
                GroupRepeatedItems = _tglGroupRepeated.Checked,
                LotQuantity = Math.Max(1, (int)_numLotQuantity.Value),
                DefaultMaterialCostPerKg = (double)_numDefaultMaterialKg.Value,
                DefaultSheetCostPerSquareMeter = (double)_numDefaultSheetM2.Value,
                DefaultFinishCostPerSquareMeter = (double)_numDefaultFinishM2.Value,
                SheetCutCostPerMeter = (double)_numCutPerMeter.Value,
                BendCostPerBend = (double)_numBendCost.Value,
                SolidProcessCostPerKg = (double)_numSolidProcessKg.Value,
                SetupCostPerLot = (double)_numSetupLot.Value,
                IndirectPercent = (double)_numIndirectPercent.Value,
                MarkupPercent = (double)_numMarkupPercent.Value,
                MinimumLeafCost = (double)_numMinimumLeafCost.Value,
                OpenExportedDocumentAfterExport = _tglOpenExported.Checked,
                OpenExportFolderAfterExport = _tglOpenFolder.Checked,
                MaterialRates = CaptureRatesFromGrid(),
                ManualRowOverrides = CloneManualOverrides(existing.ManualRowOverrides),
                CustomerCatalog = customerCatalog,
                QuoteHistory = CloneQuoteHistory(existing.QuoteHistory),
                QuoteScenarios = CloneQuoteScenarios(existing.QuoteScenarios)
            };
        }
    }
}
