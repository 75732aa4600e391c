/*
 * Builds the dropdown of annotation (dimension) options, scans a SolidWorks model for the part and
 * assembly files it uses, and loads and saves the form's settings. The popup toggles write into
 * the `_anno*` fields and call `SaveSettings`. `LoadSettings` fills those same fields from
 * `AlredexSettings` and pushes them into any toggles already built through
 * `SyncAnnotationPopupState`, while `_isApplyingSettings` makes `SaveSettings` ignore the change
 * events this raises. The two scan routes, the visual tree walk and the feature walk, feed the
 * same three collections: `rutas` (occurrence count per path), `orden` (paths in first-seen order)
 * and `vistos` (component keys already handled).
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;

using System.Linq;
using System.Windows.Forms;


namespace GarsaLor
{
    public partial class FormGeneradorPlanos : Form
    {
        #region Annotation Popup

        /// <summary>
        /// Builds the popup lazily and only once. Controls are placed at fixed pixel positions
        /// inside a 280x160 card: the title at y=8, the toggle grid from y=30 to 114, and the
        /// checkbox at y=124.
        /// </summary>
        private void EnsureAnnotationPopup()
        {
            if (_annotationDropDown != null) return;
            // The tooltip must exist before any toggle is created, because
            // `CreateAnnotationPopupToggle` calls `SetToolTip` on this field and would throw on
            // null.
            _annotationToolTip = new ToolTip();

            var card = new Panel
            {
                BackColor = ClrCard2,
                Size = new Size(280, 160)
            };

            var lbl = new Label
            {
                Text = "Cotas",
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                ForeColor = ClrBlue,
                BackColor = Color.Transparent,
                AutoSize = true,
                Location = new Point(10, 8)
            };

            // Layout 4x2 para las 7 anotaciones
            var grid = new TableLayoutPanel
            {
                Location = new Point(8, 30),
                Size = new Size(264, 84),
                ColumnCount = 4,
                RowCount = 2,
                BackColor = Color.Transparent
            };
            // Four 25% columns and two 50% rows split the 264x84 grid into cells of about 66x42
            // px.
            for (int i = 0; i < 4; i++)
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));

            // Each toggle starts from its field's current value, and its callback writes the new
            // state back into that same field, which is what `SaveSettings` later reads.
            _annoMarkedBtn = CreateAnnotationPopupToggle("MD", _annoMarkedForDrawing, "Marcado para dibujo",
                v => _annoMarkedForDrawing = v);

            _annoNotMarkedBtn = CreateAnnotationPopupToggle("NMD", _annoNotMarkedForDrawing, "No marcado para dibujo",
                v => _annoNotMarkedForDrawing = v);

            _annoInstanceCountBtn = CreateAnnotationPopupToggle("N#", _annoInstanceCounts, "Nº total de instancias/revoluciones",
                v => _annoInstanceCounts = v);

            _annoToleranceBtn = CreateAnnotationPopupToggle("TOL", _annoToleranced, "Cotas con tolerancia",
                v => _annoToleranced = v);

            _annoHoleProfileBtn = CreateAnnotationPopupToggle("HP", _annoHoleWizardProfile, "Perfiles del Asistente para taladro",
                v => _annoHoleWizardProfile = v);

            _annoHoleLocationBtn = CreateAnnotationPopupToggle("HU", _annoHoleWizardLocation, "Ubicaciones del Asistente para taladro",
                v => _annoHoleWizardLocation = v);

            _annoHoleCalloutBtn = CreateAnnotationPopupToggle("AT", _annoHoleCallout, "Anotación de taladro",
                v => _annoHoleCallout = v);

            // Toggles are placed row by row, so the fourth cell of the second row stays empty.
            grid.Controls.Add(_annoMarkedBtn, 0, 0);
            grid.Controls.Add(_annoNotMarkedBtn, 1, 0);
            grid.Controls.Add(_annoInstanceCountBtn, 2, 0);
            grid.Controls.Add(_annoToleranceBtn, 3, 0);
            grid.Controls.Add(_annoHoleProfileBtn, 0, 1);
            grid.Controls.Add(_annoHoleLocationBtn, 1, 1);
            grid.Controls.Add(_annoHoleCalloutBtn, 2, 1);

            _annoUseSketchPlacementChk = new CheckBox
            {
                Text = "Utilizar colocación de cotas en croquis",
                Checked = _annoUseSketchPlacement,
                ForeColor = ClrTextPrim,
                BackColor = Color.Transparent,
                Font = FntSmall,
                AutoSize = true,
                Location = new Point(10, 124)
            };
            _annotationToolTip.SetToolTip(_annoUseSketchPlacementChk, "Mantiene la colocación de las cotas del croquis en el plano.");
            // Follows the same order as the toggles: update the field first, then save, because
            // `SaveSettings` reads the field rather than the checkbox.
            _annoUseSketchPlacementChk.CheckedChanged += (s, e) =>
            {
                _annoUseSketchPlacement = _annoUseSketchPlacementChk.Checked;
                SaveSettings();
            };

            card.Controls.Add(lbl);
            card.Controls.Add(grid);
            card.Controls.Add(_annoUseSketchPlacementChk);

            // Turning off `AutoSize`, using the card's size and removing padding makes the
            // dropdown exactly as large as the card, with no extra border space.
            var host = new ToolStripControlHost(card)
            {
                AutoSize = false,
                Size = card.Size,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };

            _annotationDropDown = new ToolStripDropDown
            {
                AutoSize = false,
                Padding = Padding.Empty,
                Margin = Padding.Empty
            };
            _annotationDropDown.Items.Add(host);
            _annotationDropDown.Size = card.Size;
            // The controls already hold these values. A CheckBox raises `CheckedChanged` only when
            // the value actually changes, so this call saves nothing unless a field changed in the
            // meantime.
            SyncAnnotationPopupState();
        }

        /// <summary>
        /// The icon key is stored in `Tag`, where `UpdateAnnotationToggleIcon` reads it to choose
        /// the drawing. The text is left empty so only the icon shows.
        /// </summary>
        private CheckBox CreateAnnotationPopupToggle(string iconKey, bool initialValue, string tooltip, Action<bool> onChanged)
        {
            var chk = new AlredexIconToggleButton
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                Margin = new Padding(4),
                Text = string.Empty,
                Tag = iconKey,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = ClrTextPrim,
                BackColor = ClrCard,
                Checked = initialValue,
                Cursor = Cursors.Hand,
                ImageAlign = ContentAlignment.MiddleCenter
            };
            _annotationToolTip.SetToolTip(chk, tooltip);

            // Order matters here. The style runs first so the border and icon match the new state,
            // the field is updated next, and saving comes last so the new value is written.
            // `Checked` was set in the initializer before this handler was attached, so building
            // the toggle does not trigger a save.
            chk.CheckedChanged += (s, e) =>
            {
                ApplyAnnotationToggleStyle(chk);
                onChanged?.Invoke(chk.Checked);
                SaveSettings();
            };

            // The initial state raised no event through the handler, so the style is applied once
            // by hand to give the starting border and icon.
            ApplyAnnotationToggleStyle(chk);
            return chk;
        }

        /// <summary>
        /// Checked draws in green and unchecked in red. The custom toggle gets an accent border and
        /// a repaint, while a plain CheckBox gets a flat border at alpha 190.
        /// </summary>
        private static void ApplyAnnotationToggleStyle(CheckBox chk)
        {
            if (chk == null) return;
            var color = chk.Checked ? ClrGreen : ClrRed;
            if (chk is AlredexIconToggleButton alredexToggle)
            {
                alredexToggle.BorderAccentColor = color;
                alredexToggle.Invalidate();
            }
            else
            {
                chk.FlatAppearance.BorderColor = Color.FromArgb(190, color);
            }
            // `ForeColor` must be set before the icon is regenerated, because the icon is drawn in
            // `chk.ForeColor`.
            chk.ForeColor = Color.FromArgb(235, color);
            UpdateAnnotationToggleIcon(chk);
        }

        private static void UpdateAnnotationToggleIcon(CheckBox chk)
        {
            if (chk == null) return;
            var key = chk.Tag as string ?? string.Empty;
            // A new bitmap is made on every style change. The previous image is disposed only
            // after it has been replaced, so its GDI resources are released without the control
            // ever holding a disposed image.
            var previous = chk.Image;
            chk.Image = CreateAnnotationIconBitmap(key, chk.ForeColor, new Size(26, 14));
            previous?.Dispose();
        }

        /// <summary>
        /// The caller owns the returned bitmap. Sizes are held to at least 12x10. For the 26x14
        /// size used here, w=26 and h=14, which gives a drawing rect of (1,1,24,12). Any key that
        /// is not recognised draws a plain rectangle.
        /// </summary>
        private static Bitmap CreateAnnotationIconBitmap(string iconKey, Color color, Size size)
        {
            int w = Math.Max(12, size.Width);
            int h = Math.Max(10, size.Height);
            var bmp = new Bitmap(w, h);
            using (var g = Graphics.FromImage(bmp))
            using (var pen = new Pen(color, 1.5f))
            using (var thinPen = new Pen(color, 1.1f))
            using (var fillBrush = new SolidBrush(color))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);

                var rect = new RectangleF(1f, 1f, w - 2f, h - 2f);

                if (iconKey == "MD" || iconKey == "NMD")
                {
                    // With rect (1,1,24,12), the arrow line sits at y=4 and runs from x=3 to x=23,
                    // with 3 px arrowheads at both ends. The box below it is about 9.1x3.4,
                    // centred at x≈8.4 and y≈8.6.
                    float y = rect.Top + rect.Height * 0.25f;
                    float left = rect.Left + 2f;
                    float right = rect.Right - 2f;

                    g.DrawLine(pen, left, y, right, y);
                    g.FillPolygon(fillBrush, new[] { new PointF(left, y), new PointF(left + 3f, y - 2f), new PointF(left + 3f, y + 2f) });
                    g.FillPolygon(fillBrush, new[] { new PointF(right, y), new PointF(right - 3f, y - 2f), new PointF(right - 3f, y + 2f) });

                    float rw = rect.Width * 0.38f;
                    float rh = rect.Height * 0.28f;
                    float rx = rect.Left + (rect.Width - rw) * 0.5f;
                    float ry = rect.Bottom - rh - 1f;
                    g.DrawRectangle(pen, rx, ry, rw, rh);

                    // `NMD` draws the same shape as `MD` with a diagonal strike from bottom-left
                    // to top-right.
                    if (iconKey == "NMD")
                        g.DrawLine(pen, rect.Left + 1f, rect.Bottom - 1f, rect.Right - 1f, rect.Top + 1f);
                }
                else if (iconKey == "N#")
                {
                    float cx = rect.Left + rect.Width * 0.5f;
                    float cy = rect.Top + rect.Height * 0.5f;
                    g.FillEllipse(fillBrush, cx - 1.6f, cy - 1.6f, 3.2f, 3.2f);

                    // Six small rings are placed at 60° steps on an ellipse with radii 5.5 and 4.0
                    // around the centre dot. With centre (13,7), the ring for i=0 sits at
                    // (18.5,7).
                    for (int i = 0; i < 6; i++)
                    {
                        double angle = (Math.PI * 2.0 * i) / 6.0;
                        float x = cx + (float)Math.Cos(angle) * 5.5f;
                        float y = cy + (float)Math.Sin(angle) * 4.0f;
                        g.DrawEllipse(thinPen, x - 1.3f, y - 1.3f, 2.6f, 2.6f);
                    }
                }
                else if (iconKey == "TOL")
                {
                    // A font is created and disposed on every call, because the bitmap is redrawn
                    // each time the toggle changes.
                    using (var font = new Font("Segoe UI", 7, FontStyle.Bold))
                    {
                        g.DrawString("X", font, fillBrush, rect.Left + 2f, rect.Top - 1f);
                        g.DrawString("±", font, fillBrush, rect.Left + rect.Width * 0.55f, rect.Top + rect.Height * 0.15f);
                    }
                }
                else if (iconKey == "HP")
                {
                    // A stepped outline. With rect (1,1,24,12), the points are (3,11), (3,3),
                    // (11.8,3), (11.8,7), (23,7).
                    var pts = new[]
                    {
                        new PointF(rect.Left + 2f, rect.Bottom - 2f),
                        new PointF(rect.Left + 2f, rect.Top + 2f),
                        new PointF(rect.Left + rect.Width * 0.45f, rect.Top + 2f),
                        new PointF(rect.Left + rect.Width * 0.45f, rect.Top + rect.Height * 0.5f),
                        new PointF(rect.Right - 2f, rect.Top + rect.Height * 0.5f)
                    };
                    g.DrawLines(pen, pts);
                }
                else if (iconKey == "HU")
                {
                    // A T shape, made of a top bar and a vertical stem, with a dot at the rect's
                    // vertical middle.
                    float cx = rect.Left + rect.Width * 0.5f;
                    float ty = rect.Top + 2f;
                    float my = rect.Top + rect.Height * 0.5f;
                    g.DrawLine(pen, rect.Left + 3f, ty, rect.Right - 3f, ty);
                    g.DrawLine(pen, cx, ty, cx, rect.Bottom - 2f);
                    g.FillEllipse(fillBrush, cx - 1.8f, my - 1.8f, 3.6f, 3.6f);
                }
                else if (iconKey == "AT")
                {
                    // A diameter glyph followed by a leader line that ends in a short tick at the
                    // top-right corner.
                    using (var font = new Font("Segoe UI Symbol", 8, FontStyle.Bold))
                    {
                        g.DrawString("⌀", font, fillBrush, rect.Left + 1f, rect.Top - 2f);
                    }
                    g.DrawLine(thinPen, rect.Left + rect.Width * 0.45f, rect.Bottom - 2f, rect.Right - 2f, rect.Top + 2f);
                    g.DrawLine(thinPen, rect.Right - 2f, rect.Top + 2f, rect.Right - 5f, rect.Top + 5f);
                }
                else
                {
                    g.DrawRectangle(pen, rect.Left + 3f, rect.Top + 2f, rect.Width - 6f, rect.Height - 4f);
                }
            }
            return bmp;
        }

        /// <summary>
        /// The null checks are needed because the popup may not have been built yet. The fields
        /// stay the source of truth, and `EnsureAnnotationPopup` reads them when it runs later. A
        /// value that differs fires the toggle's handler, which saves unless `_isApplyingSettings`
        /// is set.
        /// </summary>
        private void SyncAnnotationPopupState()
        {
            if (_annoMarkedBtn != null) _annoMarkedBtn.Checked = _annoMarkedForDrawing;
            if (_annoNotMarkedBtn != null) _annoNotMarkedBtn.Checked = _annoNotMarkedForDrawing;
            if (_annoInstanceCountBtn != null) _annoInstanceCountBtn.Checked = _annoInstanceCounts;
            if (_annoToleranceBtn != null) _annoToleranceBtn.Checked = _annoToleranced;
            if (_annoHoleProfileBtn != null) _annoHoleProfileBtn.Checked = _annoHoleWizardProfile;
            if (_annoHoleLocationBtn != null) _annoHoleLocationBtn.Checked = _annoHoleWizardLocation;
            if (_annoHoleCalloutBtn != null) _annoHoleCalloutBtn.Checked = _annoHoleCallout;
            if (_annoUseSketchPlacementChk != null) _annoUseSketchPlacementChk.Checked = _annoUseSketchPlacement;
        }

        #endregion Annotation Popup

        #region Tree Prescan

        /// <summary>
        /// Tries the feature tree root for 1 and then for 0, swallowing any COM errors. It returns
        /// false when no root is found, and otherwise reports whether the walk registered any
        /// component.
        /// </summary>
        private bool RecolectarDesdeArbolVisual(
            ModelDoc2 doc,
            Dictionary<string, int> rutas,
            List<string> orden,
            HashSet<string> vistos)
        {
            const int primaryTree = 1;
            const int fallbackTree = 0;

            ITreeControlItem root = null;
            try
            {
                var fm = doc.FeatureManager;
                if (fm != null)
                {
                    try { root = fm.GetFeatureTreeRootItem2(primaryTree); } catch { }
                    if (root == null)
                    {
                        try { root = fm.GetFeatureTreeRootItem2(fallbackTree); } catch { }
                    }
                }
            }
            catch { }
            if (root == null) return false;

            bool encontro = false;
            RecorrerNodosArbol(root, 0, rutas, orden, vistos, ref encontro);
            return encontro;
        }

        /// <summary>
        /// Walks siblings with `GetFirstChild` and `GetNext`. Component nodes (`ObjectType` 2)
        /// other than the root are registered and entered at depth+1. Non-component nodes are
        /// entered only at depth 0, and only when `DebeTraversarNodo` allows it, keeping depth at
        /// 0. Because of this, top-level folders (even nested ones) are searched, but non-component
        /// nodes under a component are not.
        /// </summary>
        private void RecorrerNodosArbol(
            ITreeControlItem parent,
            int depth,
            Dictionary<string, int> rutas,
            List<string> orden,
            HashSet<string> vistos,
            ref bool encontro)
        {
            const int componentItemType = 2;

            ITreeControlItem child = null;
            try { child = parent.GetFirstChild(); } catch { }

            while (child != null)
            {
                bool isComponent = false;
                try { isComponent = child.ObjectType == componentItemType; } catch { }

                if (isComponent)
                {
                    IComponent2 comp = null;
                    try { comp = child.Object as IComponent2; } catch { }
                    if (comp != null && !comp.IsRoot())
                    {
                        var key = GenerarClaveComponente(comp);
                        // A blank key skips deduplication, so that node is always registered and
                        // entered. A key already in `vistos` skips both the node and its whole
                        // subtree.
                        if (string.IsNullOrWhiteSpace(key) || vistos.Add(key))
                        {
                            var path = comp.GetPathName();
                            RegistrarRutaPlanos(path, rutas, orden);
                            encontro = true;
                            RecorrerNodosArbol(child, depth + 1, rutas, orden, vistos, ref encontro);
                        }
                    }
                }
                else if (depth == 0 && DebeTraversarNodo(child))
                {
                    RecorrerNodosArbol(child, depth, rutas, orden, vistos, ref encontro);
                }

                // If `GetNext` fails, the sibling loop ends. Errors on a single node are swallowed
                // so the rest of the scan can continue.
                try { child = child.GetNext(); } catch { break; }
            }
        }

        /// <summary>
        /// Walks the model's features and takes those whose specific feature is a non-root
        /// component. `encontro` becomes true as soon as one such feature is seen, even if
        /// `ProcesarComponentePlanos` then skips it as a duplicate.
        /// </summary>
        private bool RecolectarDesdeFeatureManager(
            ModelDoc2 doc,
            Dictionary<string, int> rutas,
            List<string> orden,
            HashSet<string> vistos)
        {
            bool encontro = false;
            try
            {
                var feat = doc.FirstFeature() as Feature;
                while (feat != null)
                {
                    try
                    {
                        var obj = feat.GetSpecificFeature2() as IComponent2;
                        if (obj != null && !obj.IsRoot())
                        {
                            // Any exception thrown during the recursion is caught by the
                            // per-feature catch, so paths registered before the failure remain in
                            // `rutas`.
                            ProcesarComponentePlanos(obj, rutas, orden, vistos);
                            encontro = true;
                        }
                    }
                    catch { }

                    try { feat = feat.GetNextFeature() as Feature; }
                    catch { break; }
                }
            }
            catch { }
            return encontro;
        }

        /// <summary>
        /// Recurses through `GetChildren` instead of the visual tree. It uses the same dedupe rule:
        /// a blank key is never deduplicated, and a key seen before stops that branch.
        /// </summary>
        private void ProcesarComponentePlanos(
            IComponent2 comp,
            Dictionary<string, int> rutas,
            List<string> orden,
            HashSet<string> vistos)
        {
            if (comp == null) return;

            var key = GenerarClaveComponente(comp);
            if (!string.IsNullOrWhiteSpace(key) && !vistos.Add(key)) return;

            var path = comp.GetPathName();
            RegistrarRutaPlanos(path, rutas, orden);

            var children = comp.GetChildren() as object[];
            if (children == null) return;

            foreach (var o in children)
            {
                var child = o as IComponent2;
                if (child != null) ProcesarComponentePlanos(child, rutas, orden, vistos);
            }
        }

        /// <summary>
        /// Prefers the select-by-ID string, then `Name2`, and returns an empty string if both fail
        /// or are blank. Callers treat the empty string as "do not deduplicate".
        /// </summary>
        private static string GenerarClaveComponente(IComponent2 comp)
        {
            if (comp == null) return string.Empty;

            try
            {
                var id = comp.GetSelectByIDString();
                if (!string.IsNullOrWhiteSpace(id)) return id;
            }
            catch { }

            try
            {
                var name = comp.Name2;
                if (!string.IsNullOrWhiteSpace(name)) return name;
            }
            catch { }

            return string.Empty;
        }

        /// <summary>
        /// Accepts only `.sldprt` and `.sldasm`, compared case-insensitively. The first sighting
        /// appends the path to `orden` with a count of 1, and later sightings only increase the
        /// count. For example, a part met three times gives `rutas[path]=3` and appears once in
        /// `orden`, at the position where it was first seen.
        /// </summary>
        private static void RegistrarRutaPlanos(
            string path,
            Dictionary<string, int> rutas,
            List<string> orden)
        {
            if (string.IsNullOrEmpty(path)) return;

            var ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext != ".sldprt" && ext != ".sldasm") return;

            int count;
            if (rutas.TryGetValue(path, out count)) rutas[path] = count + 1;
            else { rutas[path] = 1; orden.Add(path); }
        }

        /// <summary>
        /// The node text is trimmed and lowercased. If the text is blank or cannot be read, the
        /// node is traversed.
        /// </summary>
        private static bool DebeTraversarNodo(ITreeControlItem node)
        {
            string text = "";
            try { text = (node.Text ?? "").Trim().ToLowerInvariant(); } catch { }
            if (string.IsNullOrWhiteSpace(text)) return true;

            var exclude = new[]
            {
                "relaciones de posicion", "mates",
                "historial", "history",
                "sensores", "sensors",
                "anotaciones", "annotations",
                "origen", "origin",
                "ecuaciones", "equations",
                "estado de visualizacion", "display state",
                "luces", "lights",
                "camaras", "cameras"
            };

            // This is a substring match, so any label that contains one of these Spanish or
            // English folder names anywhere is skipped.
            foreach (var token in exclude)
                if (text.Contains(token)) return false;
            return true;
        }

        #endregion Tree Prescan

        #region Settings

        /// <summary>
        /// Builds a lowercased, trimmed `ruta|config|numpieza` key, where nulls become empty
        /// strings. For example, Ruta `"Pieza.SLDPRT "`, Config `"Default"` and a null NumPieza
        /// give `"pieza.sldprt|default|"`. A null row returns `""`.
        /// </summary>
        private static string BuildComponentSelectionKey(ComponentRow row)
        {
            if (row == null) return "";
            var ruta = (row.Ruta ?? "").Trim().ToLowerInvariant();
            var config = (row.Config ?? "").Trim().ToLowerInvariant();
            var numPieza = (row.NumPieza ?? "").Trim().ToLowerInvariant();
            return ruta + "|" + config + "|" + numPieza;
        }

        /// <summary>
        /// Unchecks every row, then checks only the first row when `defaultCheckedForPart` is true.
        /// No saved keys are read here. Each cell change can raise `CellValueChanged`, which
        /// triggers a save once the events are wired.
        /// </summary>
        private void ApplySavedComponentSelections(bool defaultCheckedForPart)
        {
            if (_dgvComponents == null || _components.Count == 0) return;

            for (int i = 0; i < _dgvComponents.Rows.Count; i++)
                _dgvComponents.Rows[i].Cells["chk"].Value = false;

            if (defaultCheckedForPart && _dgvComponents.Rows.Count > 0)
                _dgvComponents.Rows[0].Cells["chk"].Value = true;
        }

        /// <summary>
        /// The flag makes this method idempotent. Wiring twice would attach duplicate handlers and
        /// save several times per change. Controls used without a null check must already exist
        /// before this is called.
        /// </summary>
        private void WireAutoSaveEvents()
        {
            if (_autoSaveWired) return;
            _autoSaveWired = true;

            _cbConfig.SelectedIndexChanged += (s, e) => SaveSettings();
            _txtTemplate.TextChanged += (s, e) => SaveSettings();
            _txtOutputFolder.TextChanged += (s, e) => SaveSettings();

            // Both events are handled so that a scale typed into the editable combo is saved as
            // well as a scale picked from the list.
            _cbGlobalScale.SelectedIndexChanged += (s, e) => SaveSettings();
            _cbGlobalScale.TextChanged += (s, e) => SaveSettings();

            _chkSaveSlddrw.CheckedChanged += (s, e) => SaveSettings();
            _chkExportPdf.CheckedChanged += (s, e) => SaveSettings();
            _chkExportDxf.CheckedChanged += (s, e) => SaveSettings();
            _chkExportDwg.CheckedChanged += (s, e) => SaveSettings();
            _chkGenerarLogExport.CheckedChanged += (s, e) => SaveSettings();
            _chkOpenAfter.CheckedChanged += (s, e) => SaveSettings();
            _chkSobreescribir.CheckedChanged += (s, e) => SaveSettings();

            if (_chkMismaPlantilla != null)
                _chkMismaPlantilla.CheckedChanged += (s, e) => SaveSettings();
            if (_cbTplAsm != null)
                _cbTplAsm.SelectedIndexChanged += (s, e) => SaveSettings();
            if (_cbTplPieza != null)
                _cbTplPieza.SelectedIndexChanged += (s, e) => SaveSettings();

            // Switching radio buttons raises `CheckedChanged` on both the old and the new button,
            // so one change saves twice.
            if (_rbNomDoc != null) _rbNomDoc.CheckedChanged += (s, e) => SaveSettings();
            if (_rbNomConfig != null) _rbNomConfig.CheckedChanged += (s, e) => SaveSettings();
            if (_rbNumPieza != null) _rbNumPieza.CheckedChanged += (s, e) => SaveSettings();

            if (_rbTodo != null) _rbTodo.CheckedChanged += (s, e) => SaveSettings();
            if (_rbSoloNivel != null) _rbSoloNivel.CheckedChanged += (s, e) => SaveSettings();
            if (_rbSoloPiezas != null) _rbSoloPiezas.CheckedChanged += (s, e) => SaveSettings();
            if (_chkToolBox != null) _chkToolBox.CheckedChanged += (s, e) => SaveSettings();

            if (_dgvComponents != null)
            {
                // Committing at once makes a checkbox click raise `CellValueChanged` straight
                // away, instead of only when the cell loses edit mode.
                _dgvComponents.CurrentCellDirtyStateChanged += (s, e) =>
                {
                    if (_dgvComponents.IsCurrentCellDirty)
                        _dgvComponents.CommitEdit(DataGridViewDataErrorContexts.Commit);
                };
                _dgvComponents.CellValueChanged += (s, e) => SaveSettings();
                _dgvComponents.CellEndEdit += (s, e) => SaveSettings();
            }
        }

        /// <summary>
        /// `_isApplyingSettings` stays true throughout, so the control events fired here do not
        /// save half-loaded state. The inner catch means a failure leaves the settings partly
        /// applied, and `finally` always clears the flag and repaints the preview.
        /// </summary>
        private void LoadSettings()
        {
            _isApplyingSettings = true;
            try
            {
                try
                {
                    var cfg = AlredexSettings.Current.GeneradorPlanos;

                    if (_cbPreviewOrientation != null)
                    {
                        // A stored `PaperSizeIndex` of 1 selects item 1. Any other value selects
                        // item 0.
                        int oi = cfg.PaperSizeIndex == 1 ? 1 : 0;
                        if (oi >= 0 && oi < _cbPreviewOrientation.Items.Count)
                            _cbPreviewOrientation.SelectedIndex = oi;
                    }

                    // The index is applied first and the text afterwards, so a saved custom scale
                    // text overrides the list selection.
                    if (cfg.ScaleIndex >= 0 && cfg.ScaleIndex < _cbGlobalScale.Items.Count)
                        _cbGlobalScale.SelectedIndex = cfg.ScaleIndex;
                    if (!string.IsNullOrWhiteSpace(cfg.ScaleText))
                        _cbGlobalScale.Text = cfg.ScaleText;

                    if (!string.IsNullOrWhiteSpace(cfg.LastModelConfigName))
                    {
                        // The config name is matched case-insensitively against `_configNames`,
                        // and the index found is used directly in `_cbConfig`.
                        int ci = Array.FindIndex(_configNames,
                            c => string.Equals(c, cfg.LastModelConfigName, StringComparison.OrdinalIgnoreCase));
                        if (ci >= 0 && ci < _cbConfig.Items.Count) _cbConfig.SelectedIndex = ci;
                    }

                    // A template or output folder is restored only if it still exists on disk.
                    // Otherwise the current text is left as it is.
                    if (!string.IsNullOrWhiteSpace(cfg.LastTemplate) && File.Exists(cfg.LastTemplate))
                        _txtTemplate.Text = cfg.LastTemplate;
                    if (!string.IsNullOrWhiteSpace(cfg.LastOutputFolder) && Directory.Exists(cfg.LastOutputFolder))
                        _txtOutputFolder.Text = cfg.LastOutputFolder;

                    _chkSaveSlddrw.Checked = cfg.SaveSlddrw;
                    _chkExportPdf.Checked = cfg.ExportPdf;
                    _chkExportDxf.Checked = cfg.ExportDxf;
                    _chkExportDwg.Checked = cfg.ExportDwg;
                    _chkGenerarLogExport.Checked = cfg.GenerateExportLog;
                    _chkOpenAfter.Checked = cfg.OpenAfter;
                    // The fields are set first and then pushed into the popup. If the popup does
                    // not exist yet, the sync does nothing and the popup picks the fields up when
                    // it is built.
                    _annoMarkedForDrawing = cfg.DimMarkedForDrawing;
                    _annoNotMarkedForDrawing = cfg.DimNotMarkedForDrawing;
                    _annoInstanceCounts = cfg.DimInstanceCounts;
                    _annoToleranced = cfg.DimToleranced;
                    _annoHoleWizardProfile = cfg.HoleWizardProfileDimensions;
                    _annoHoleWizardLocation = cfg.HoleWizardLocationDimensions;
                    _annoHoleCallout = cfg.HoleCallouts;
                    _annoUseSketchPlacement = cfg.UseSketchDimPlacement;
                    SyncAnnotationPopupState();
                    if (_chkSobreescribir != null) _chkSobreescribir.Checked = cfg.OverwriteExisting;

                    if (_rbNomDoc != null && _rbNomConfig != null && _rbNumPieza != null)
                    {
                        // 0 selects the document name, 1 the configuration, and any other value
                        // the part number. `SaveSettings` writes 2 for the part number.
                        switch (cfg.NamingMode)
                        {
                            case 0: _rbNomDoc.Checked = true; break;
                            case 1: _rbNomConfig.Checked = true; break;
                            default: _rbNumPieza.Checked = true; break;
                        }
                    }

                    // Assembly-only options. Scope 1 means only the current level, 2 means only
                    // parts, and any other value means everything.
                    if (_isAssembly)
                    {
                        if (_chkMismaPlantilla != null)
                            _chkMismaPlantilla.Checked = cfg.UseSameTemplate;

                        if (_rbTodo != null && _rbSoloNivel != null && _rbSoloPiezas != null)
                        {
                            switch (cfg.AssemblyScopeMode)
                            {
                                case 1: _rbSoloNivel.Checked = true; break;
                                case 2: _rbSoloPiezas.Checked = true; break;
                                default: _rbTodo.Checked = true; break;
                            }
                        }

                        if (_chkToolBox != null)
                            _chkToolBox.Checked = cfg.IncludeToolBox;
                    }

                    // This still runs with `_isApplyingSettings` set, so any control changes it
                    // makes are not saved.
                    ApplyViewLayoutForCurrentOrientation(cfg, true);
                }
                catch { }
            }
            finally
            {
                _isApplyingSettings = false;
                _panelPreview?.Invalidate();
            }
        }

        /// <summary>
        /// Does nothing while settings are being loaded. Otherwise it copies the control and field
        /// state into the shared settings object and persists it, swallowing any error.
        /// </summary>
        private void SaveSettings()
        {
            if (_isApplyingSettings) return;
            try
            {
                var cfg = AlredexSettings.Current.GeneradorPlanos;

                // A missing orientation combo counts as index 0.
                cfg.PaperSizeIndex = (_cbPreviewOrientation?.SelectedIndex ?? 0) == 1 ? 1 : 0;
                cfg.ProjectionIndex = 0;
                // `ScaleIndex` can be -1 when the scale was typed by hand. `LoadSettings` then
                // skips the index and relies on `ScaleText`.
                cfg.ScaleIndex = _cbGlobalScale.SelectedIndex;
                cfg.ScaleText = _cbGlobalScale.Text?.Trim() ?? "";
                cfg.LastModelConfigName = _cbConfig.SelectedItem?.ToString() ?? "";
                cfg.LastTemplate = _txtTemplate.Text ?? "";
                cfg.LastOutputFolder = _txtOutputFolder.Text ?? "";
                cfg.SaveSlddrw = _chkSaveSlddrw.Checked;
                cfg.ExportPdf = _chkExportPdf.Checked;
                cfg.ExportDxf = _chkExportDxf.Checked;
                cfg.ExportDwg = _chkExportDwg.Checked;
                cfg.GenerateExportLog = _chkGenerarLogExport?.Checked == true;
                cfg.OpenAfter = _chkOpenAfter.Checked;
                cfg.DimMarkedForDrawing = _annoMarkedForDrawing;
                cfg.DimNotMarkedForDrawing = _annoNotMarkedForDrawing;
                cfg.DimInstanceCounts = _annoInstanceCounts;
                cfg.DimToleranced = _annoToleranced;
                cfg.HoleWizardProfileDimensions = _annoHoleWizardProfile;
                cfg.HoleWizardLocationDimensions = _annoHoleWizardLocation;
                cfg.HoleCallouts = _annoHoleCallout;
                cfg.UseSketchDimPlacement = _annoUseSketchPlacement;
                cfg.OverwriteExisting = _chkSobreescribir?.Checked == true;
                // If neither of the first two radio buttons is checked, the mode stored is 2.
                cfg.NamingMode = _rbNomDoc?.Checked == true ? 0 : _rbNomConfig?.Checked == true ? 1 : 2;

                if (_isAssembly)
                {
                    // `UseSameTemplate` defaults to true when the checkbox does not exist.
                    cfg.UseSameTemplate = _chkMismaPlantilla?.Checked ?? true;
                    cfg.TemplateAssembly = GetSelectedTemplatePath(_cbTplAsm);
                    cfg.TemplatePart = GetSelectedTemplatePath(_cbTplPieza);
                    cfg.AssemblyScopeMode = _rbSoloNivel?.Checked == true ? 1
                        : _rbSoloPiezas?.Checked == true ? 2 : 0;
                    cfg.IncludeToolBox = _chkToolBox?.Checked == true;
                }

                // Cleared on every save, and nothing in this method adds keys back.
                cfg.SelectedComponentKeys.Clear();

                // Conserva los layouts de las demás orientaciones sin tocarlos.
                string activeOrientation = GetCurrentOrientationKey();
                // Entries for other orientations are copied as new objects with their normalized
                // key. For example, with saved entries for orientations A and B while A is active,
                // B's entries are kept and A's are replaced by the current views.
                var layouts = new List<GeneradorPlanosViewPos>();
                if (cfg.ViewPositions != null)
                {
                    foreach (var vp in cfg.ViewPositions)
                    {
                        if (vp == null) continue;
                        var key = NormalizeOrientationKey(vp.Orientation);
                        if (string.IsNullOrWhiteSpace(key)) continue; // layout legacy sin orientación
                        if (key == activeOrientation) continue;       // se reescribe con las vistas actuales
                        layouts.Add(new GeneradorPlanosViewPos
                        {
                            SwViewName = vp.SwViewName,
                            Orientation = key,
                            PosX = vp.PosX,
                            PosY = vp.PosY,
                            Enabled = vp.Enabled
                        });
                    }
                }
                // Positions are held to the range 0.04 to 0.96. For example, PosX 1.2 is stored as
                // 0.96 and -0.1 as 0.04.
                foreach (var v in _views)
                {
                    layouts.Add(new GeneradorPlanosViewPos
                    {
                        SwViewName = v.SwViewName,
                        Orientation = activeOrientation,
                        PosX = Math.Max(0.04, Math.Min(0.96, v.PosX)),
                        PosY = Math.Max(0.04, Math.Min(0.96, v.PosY)),
                        Enabled = v.Enabled
                    });
                }
                // The whole list is replaced, which also drops entries that had no orientation.
                cfg.ViewPositions = layouts;

                AlredexSettings.Save();
            }
            catch { }
        }

        #endregion Settings
    }
}
