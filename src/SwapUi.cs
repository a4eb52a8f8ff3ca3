/*
 * Shows modal WinForms dialogs inside AutoCAD for editing openings, components and stairs, and for
 * swapping a type. It also hooks a right-click menu item and a double-click handler that send the
 * selected tagged block to the matching edit command. Register attaches the menu extension for
 * block references and subscribes to BeginDoubleClick. OnPopup and OnEditClicked both ask
 * FirstSelectedMelbelix for the first tagged entity in the pickfirst selection, then pass it to
 * EditByKind. A double-click only stores the target in static fields, and the Idle handler opens
 * the edit. The dialog methods seed their out values with the current ones, so a cancel leaves the
 * caller's values as they were.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace FentaLix
{
    /// <summary>
    /// Edit a selected Melbelix object in place: a context-menu "Edit…" entry and a
    /// double-click handler on Melbelix-stamped blocks. The type list is family-scoped.
    /// </summary>
    public static class SwapUi
    {
        /// <summary>
        /// Modal editor for an existing opening: family-scoped type list (with a
        /// thumbnail preview), a width box, and a list of the four hands.
        /// Returns false on cancel. Pure UI — all geometry work stays in the caller.
        /// </summary>
        public static bool EditOpening(string family, string curType, double curWidth, int curHand,
            out string typeKey, out double width, out int hand)
        {
            // The out values are seeded first, so every false return (empty family or cancel) and
            // any unusable width box leave the caller's values as they were.
            typeKey = curType;
            width = curWidth;
            hand = curHand;
            // Copied into a List so FindIndex and positional indexing work. List rows are added in
            // the same order, so a row index is also an index into types, which the Paint handler
            // and the result read depend on.
            var types = new List<IObjectType>(TypeCatalog.ForFamily(family));
            // A family with no types returns false before any control is built, exactly like a
            // cancel.
            if (types.Count == 0) return false;

            // The using blocks dispose every control when the method leaves. All results are read
            // from the controls before that happens.
            using (var dlg = new Form())
            using (var list = new ListBox())
            using (var preview = new Panel())
            using (var wLbl = new Label())
            using (var wBox = new TextBox())
            using (var hLbl = new Label())
            using (var cboH = new ComboBox())
            using (var ok = new Button())
            using (var cancel = new Button())
            {
                dlg.Text = "Edit " + family;
                dlg.Width = 330; dlg.Height = 540;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.StartPosition = FormStartPosition.CenterScreen;
                dlg.MinimizeBox = false; dlg.MaximizeBox = false;

                list.Left = 12; list.Top = 12; list.Width = 294; list.Height = 180;
                foreach (var t in types) list.Items.Add(t.Display);
                // Matches the key without regard to case, so curType "door_a" selects key
                // "DOOR_A". An unknown key falls back to the first row, so a row is always
                // selected here.
                int sel = types.FindIndex(t => string.Equals(t.Key, curType, StringComparison.OrdinalIgnoreCase));
                list.SelectedIndex = sel >= 0 ? sel : 0;

                preview.Left = 12; preview.Top = 200; preview.Width = 294; preview.Height = 170;
                preview.BorderStyle = BorderStyle.FixedSingle;
                preview.BackColor = Color.White;
                // Repaints from the current type row and the current hand index, so changing
                // either control changes the thumbnail.
                preview.Paint += (s, e) =>
                {
                    if (list.SelectedIndex < 0) return;
                    PreviewRenderer.Draw(e.Graphics, preview.ClientSize.Width, preview.ClientSize.Height,
                        family, types[list.SelectedIndex].Key, cboH.SelectedIndex);
                };
                // Invalidate only queues a repaint; the Paint handler above does the drawing.
                list.SelectedIndexChanged += (s, e) => preview.Invalidate();

                wLbl.Left = 12; wLbl.Top = 384; wLbl.Width = 60; wLbl.Text = "Width";
                wBox.Left = 80; wBox.Top = 381; wBox.Width = 226;
                // Formatted in the invariant culture with at most three decimals. An untouched box
                // therefore returns the rounded value: 900.12345 is shown and read back as
                // 900.123.
                wBox.Text = curWidth.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

                hLbl.Left = 12; hLbl.Top = 416; hLbl.Width = 60; hLbl.Text = "Hand";
                cboH.Left = 80; cboH.Top = 413; cboH.Width = 226;
                cboH.DropDownStyle = ComboBoxStyle.DropDownList;
                cboH.Items.AddRange(new object[] { "0 — A / near", "1 — B / near", "2 — A / far", "3 — B / far" });
                // Clamps the hand into the four list rows: 5 becomes 3 and -1 becomes 0.
                cboH.SelectedIndex = Math.Max(0, Math.Min(3, curHand));
                cboH.SelectedIndexChanged += (s, e) => preview.Invalidate();

                ok.Text = "OK"; ok.DialogResult = DialogResult.OK; ok.Left = 146; ok.Top = 466; ok.Width = 75;
                cancel.Text = "Cancel"; cancel.DialogResult = DialogResult.Cancel; cancel.Left = 231; cancel.Top = 466; cancel.Width = 75;

                dlg.Controls.AddRange(new Control[] { list, preview, wLbl, wBox, hLbl, cboH, ok, cancel });
                // Enter triggers OK and Esc triggers Cancel, through the buttons' DialogResult
                // values.
                dlg.AcceptButton = ok;
                dlg.CancelButton = cancel;
                // ShowModalDialog is AutoCAD's modal call for a WinForms form. Anything other than
                // OK, or no selected row, is treated as a cancel.
                if (AcApp.ShowModalDialog(dlg) != DialogResult.OK || list.SelectedIndex < 0) return false;

                typeKey = types[list.SelectedIndex].Key;
                double w;
                // NumberStyles.Any with the invariant culture accepts thousands separators and a
                // sign, so "1,200.5" reads as 1200.5. Only a positive value replaces the width;
                // "0", "-5" or "abc" keep the incoming width, and the method still returns true.
                if (double.TryParse(wBox.Text, System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out w) && w > 0)
                    width = w;
                // The combo is a DropDownList seeded with a clamped index, so the hand comes back
                // in the range 0..3.
                hand = cboH.SelectedIndex;
                return true;
            }
        }

        /// <summary>Type-only picker; returns the chosen key. Geometry is preserved by the caller.</summary>
        public static string ChooseType(string family, string current)
        {
            // Built from the same family catalog as EditOpening, so row indexes map straight onto
            // types.
            var types = new List<IObjectType>(TypeCatalog.ForFamily(family));
            // A null result means there is nothing to choose, and a cancel also returns null. The
            // caller cannot tell these two cases apart.
            if (types.Count == 0) return null;

            using (var dlg = new Form())
            using (var list = new ListBox())
            using (var ok = new Button())
            using (var cancel = new Button())
            {
                dlg.Text = "Swap " + family + " type";
                dlg.Width = 300; dlg.Height = 320;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.StartPosition = FormStartPosition.CenterScreen;
                dlg.MinimizeBox = false; dlg.MaximizeBox = false;

                list.Left = 12; list.Top = 12; list.Width = 264; list.Height = 210;
                foreach (var t in types) list.Items.Add(t.Display);
                // Same case-insensitive preselection as in EditOpening, with the first row as the
                // fallback.
                int sel = types.FindIndex(t => string.Equals(t.Key, current, StringComparison.OrdinalIgnoreCase));
                list.SelectedIndex = sel >= 0 ? sel : 0;

                ok.Text = "OK"; ok.DialogResult = DialogResult.OK; ok.Left = 116; ok.Top = 240; ok.Width = 75;
                cancel.Text = "Cancel"; cancel.DialogResult = DialogResult.Cancel; cancel.Left = 201; cancel.Top = 240; cancel.Width = 75;

                dlg.Controls.AddRange(new Control[] { list, ok, cancel });
                dlg.AcceptButton = ok; dlg.CancelButton = cancel;
                // Returns the chosen key only on OK with a selected row; a cancel returns null.
                return AcApp.ShowModalDialog(dlg) == DialogResult.OK && list.SelectedIndex >= 0
                    ? types[list.SelectedIndex].Key : null;
            }
        }

        // ---------- Components: a list + preview ----------

        /// <summary>
        /// Selecting a component shows its preview (when one is supplied for its key)
        /// and a footprint / hint / layer line. Rotation and a % scale are returned
        /// for the placed result. Returns false on cancel.
        /// </summary>
        public static bool EditComponent(string family, string curKey, double curRotDeg,
            double curScalePct, List<IComponentType> types,
            Dictionary<string, ComponentPreview> previews,
            out string key, out double rotDeg, out double scaleFactor)
        {
            // The rotation and key are seeded so a cancel or a bad rotation box returns the
            // current values.
            key = curKey;
            rotDeg = curRotDeg;
            // The percentage becomes a factor: 150 gives 1.5 and 100 gives 1.0.
            scaleFactor = curScalePct / 100.0;
            // Unlike the opening editor, the caller supplies the type list, and null is treated
            // the same as empty. The previews dictionary may be null.
            if (types == null || types.Count == 0) return false;

            using (var dlg = new Form())
            using (var list = new ListBox())
            using (var preview = new Panel())
            using (var rotLbl = new Label())
            using (var rotBox = new TextBox())
            using (var sclLbl = new Label())
            using (var sclBox = new TextBox())
            using (var info = new Label())
            using (var ok = new Button())
            using (var cancel = new Button())
            {
                dlg.Text = "Edit component — " + family;
                dlg.Width = 344; dlg.Height = 540;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.StartPosition = FormStartPosition.CenterScreen;
                dlg.MinimizeBox = false; dlg.MaximizeBox = false;

                // Flat list of exactly the given types.
                list.SetBounds(12, 12, 312, 150);
                // The preset marker only changes the row text; row positions still match types.
                foreach (var t in types) list.Items.Add(t.Display + (t.IsPreset ? "  [preset]" : ""));
                int sel = types.FindIndex(t => string.Equals(t.Key, curKey, StringComparison.OrdinalIgnoreCase));
                list.SelectedIndex = sel >= 0 ? sel : 0;

                preview.SetBounds(12, 170, 312, 250);
                preview.BorderStyle = BorderStyle.FixedSingle;
                preview.BackColor = Color.White;
                // Draws only when previews holds a non-null entry for the row's key under the
                // dictionary's own comparer. Otherwise the panel stays plain white.
                preview.Paint += (s, e) =>
                {
                    if (list.SelectedIndex < 0) return;
                    var t = types[list.SelectedIndex];
                    ComponentPreview draw;
                    if (previews != null && previews.TryGetValue(t.Key, out draw) && draw != null)
                        draw.Draw(e.Graphics, preview.ClientSize.Width, preview.ClientSize.Height);
                };
                info.SetBounds(12, 424, 312, 18);
                // Runs when the row changes, and refreshes both the thumbnail and the info line.
                list.SelectedIndexChanged += (s, e) => { preview.Invalidate(); ShowInfo(info, types[list.SelectedIndex]); };
                // SelectedIndex was set before this handler was attached, so the first info line
                // has to be filled by hand.
                ShowInfo(info, types[list.SelectedIndex]);

                rotLbl.SetBounds(12, 450, 70, 20); rotLbl.Text = "Rotation°";
                rotBox.SetBounds(84, 447, 70, 22);
                // One decimal, invariant culture: 12.34 is shown as "12.3".
                rotBox.Text = curRotDeg.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
                sclLbl.SetBounds(170, 450, 50, 20); sclLbl.Text = "Size %";
                sclBox.SetBounds(222, 447, 70, 22);
                sclBox.Text = curScalePct.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);

                ok.Text = "OK"; ok.DialogResult = DialogResult.OK; ok.SetBounds(166, 478, 75, 26);
                cancel.Text = "Cancel"; cancel.DialogResult = DialogResult.Cancel; cancel.SetBounds(249, 478, 75, 26);

                dlg.Controls.AddRange(new Control[] { list, preview, info, rotLbl, rotBox, sclLbl, sclBox, ok, cancel });
                dlg.AcceptButton = ok; dlg.CancelButton = cancel;
                if (AcApp.ShowModalDialog(dlg) != DialogResult.OK || list.SelectedIndex < 0) return false;

                key = types[list.SelectedIndex].Key;
                double rotV;
                // Any parsable rotation is accepted as typed, including negative numbers or values
                // past 360; nothing wraps 450 to 90.
                if (double.TryParse(rotBox.Text, System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out rotV)) rotDeg = rotV;
                double sclV;
                // Only a positive percentage is used: 50 gives a factor of 0.5. Zero, negative or
                // unparsable input keeps the seeded factor.
                if (double.TryParse(sclBox.Text, System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out sclV) && sclV > 0)
                    scaleFactor = sclV / 100.0;
                return true;
            }
        }

        /// <summary>
        /// Rounds the footprint to whole numbers, so a footprint of 600.4 by 450.6 reads "600×451
        /// mm". The hint and the furniture layer follow, separated by dots.
        /// </summary>
        static void ShowInfo(Label info, IComponentType t)
        {
            info.Text = string.Format("{0:0}×{1:0} mm  ·  {2}  ·  {3}",
                t.Footprint.Width, t.Footprint.Depth, t.Hint, t.FurnitureLayer);
        }

        // ---------- Stairs: parameter + section-preview edit ----------

        /// <summary>Edit floor-to-floor height, span width and railing with a live
        /// tread/riser/pitch readout and a side-section preview. Returns false on cancel.</summary>
        public static bool EditStair(double h, double w, int rail, int side,
            out double nh, out double nw, out int nrail, out int nside)
        {
            // Seeds all four outs so a cancel returns the inputs unchanged.
            nh = h; nw = w; nrail = rail; nside = side;
            // The new side is either this value or its negation: side 1 with the box checked
            // returns -1. A side of 0 stays 0 either way.
            int origSign = side;   // keep the side unless the box is checked
            using (var dlg = new Form())
            using (var hL = new Label())
            using (var txtH = new TextBox())
            using (var wL = new Label())
            using (var txtW = new TextBox())
            using (var rL = new Label())
            using (var cboR = new ComboBox())
            using (var flip = new CheckBox())
            using (var info = new Label())
            using (var preview = new Panel())
            using (var ok = new Button())
            using (var cancel = new Button())
            {
                dlg.Text = "Edit stair";
                dlg.Width = 340; dlg.Height = 470;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.StartPosition = FormStartPosition.CenterScreen;
                dlg.MinimizeBox = false; dlg.MaximizeBox = false;

                hL.SetBounds(12, 15, 130, 20); hL.Text = "Floor-to-floor H";
                txtH.SetBounds(150, 12, 160, 22);
                txtH.Text = h.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                wL.SetBounds(12, 47, 130, 20); wL.Text = "Width W";
                txtW.SetBounds(150, 44, 160, 22);
                txtW.Text = w.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                rL.SetBounds(12, 79, 130, 20); rL.Text = "Railing";
                cboR.SetBounds(150, 76, 160, 22);
                cboR.DropDownStyle = ComboBoxStyle.DropDownList;
                cboR.Items.AddRange(new object[] { "None", "Left", "Right", "Both", "Auto (non-wall)" });
                // Clamps the railing index to the five rows, so 9 becomes 4 ("Auto").
                cboR.SelectedIndex = Math.Max(0, Math.Min(4, rail));
                flip.SetBounds(150, 104, 160, 22); flip.Text = "Flip width side";
                info.SetBounds(12, 132, 300, 20);
                info.Text = "";
                preview.SetBounds(12, 158, 300, 230);
                preview.BorderStyle = BorderStyle.FixedSingle;
                preview.BackColor = Color.White;

                // Re-solves a straight flight from the current box values. A bad or non-positive
                // box falls back to the original h or w. The readout shows riser count, riser
                // height, going, 2R+T and pitch; for example R=175 and T=280 give 2R+T=630.
                EventHandler recalc = (s, e) =>
                {
                    var sol = StairSolver.Solve(ParseOr(txtH, h), 0, ParseOr(txtW, w), "straight");
                    info.Text = string.Format(
                        "N={0}  R={1:0.#}  T={2:0.#}  ", sol.Risers, sol.Riser, sol.Going)
                        + string.Format("2R+T={0:0.#}  pitch={1:0.#}°",
                            2 * sol.Riser + sol.Going, sol.PitchDeg);
                    preview.Invalidate();
                };
                // Only the height and width boxes trigger a recalculation. The railing and flip
                // controls do not change the readout or the preview.
                txtH.TextChanged += recalc;
                txtW.TextChanged += recalc;
                // The Paint handler re-parses both boxes and solves again inside
                // DrawSectionPreview, rather than reusing the readout's result.
                preview.Paint += (s, e) =>
                    DrawSectionPreview(e.Graphics, preview.ClientSize.Width,
                        preview.ClientSize.Height, ParseOr(txtH, h), ParseOr(txtW, w));
                // Called once before showing the dialog so the readout is filled before any
                // typing.
                recalc(null, null);

                ok.Text = "OK"; ok.DialogResult = DialogResult.OK;
                ok.SetBounds(150, 398, 75, 26);
                cancel.Text = "Cancel"; cancel.DialogResult = DialogResult.Cancel;
                cancel.SetBounds(235, 398, 75, 26);

                dlg.Controls.AddRange(new Control[] { hL, txtH, wL, txtW, rL, cboR, flip, info, preview, ok, cancel });
                dlg.AcceptButton = ok; dlg.CancelButton = cancel;
                // Only the dialog result is checked; there is no list selection to verify here.
                if (AcApp.ShowModalDialog(dlg) != DialogResult.OK) return false;
                // ParseOr again replaces bad or non-positive input with the incoming value.
                nh = ParseOr(txtH, h);
                nw = ParseOr(txtW, w);
                // The railing index comes straight from the DropDownList, so it is always in 0..4.
                nrail = cboR.SelectedIndex;
                nside = flip.Checked ? -origSign : origSign;
                return true;
            }
        }

        /// <summary>
        /// Parses in the invariant culture and accepts only positive numbers: "2.8" gives 2.8,
        /// while "-3", "0" or "abc" give def.
        /// </summary>
        static double ParseOr(TextBox t, double def)
        {
            double v;
            return (double.TryParse(t.Text, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out v) && v > 0) ? v : def;
        }

        /// <summary>Side section: the stepped riser/tread profile of a straight
        /// flight, scaled to fit the panel.</summary>
        static void DrawSectionPreview(Graphics g, int W, int H, double h, double w)
        {
            // Clears to white on every paint, so an early return below leaves an empty panel.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.White);
            var sol = StairSolver.Solve(h, 0, w, "straight");
            // Treats a solver result of zero risers as one.
            int n = Math.Max(1, sol.Risers);
            double rv = sol.Riser, tv = sol.Going;
            // There are n-1 treads because the last riser ends at the upper floor. With n=16 and
            // T=280, runLen is 4200 and the rise is 16×R.
            double runLen = (n - 1) * tv;
            double rise = n * rv;
            // With a single riser, or a zero going, runLen is zero and nothing is drawn beyond the
            // cleared background.
            if (runLen <= 0 || rise <= 0) return;
            double margin = 14;
            // Uses one scale for both axes, taking the smaller fit, so the profile keeps its
            // proportions and fits inside the margins. With W=300 the horizontal fit is
            // 272/runLen.
            double sc = Math.Min((W - 2 * margin) / runLen,
                                 (H - 2 * margin) / rise);
            // Maps model units to panel pixels from the bottom-left margin. Y is flipped because
            // screen y grows downward.
            PointF P(double x, double y)
            { return new PointF((float)(margin + x * sc), (float)(H - margin - y * sc)); }

            using (var pen = new Pen(Color.Black, 1.5f))
            {
                double rx = 0;
                var sp = P(0, 0);
                // Each pass draws a riser up to height i×rv, then a tread, except after the last
                // riser. The result is n risers and n-1 treads, ending at the point (runLen,
                // rise).
                for (int i = 1; i <= n; i++)
                {
                    var cp = P(rx, i * rv);
                    g.DrawLine(pen, sp, cp);
                    sp = cp;
                    if (i < n)
                    {
                        rx += tv;
                        var np = P(rx, i * rv);
                        g.DrawLine(pen, sp, np);
                        sp = np;
                    }
                }
            }
        }

        // ---------- Context menu + double-click registration ----------
        static readonly Type[] HostClasses = new Type[]
        {
            typeof(BlockReference),
        };

        /// <summary>The menu's click: edits the first Melbelix object in the current selection.</summary>
        static void OnEditClicked(object sender, EventArgs e)
        {
            // Reads the selection again at click time instead of reusing what the popup found.
            ObjectId pending; string pk;
            FirstSelectedMelbelix(out pending, out pk);
            EditByKind(pending, pk);
        }

        /// <summary>
        /// A null id or kind does nothing. "stair" and "component" go to their own commands, and
        /// every other kind goes to the opening editor.
        /// </summary>
        static void EditByKind(ObjectId oid, string kind)
        {
            if (oid.IsNull || kind == null) return;
            if (kind == "stair") StairCommands.EditStair(oid);
            else if (kind == "component") ComponentCommands.Swap(oid);
            else OpeningCommands.EditObject(oid);
        }

        /// <summary>
        /// A null menu means nothing is registered, and Register rebuilds it in that case. editItem
        /// is reused across popups.
        /// </summary>
        static ContextMenuExtension menu;
        static Autodesk.AutoCAD.Windows.MenuItem editItem;

        /// <summary>Build the context menu, attached for the host classes. The item
        /// is added ONLY when a Melbelix object is in the CURRENT selection —
        /// right-clicking anything else shows nothing.</summary>
        public static void Register()
        {
            // The guard keeps repeated Register calls from attaching the extension twice. The
            // double-click hook below has its own guard.
            if (menu == null)
            {
                editItem = new Autodesk.AutoCAD.Windows.MenuItem("Drariza: Edit (type & size)…");
                editItem.Click += OnEditClicked;
                menu = new ContextMenuExtension();
                menu.MenuItems.Add(editItem);
                menu.Popup += OnPopup;
                foreach (Type cls in HostClasses)
                    AcApp.AddObjectContextMenuExtension(RXObject.GetClass(cls), menu);
            }
            RegisterDoubleClick();
        }

        public static void Unregister()
        {
            UnregisterDoubleClick();
            // Errors from removal are ignored, and the fields are cleared anyway so a later
            // Register starts fresh.
            if (menu == null) return;
            try { foreach (Type cls in HostClasses) AcApp.RemoveObjectContextMenuExtension(RXObject.GetClass(cls), menu); }
            catch { }
            menu = null;
            editItem = null;
        }

        /// <summary>
        /// Rebuilds the menu each time it opens: clears it, then adds the single edit item only
        /// when a tagged entity is selected.
        /// </summary>
        static void OnPopup(object sender, EventArgs e)
        {
            string kind;
            ObjectId oid;
            FirstSelectedMelbelix(out oid, out kind);
            menu.MenuItems.Clear();
            if (kind != null) menu.MenuItems.Add(editItem);
        }

        // Double-click a Melbelix object = open its Edit dialog. BeginDoubleClick covers
        // every object type, so we filter to a Melbelix block.
        static bool dblHooked = false;
        /// <summary>
        /// Stops extra Idle subscriptions when several double-clicks arrive before the next idle.
        /// </summary>
        static bool editIdleHooked = false;
        /// <summary>
        /// Holds the target between the double-click and the Idle handler. A later double-click
        /// overwrites it, so the last one wins.
        /// </summary>
        static ObjectId pendingEdit = ObjectId.Null;
        static string pendingKind = null;

        static void RegisterDoubleClick()
        {
            // The flag makes repeated calls subscribe to the event only once.
            if (dblHooked) return;
            dblHooked = true;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.BeginDoubleClick +=
                OnBeginDoubleClick;
        }

        static void UnregisterDoubleClick()
        {
            // Does nothing if the hook is not active, and clears the flag before removing the
            // handler.
            if (!dblHooked) return;
            dblHooked = false;
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.BeginDoubleClick -=
                    OnBeginDoubleClick;
            }
            catch { }
        }

        /// <summary>
        /// Exceptions are swallowed so a failure here never escapes into AutoCAD's double-click
        /// handling.
        /// </summary>
        static void OnBeginDoubleClick(object sender, Autodesk.AutoCAD.ApplicationServices.BeginDoubleClickEventArgs e)
        {
            // Only DEFER the edit from here; the dialog opens on the next idle.
            try
            {
                ObjectId oid;
                string kind;
                FirstSelectedMelbelix(out oid, out kind);   // selection already made by now
                if (kind == null) return;                 // not one of ours: hands off
                pendingEdit = oid;
                pendingKind = kind;
                // Subscribes to Idle only when it is not already hooked, so one idle pass serves
                // all pending double-clicks.
                if (!editIdleHooked)
                {
                    editIdleHooked = true;
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnEditIdle;
                }
            }
            catch { }
        }

        static void OnEditIdle(object sender, EventArgs e)
        {
            // Unsubscribes first so the edit runs once per deferral, and clears the flag so the
            // next double-click can hook Idle again.
            try { Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnEditIdle; } catch { }
            editIdleHooked = false;
            // Copies and then clears the pending fields before editing, so a double-click made
            // during the edit starts fresh.
            ObjectId oid = pendingEdit;
            string kind = pendingKind;
            pendingEdit = ObjectId.Null;
            pendingKind = null;
            EditByKind(oid, kind);
        }

        /// <summary>
        /// Walks the pickfirst selection in order and stops at the first entity carrying a tag. The
        /// opening symbol id is checked before the STAIR and COMP ids, so an entity with several
        /// tags is reported as an opening. Both outs stay null when there is no active document,
        /// the selection status is not OK, or nothing matches.
        /// </summary>
        static void FirstSelectedMelbelix(out ObjectId oid, out string kind)
        {
            oid = ObjectId.Null;
            kind = null;
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // SelectImplied returns the objects already selected before any command runs.
            PromptSelectionResult sel = doc.Editor.SelectImplied();
            if (sel.Status != PromptStatus.OK || sel.Value == null) return;
            // Objects are opened for read only, and Commit ends the transaction.
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (SelectedObject so in sel.Value)
                {
                    if (so == null) continue;
                    // Selected objects that are not entities are skipped.
                    var ent = tr.GetObject(so.ObjectId, OpenMode.ForRead) as Entity;
                    if (ent == null) continue;
                    Guid sym;
                    if (WallXData.TryReadSymbolId(ent, out sym)) { oid = so.ObjectId; kind = "opening"; break; }
                    if (WallXData.TryReadId(ent, "STAIR", out sym)) { oid = so.ObjectId; kind = "stair"; break; }
                    if (WallXData.TryReadId(ent, "COMP", out sym)) { oid = so.ObjectId; kind = "component"; break; }
                }
                tr.Commit();
            }
        }
    }
}
