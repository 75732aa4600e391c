/*
 * Draws a single search bar that filters registered actions by name, description or keywords and
 * lists the matches in a floating panel. The panel is a child of the topmost ancestor, so it can
 * sit over sibling controls below the bar. Typing refilters the list and repositions and resizes
 * the panel. The mouse and the arrow keys share the filtered list, and Enter, a click or a license
 * check decides whether an action runs. _licensed is injected from outside, and while it is false,
 * rows that need a license are dimmed and refuse to run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GarsaLor
{
    /// <summary>
    /// Paleta de comandos rápida — navegación emergente arriba del TabControl.
    ///
    /// Muestra un cuadro de búsqueda que redirige a las herramientas.
    /// Es flotante sobre el TabControl sin ocultarlo (emergente).
    /// </summary>
    public class AlredexCommandPalette : Control
    {
        // ── Colores ──────────────────────────────────────
        private static readonly Color C_BG = Color.FromArgb(12, 13, 20);
        private static readonly Color C_OVERLAY = Color.FromArgb(16, 18, 28);
        private static readonly Color C_BORDER = Color.FromArgb(35, 38, 58);
        private static readonly Color C_ROW_HOVER = Color.FromArgb(24, 27, 42);
        private static readonly Color C_ACCENT = Color.FromArgb(0, 210, 215);
        private static readonly Color C_TEXT_PRIM = Color.FromArgb(228, 230, 244);
        private static readonly Color C_TEXT_SEC = Color.FromArgb(100, 108, 148);
        private static readonly Color C_TEXT_DIM = Color.FromArgb(50, 55, 85);
        private static readonly Color C_PLACEHOLDER = Color.FromArgb(60, 65, 95);

        // ── Layout ───────────────────────────────────────
        private const int SEARCH_H = 34;
        private const int ROW_H = 46;          // altura de fila en overlay
        private const int MAX_VISIBLE = 6;     // filas visibles max en overlay
        private const int ICON_W = 40;

        // ── Estado ───────────────────────────────────────
        private readonly List<PaletteAction> _allActions = new List<PaletteAction>();
        /// <summary>
        /// Rebuilt on every filter pass. _hoverIdx and _keyboardIdx are indexes into this list, and
        /// -1 means no row.
        /// </summary>
        private List<PaletteAction> _filtered = new List<PaletteAction>();
        private bool _licensed = true;          // estado de licencia inyectado post-Init
        private int _hoverIdx = -1;
        private int _keyboardIdx = -1;

        // ── Controles internos ───────────────────────────
        private readonly TextBox _searchBox;
        private readonly Panel _overlay;      // panel emergente flotante sobre el TabControl

        // ── Fuentes ──────────────────────────────────────
        private readonly Font _fIcon = new Font("Segoe UI Symbol", 14f);
        private readonly Font _fName = new Font("Segoe UI Semibold", 8.5f, FontStyle.Bold);
        private readonly Font _fDesc = new Font("Segoe UI", 7.5f);
        private readonly Font _fSearch = new Font("Segoe UI", 9f);
        private readonly Font _fBadge = new Font("Segoe UI", 7f, FontStyle.Bold);
        private readonly Font _fEmpty = new Font("Segoe UI", 8.5f, FontStyle.Italic);
        private readonly Font _fLoupe = new Font("Segoe UI Symbol", 11f);
        private readonly Font _fHint = new Font("Segoe UI", 7.5f, FontStyle.Italic);

        // ═══════════════════════════════════════════════

        public AlredexCommandPalette()
        {
            // Custom double-buffered painting. ResizeRedraw repaints the whole bar when it is
            // resized.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

            // The overlay is later placed at y = SEARCH_H in this control's coordinates, so it
            // starts right under the bar.
            Height = SEARCH_H;
            BackColor = C_BG;

            // Caja de búsqueda visible siempre
            _searchBox = new TextBox
            {
                BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(20, 22, 36),
                ForeColor = C_TEXT_PRIM,
                Font = _fSearch,
                Location = new Point(SEARCH_H, 8),  // después del 🔍 icon
                Width = 270
            };
            _searchBox.TextChanged += OnSearchChanged;
            // Invalidate repaints the focus border and loupe color. ShowOverlay only makes the
            // panel visible when the box already holds text.
            _searchBox.GotFocus += (s, ev) => { Invalidate(); ShowOverlay(); };
            _searchBox.LostFocus += OnSearchLostFocus;
            _searchBox.KeyDown += OnSearchKeyDown;
            Controls.Add(_searchBox);

            // Overlay flotante — se añade al FORM (padre top-level), no a este control
            _overlay = new Panel
            {
                Visible = false,
                BackColor = C_OVERLAY,
                AutoScroll = false
            };
            // NO se añade a Controls aquí — se añade al padre en OnParentChanged
            _overlay.Paint += OnOverlayPaint;
            // Hover and click share the same row math, so both resolve to the same row.
            _overlay.MouseMove += OnOverlayMouseMove;
            _overlay.MouseLeave += (s, ev) => { _hoverIdx = -1; _overlay.Invalidate(); };
            _overlay.MouseClick += OnOverlayClick;
        }

        /// <summary>Registra una acción en la paleta.</summary>
        public void RegisterAction(PaletteAction a) => _allActions.Add(a);

        /// <summary>Estado de licencia (inyectado post-Init). Repinta el overlay si está visible.</summary>
        public void SetLicensed(bool licensed)
        {
            // Only the overlay depends on the license flag, so the bar itself is not repainted.
            _licensed = licensed;
            if (_overlay.Visible) _overlay.Invalidate();
        }

        // ── Inyección en la jerarquía visual ────────────

        protected override void OnParentChanged(EventArgs e)
        {
            // Re-adding the overlay to another Controls collection moves it there. When this
            // control is unparented, GetRoot returns the control itself, so the overlay becomes
            // its own child.
            base.OnParentChanged(e);
            // Buscar el root (form) y añadir el overlay directamente ahí
            // para que pueda superponerse a TODOS los demás controles.
            var root = GetRoot();
            if (root != null && !root.Controls.Contains(_overlay))
                root.Controls.Add(_overlay);
        }

        /// <summary>
        /// Walks up the Parent chain to the topmost control, which is a form or a container not yet
        /// placed on one. It returns this control when it has no parent.
        /// </summary>
        private Control GetRoot()
        {
            Control c = this;
            while (c.Parent != null) c = c.Parent;
            return c;
        }

        // ── Posicionamiento del overlay en el root ──────

        private void PositionOverlay()
        {
            // The overlay is moved to the current top-level ancestor when an ancestor was parented
            // later. If no parent was ever assigned, positioning is skipped and the overlay keeps
            // its old bounds.
            var top = GetRoot();
            if (top != this && _overlay.Parent != top) top.Controls.Add(_overlay);
            var root = _overlay.Parent; // al ser hijo del root, Parent = root
            if (root == null) return;

            // Maps the bar's bottom-left corner from screen coordinates into root client
            // coordinates. For example, with the bar at screen (100,200) and the root's client
            // origin at screen (90,150), pt becomes (10,84).
            var pt = root.PointToClient(PointToScreen(new Point(0, SEARCH_H)));
            int visibleCount = Math.Min(_filtered.Count, MAX_VISIBLE);
            // With 9 matches, 6 rows give 6*46+8 = 284 px. No matches with text gives one row (54
            // px) for the empty message. Empty text gives height 0.
            int rows = _filtered.Count > 0 ? visibleCount : (string.IsNullOrEmpty(_searchBox.Text) ? 0 : 1);
            // The 8 px are the 4 px top offset used when painting rows plus 4 px below the last
            // row.
            int overlayH = rows * ROW_H + (rows > 0 ? 8 : 0);

            _overlay.Location = new Point(pt.X, pt.Y);
            // The width is the root's full client width, not this bar's width.
            _overlay.Size = new Size(root.ClientSize.Width, overlayH);
            // Keeps the panel above siblings that were added to the root after it.
            _overlay.BringToFront();
        }

        // ── Visibilidad del overlay ─────────────────────

        private void ShowOverlay()
        {
            // The filter must run before PositionOverlay, because the height comes from the new
            // _filtered count.
            FilterActions(_searchBox.Text);
            PositionOverlay();
            // Whitespace-only text yields an empty list but still shows the panel, sized for one
            // "no results" row.
            bool show = !string.IsNullOrEmpty(_searchBox.Text);
            _overlay.Visible = show;
            if (show) _overlay.Invalidate();
        }

        private void HideOverlay()
        {
            _overlay.Visible = false;
            // Clears both selections so a stale index is not reused when the panel next opens.
            _hoverIdx = _keyboardIdx = -1;
        }

        // ── Pintado de la barra de búsqueda ─────────────

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            var bounds = ClientRectangle;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            // Fondo
            using (var br = new SolidBrush(C_BG)) g.FillRectangle(br, bounds);

            // Caja de búsqueda redondeada
            bool focused = _searchBox.Focused;
            // Insets the rounded box 6 px horizontally and 5 px vertically. The 34 px bar height
            // leaves a 24 px tall box.
            var rSearch = new Rectangle(6, 5, bounds.Width - 12, bounds.Height - 10);
            using (var br = new SolidBrush(Color.FromArgb(20, 22, 36)))
                g.FillRoundedRect(br, rSearch, 6);
            using (var pen = new Pen(focused ? Color.FromArgb(90, C_ACCENT) : C_BORDER))
                g.DrawRoundedRect(pen, rSearch, 6);

            // Icono lupa — siempre visible (cyan si foco, dim si no)
            Color loupeColor = focused ? C_ACCENT : C_TEXT_DIM;
            using (var br = new SolidBrush(loupeColor))
            {
                var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                // The loupe fills about the first 28 px of the box, which is why the TextBox and
                // placeholder start at x = 34.
                g.DrawString("🔍", _fLoupe, br, new RectangleF(rSearch.X + 2, rSearch.Y, 26, rSearch.Height), fmt);
            }

            // Placeholder (desaparece al escribir)
            if (!focused && string.IsNullOrEmpty(_searchBox.Text))
            {
                using (var br = new SolidBrush(C_PLACEHOLDER))
                    g.DrawString("Buscar herramienta…  (escribe para filtrar)",
                        _fHint, br, new RectangleF(34, rSearch.Y, rSearch.Width - 44, rSearch.Height));
            }

            // Borde inferior
            using (var pen = new Pen(Color.FromArgb(25, 28, 44)))
                g.DrawLine(pen, 0, bounds.Height - 1, bounds.Width, bounds.Height - 1);
        }



        // ── Filtrado ──────────────────────────────────────

        private void FilterActions(string query)
        {
            // Returns before the keyboard index is touched, so only the non-empty branch reselects
            // a row.
            if (string.IsNullOrWhiteSpace(query)) { _filtered = new List<PaletteAction>(); return; }
            // Matching is a case-insensitive substring test on trimmed text. Results keep
            // registration order, so "lic" matches any action whose name, description or keywords
            // contain it in any case.
            var q = query.Trim().ToLowerInvariant();
            _filtered = _allActions.Where(a =>
                a.Name.ToLowerInvariant().Contains(q) ||
                a.Description.ToLowerInvariant().Contains(q) ||
                a.Keywords.ToLowerInvariant().Contains(q)
            ).ToList();
            // Preselects the first match so that Enter runs the top result right after typing.
            _keyboardIdx = _filtered.Count > 0 ? 0 : -1;
        }

        // ── Pintado del overlay ──────────────────────────

        private void OnOverlayPaint(object sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            var bounds = _overlay.ClientRectangle;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            using (var br = new SolidBrush(C_OVERLAY)) g.FillRectangle(br, bounds);

            // Borde superior
            using (var pen = new Pen(C_BORDER))
                g.DrawLine(pen, 0, 0, bounds.Width, 0);

            // Pairs with PositionOverlay's single-row height for text with no matches, so the
            // message is centered in that 54 px panel.
            if (_filtered.Count == 0)
            {
                using (var br = new SolidBrush(C_TEXT_DIM))
                {
                    var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                    g.DrawString("Sin resultados para esa búsqueda",
                        _fEmpty, br, new RectangleF(0, 0, bounds.Width, bounds.Height), fmt);
                }
                return;
            }

            // Only the first MAX_VISIBLE matches are drawn. The Down key is clamped to the same
            // limit.
            int visible = Math.Min(_filtered.Count, MAX_VISIBLE);
            for (int i = 0; i < visible; i++)
            {
                var a = _filtered[i];
                // Row i starts at i*46+4 and is 42 px tall, which leaves a 4 px gap. For example,
                // i = 2 spans y 96 to 137.
                int y = i * ROW_H + 4;
                var r = new Rectangle(6, y, bounds.Width - 12, ROW_H - 4);

                bool isKb = i == _keyboardIdx;
                bool isHover = i == _hoverIdx;
                // Blocked rows are still drawn and selectable. ExecuteAction shows a warning toast
                // instead of running them.
                bool blocked = a.RequiresLicense && !_licensed;

                // Fondo de fila
                if (isKb || isHover)
                    using (var br = new SolidBrush(C_ROW_HOVER))
                        g.FillRoundedRect(br, r, 5);

                // Borde acento de la fila seleccionada
                if (isKb)
                    using (var pen = new Pen(Color.FromArgb(55, C_ACCENT)))
                        g.DrawRoundedRect(pen, Rectangle.Inflate(r, -1, -1), 5);

                // Icono
                var iconColor = blocked ? Color.FromArgb(35, C_ACCENT) : Color.FromArgb(isHover || isKb ? 255 : 190, C_ACCENT);
                using (var br = new SolidBrush(iconColor))
                {
                    var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                    g.DrawString(a.Icon, _fIcon, br, new RectangleF(r.X, r.Y, ICON_W, r.Height), fmt);
                }

                // Nombre
                var nameColor = blocked ? Color.FromArgb(55, C_TEXT_PRIM) : C_TEXT_PRIM;
                using (var br = new SolidBrush(nameColor))
                    g.DrawString(a.Name, _fName, br, new RectangleF(r.X + ICON_W, r.Y + 5, r.Width - ICON_W - 8, 18));

                // Descripción
                var descColor = blocked ? Color.FromArgb(35, C_TEXT_SEC) : C_TEXT_SEC;
                using (var br = new SolidBrush(descColor))
                    g.DrawString(a.Description, _fDesc, br, new RectangleF(r.X + ICON_W, r.Y + 23, r.Width - ICON_W - 8, 16));

                // Badge "sin licencia"
                if (blocked)
                {
                    // The 70x14 badge sits 2 px inside the row's right edge and is vertically
                    // centered at (42-14)/2 = 14 px down.
                    var bx = new Rectangle(r.Right - 72, r.Y + (r.Height - 14) / 2, 70, 14);
                    using (var br = new SolidBrush(Color.FromArgb(18, 220, 80, 80)))
                        g.FillRoundedRect(br, bx, 4);
                    using (var pen = new Pen(Color.FromArgb(50, 220, 80, 80)))
                        g.DrawRoundedRect(pen, bx, 4);
                    using (var br = new SolidBrush(Color.FromArgb(140, 220, 80, 80)))
                    {
                        var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                        g.DrawString("Sin licencia", _fBadge, br, (RectangleF)bx, fmt);
                    }
                }

                // Separador inferior
                if (i < visible - 1)
                    using (var pen = new Pen(Color.FromArgb(22, 26, 40)))
                        g.DrawLine(pen, r.X + ICON_W, r.Bottom + 1, r.Right, r.Bottom + 1);
            }

            // Borde inferior del panel
            using (var pen = new Pen(C_BORDER))
                g.DrawLine(pen, 0, bounds.Height - 1, bounds.Width, bounds.Height - 1);
        }

        // ── Mouse en overlay ─────────────────────────────

        private void OnOverlayMouseMove(object sender, MouseEventArgs e)
        {
            // Inverts the row layout: e.Y = 100 gives 96/46 = 2. Integer division truncates toward
            // zero, so the top 4 px padding (e.Y 0 to 3) also maps to row 0.
            int idx = (e.Y - 4) / ROW_H;
            if (idx < 0 || idx >= _filtered.Count) idx = -1;
            if (idx != _hoverIdx) { _hoverIdx = idx; _overlay.Invalidate(); }
        }

        private void OnOverlayClick(object sender, MouseEventArgs e)
        {
            int idx = (e.Y - 4) / ROW_H;
            // The panel is at most MAX_VISIBLE rows tall, so a click can only land on a drawn row.
            if (idx >= 0 && idx < _filtered.Count) ExecuteAction(_filtered[idx]);
        }

        // ── Teclado ──────────────────────────────────────

        private void OnSearchKeyDown(object sender, KeyEventArgs e)
        {
            // Setting e.Handled stops the TextBox from also acting on these keys.
            switch (e.KeyCode)
            {
                case Keys.Down:
                    // Stops at the last drawn row. With an empty list the result is Min(x, -1) = -1,
                    // so no row is selected.
                    _keyboardIdx = Math.Min(_keyboardIdx + 1, Math.Min(_filtered.Count, MAX_VISIBLE) - 1);
                    _overlay.Invalidate();
                    e.Handled = true;
                    break;
                case Keys.Up:
                    _keyboardIdx = Math.Max(_keyboardIdx - 1, 0);
                    _overlay.Invalidate();
                    e.Handled = true;
                    break;
                case Keys.Return:
                    // The range check covers -1, which is set when there are no matches.
                    if (_keyboardIdx >= 0 && _keyboardIdx < _filtered.Count)
                        ExecuteAction(_filtered[_keyboardIdx]);
                    e.Handled = true;
                    break;
                case Keys.Escape:
                    // Clearing the text fires OnSearchChanged, which hides the panel because the
                    // text is empty. HideOverlay then resets both indexes.
                    _searchBox.Clear();
                    HideOverlay();
                    e.Handled = true;
                    break;
            }
        }

        private void ExecuteAction(PaletteAction a)
        {
            // The check runs before clearing, so on refusal the query and the open panel stay as
            // they were.
            if (a.RequiresLicense && !_licensed)
            {
                AlredexToast.ShowOnRoot(this, "Esta herramienta requiere licencia activa — ve a la pestaña Licencia.", ToastType.Warning, 4000);
                return;
            }
            // The palette is cleared and closed before the action runs. An action with a null
            // Execute just closes the palette.
            _searchBox.Clear();
            HideOverlay();
            a.Execute?.Invoke();
        }

        // ── Eventos de la caja de búsqueda ──────────────

        private void OnSearchChanged(object sender, EventArgs e)
        {
            // Repeats the ShowOverlay sequence. It also repaints the bar so the placeholder
            // follows the text.
            FilterActions(_searchBox.Text);
            PositionOverlay();
            bool show = !string.IsNullOrEmpty(_searchBox.Text);
            _overlay.Visible = show;
            if (show) _overlay.Invalidate();
            Invalidate();
        }

        /// <summary>
        /// Waits 160 ms and then checks focus again. If focus returns to the box or moves into the
        /// overlay within that window, the panel stays open. The continuation resumes on the UI
        /// thread through the WinForms synchronization context.
        /// </summary>
        private async void OnSearchLostFocus(object sender, EventArgs e)
        {
            await Task.Delay(160);
            if (!_overlay.ContainsFocus && !_searchBox.Focused)
            {
                HideOverlay();
                Invalidate();
            }
        }

        // ── Dispose ──────────────────────────────────────

        protected override void Dispose(bool disposing)
        {
            // The fonts are created per instance in field initializers, so each palette disposes
            // its own set here.
            if (disposing)
            {
                _fIcon?.Dispose(); _fName?.Dispose(); _fDesc?.Dispose();
                _fSearch?.Dispose(); _fBadge?.Dispose(); _fEmpty?.Dispose();
                _fLoupe?.Dispose(); _fHint?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
