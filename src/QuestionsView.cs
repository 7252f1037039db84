/*
 * Builds a scrollable form from a Recipe's questions, one card per section, and turns what the
 * user enters into an Answers object. The constructor groups the questions by section and calls
 * AddRow for each one. AddRow fills the per-id dictionaries (rows, getters, inputs, confirm boxes,
 * version choices), which RefreshRows, Collect and ValidateAnswers later look up by question id.
 * RefreshRows walks the questions in order and feeds each visible answer into a fresh Answers, so
 * a question's condition sees the answers before it; _building stops the change events it triggers
 * from re-entering it. Collect gathers the answers, using defaults for hidden advanced questions,
 * and ValidateAnswers checks them against the rules each question carries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Nashlyakvachat {
    internal sealed class QuestionsView : Panel {
        private readonly Recipe _r;
        /// <summary>
        /// Re-entrancy guard. RefreshRows and the select-all link set it, so the CheckedChanged
        /// handlers they fire return at once instead of starting another refresh.
        /// </summary>
        private bool _building;
        private readonly FlowLayoutPanel _flow = new FlowLayoutPanel {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            AutoScroll = true, Padding = new Padding(18, 16, 18, 8), BackColor = Theme.Back };
        private readonly CheckBox _adv = new CheckBox {
            Text = "Покажи допълнителните настройки", AutoSize = true,
            Font = Theme.Base, ForeColor = Theme.Muted, Margin = new Padding(4, 0, 0, 12) };
        /// <summary>
        /// Every dictionary below is keyed by question id. This one holds the row panel whose
        /// Visible flag RefreshRows switches.
        /// </summary>
        private readonly Dictionary<string, Control> _rows = new Dictionary<string, Control>();
        /// <summary>
        /// Returns the live value of a question's control: bool for "bool", option value for
        /// "choice", List&lt;string&gt; for "multichoice", a copied dictionary for "versions",
        /// otherwise a string.
        /// </summary>
        private readonly Dictionary<string, Func<object>> _getters = new Dictionary<string, Func<object>>();
        /// <summary>
        /// FillVersions casts the entry of a "versions" question to TableLayoutPanel, so that case
        /// must store the grid itself here.
        /// </summary>
        private readonly Dictionary<string, Control> _inputs = new Dictionary<string, Control>();
        /// <summary>
        /// Present only for questions with "confirm"; ValidateAnswers compares its Secret with the
        /// answer.
        /// </summary>
        private readonly Dictionary<string, SecretBox> _confirm = new Dictionary<string, SecretBox>();
        private readonly Dictionary<string, CardPanel> _cards = new Dictionary<string, CardPanel>();
        /// <summary>
        /// Lets RefreshRows count visible rows per card without reading the question again.
        /// </summary>
        private readonly Dictionary<string, string> _sectionOf = new Dictionary<string, string>();
        /// <summary>
        /// Keyed by a versions_id or by a "versions" question id; maps a product value to its
        /// chosen version and is updated directly by combobox and checkbox handlers.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> _versionChoice =
            new Dictionary<string, Dictionary<string, string>>();
        private readonly Dictionary<string, object> _prof;
        private readonly HashSet<string> _locked;
        private readonly string _profName;

        public QuestionsView(Recipe r, Dictionary<string, object> profile = null) {
            _r = r;
            _prof = J.D(profile, "answers");
            _locked = new HashSet<string>(J.A(profile, "locked").Select(Convert.ToString));
            _profName = J.S(profile, "name", null);
            BackColor = Theme.Back;
            Controls.Add(_flow);
            // Sections listed in the recipe body come first, then each new section met in the
            // questions, in question order. Example: body [A, B] with questions in B and C gives
            // cards A, B, C. A listed section with no questions still gets a card, which
            // RefreshRows hides.
            var order = J.A(r.Body, "sections").Select(Convert.ToString).ToList();
            foreach (var q in r.Questions) {
                var sec = J.S(q, "section", "Други");
                if (!order.Contains(sec)) order.Add(sec);
            }
            foreach (var sec in order) {
                var card = new CardPanel(sec);
                _cards[sec] = card;
                _flow.Controls.Add(card);
                foreach (var q in r.Questions.Where(x => J.S(x, "section", "Други") == sec))
                    AddRow(card, q);
            }
            // The advanced toggle is added after all the cards, so it sits below them.
            _flow.Controls.Add(_adv);
            _adv.CheckedChanged += (s, e) => RefreshRows();
            _flow.Resize += (s, e) => FitWidths();
            // Runs only after every row exists, because RefreshRows indexes _rows and _getters for
            // every question.
            RefreshRows();
            FitWidths();
        }

        private void FitWidths() {
            // Card width is the client width less padding, scrollbar and a small margin, never
            // below 520. Example: 900 − 36 − 17 − 4 = 843.
            var w = Math.Max(520, _flow.ClientSize.Width - _flow.Padding.Horizontal -
                SystemInformation.VerticalScrollBarWidth - 4);
            foreach (var c in _cards.Values) c.MinimumSize = new System.Drawing.Size(w, 0);
        }

        private static Label Hint(string text, int left) { return new Label {
            Text = text, AutoSize = true, MaximumSize = new System.Drawing.Size(720, 0),
            Font = Theme.Hint, ForeColor = Theme.Muted, Margin = new Padding(left, 2, 0, 0) }; }

        // Ако профилът има отговор за въпроса, той става стойността по подразбиране.
        private Dictionary<string, object> Q(Dictionary<string, object> q) {
            var id = J.S(q, "id", null);
            if (!_prof.ContainsKey(id)) return q;
            // Works on a copy, so the recipe's own question is left untouched and Collect can call
            // Q again.
            var d = new Dictionary<string, object>(q); d["default"] = _prof[id];
            return d;
        }

        private void AddRow(CardPanel card, Dictionary<string, object> q) {
            q = Q(q);
            var id = J.S(q, "id", null);
            var type = J.S(q, "type", null);
            _sectionOf[id] = J.S(q, "section", "Други");
            var row = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0, 8, 0, 4) };
            // A bool question gets no label because its checkbox carries the text; a required
            // question gets an asterisk.
            if (type != "bool") row.Controls.Add(new Label {
                Text = J.S(q, "text", null) + (J.B(q, "required", false) ? "  *" : ""),
                AutoSize = true, Font = Theme.Label, ForeColor = Theme.Text, Margin = new Padding(0, 0, 0, 4) });

            // Filled with an empty Answers, since no answers exist while the rows are built. Only
            // "choice" and the plain text box use def; "bool" and "multichoice" read their default
            // directly.
            Control input; Control extra = null; string def = Logic.Fill(J.S(q, "default", null), _r, new Answers(), null);
            switch (type) {
                case "bool":
                    var cb = new CheckBox { Text = J.S(q, "text", null), AutoSize = true,
                        Checked = J.B(q, "default", false), Font = Theme.Label, ForeColor = Theme.Text };
                    cb.CheckedChanged += (s, e) => RefreshRows();
                    input = cb; _getters[id] = () => cb.Checked; break;
                case "choice":
                    var cmb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 460, Font = Theme.Base };
                    foreach (var o in J.A(q, "options").Select(J.D))
                        cmb.Items.Add(new Item(J.S(o, "value", null),
                            J.S(o, "text", null) + (J.S(o, "disabled", null) != null
                                ? " — " + J.S(o, "disabled", null) : "")));
                    // If the default matches no option value, nothing is selected and the getter
                    // returns null.
                    var sel = cmb.Items.Cast<Item>().FirstOrDefault(i => i.Value == def);
                    if (sel != null) cmb.SelectedItem = sel;
                    cmb.SelectedIndexChanged += (s, e) => RefreshRows();
                    input = cmb; _getters[id] = () => (cmb.SelectedItem as Item)?.Value; break;
                case "multichoice":
                    var list = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false,
                        AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0) };
                    var dv = J.A(q, "default").Select(Convert.ToString).ToList();
                    var boxes = new List<KeyValuePair<string, CheckBox>>();
                    var all = J.S(q, "select_all", null);
                    if (all != null) {
                        var link = new LinkLabel { Text = all, AutoSize = true, Font = Theme.Label,
                            LinkColor = Theme.Accent, ActiveLinkColor = Theme.AccentHover, Margin = new Padding(0, 0, 0, 4) };
                        link.LinkClicked += (s, e) => {
                            // Checks every box unless all are already checked, in which case it
                            // clears them all. Example: 2 of 3 checked gives on = true.
                            bool on = !boxes.All(x => x.Value.Checked);
                            // Suppresses the per-box RefreshRows calls so that a single refresh
                            // runs at the end; the version sync handlers do not check the flag and
                            // still run for each box.
                            _building = true;
                            foreach (var p in boxes) p.Value.Checked = on;
                            _building = false;
                            link.Text = on ? "Махни всички" : all;
                            RefreshRows();
                        };
                        list.Controls.Add(link);
                    }
                    var versionsId = J.S(q, "versions_id", null);   // „versions_id“: къде се пазят избраните версии
                    // Created before the option loop so each option's sync can write into it.
                    if (versionsId != null) _versionChoice[versionsId] = new Dictionary<string, string>();
                    foreach (var o in J.A(q, "options").Select(J.D)) {
                        var cb2 = new CheckBox { Text = J.S(o, "text", null), AutoSize = true,
                            Font = Theme.Base, Checked = dv.Contains(J.S(o, "value", null)),
                            Margin = new Padding(0, 2, 0, 2) };
                        list.Controls.Add(cb2);
                        var val = J.S(o, "value", null);
                        boxes.Add(new KeyValuePair<string, CheckBox>(val, cb2));
                        if (versionsId != null) {
                            var cn = _r.ProductKey(val);
                            var vrow = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                                WrapContents = false, Margin = new Padding(24, 0, 0, 6), Visible = cb2.Checked };
                            vrow.Controls.Add(new Label { Text = "версия", AutoSize = true, Font = Theme.Hint,
                                ForeColor = Theme.Muted, Margin = new Padding(0, 6, 8, 0) });
                            var vc = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320,
                                Font = Theme.Base, Margin = new Padding(0) };
                            foreach (var v in _r.Versions(cn))
                                vc.Items.Add(new Item(v, v + (_r.VersionDate(cn, v) == null ? "" : "   ·   " + _r.VersionDate(cn, v))
                                    + (v == _r.Current(cn) ? "   (последна)" : "")));
                            var cur = _r.Current(cn);     // по подразбиране — последната
                            var it = vc.Items.Cast<Item>().FirstOrDefault(i => i.Value == cur);
                            // Falls back to the first listed version when the current one is not
                            // among the items; with no items the row shows the warning label
                            // instead.
                            if (it != null) vc.SelectedItem = it; else if (vc.Items.Count > 0) vc.SelectedIndex = 0;
                            vrow.Controls.Add(vc);
                            if (vc.Items.Count == 0) vrow.Controls.Add(new Label { Text = "няма я в огледалото", AutoSize = true,
                                Font = Theme.Hint, ForeColor = Theme.Bad, Margin = new Padding(8, 6, 0, 0) });
                            var choice = _versionChoice[versionsId];
                            // Keeps choice holding an entry only for a checked option that has a
                            // selected version, so unchecking removes it. It is called once right
                            // away to record the initial selection.
                            Action sync = () => {
                                if (cb2.Checked && vc.SelectedItem != null) choice[val] = ((Item)vc.SelectedItem).Value;
                                else choice.Remove(val);
                            };
                            vc.SelectedIndexChanged += (s, e) => sync();
                            cb2.CheckedChanged += (s, e) => { vrow.Visible = cb2.Checked; sync(); };
                            sync();
                            list.Controls.Add(vrow);
                        }
                        cb2.CheckedChanged += (s, e) => RefreshRows();
                    }
                    // The getter returns the checked values in option order, not the display
                    // texts.
                    input = list; _getters[id] = () => boxes.Where(x => x.Value.Checked).Select(x => x.Key).ToList(); break;
                case "multiline":
                    var ml = new TextBox { Multiline = true, Width = 560, Height = 120, ScrollBars = ScrollBars.Vertical, Font = Theme.Mono };
                    var btn = Theme.Secondary("Избери файл…");
                    btn.Click += (s, e) => { using (var dlg = new OpenFileDialog()) { dlg.Filter = "Настройка (*.conf)|*.conf|Всички файлове|*.*";
                        // The file's whole text replaces what is in the box.
                        if (dlg.ShowDialog() == DialogResult.OK) ml.Text = System.IO.File.ReadAllText(dlg.FileName); } };
                    // The stored input is the wrapper panel, so disabling a locked row disables
                    // the button too; the getter reads the text box directly.
                    input = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                        WrapContents = false, Margin = new Padding(0), Controls = { ml, btn } };
                    _getters[id] = () => ml.Text; break;
                case "versions":
                    var vt = new TableLayoutPanel();
                    vt.ColumnCount = 2; vt.AutoSize = true; vt.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                    vt.Margin = new Padding(0);
                    // Starts empty; FillVersions fills the grid during RefreshRows. The getter
                    // returns a copy, so collected answers do not change when the user later
                    // switches a combobox.
                    _versionChoice[id] = new Dictionary<string, string>();
                    input = vt;
                    _getters[id] = () => new Dictionary<string, string>(_versionChoice[id]); break;
                default:
                    // A password box gets no default text; only a plain text box shows def.
                    var tb = type == "password" ? (TextBox)new SecretBox { Width = 380, Font = Theme.Base }
                                                : new TextBox { Width = 460, Text = def ?? "", Font = Theme.Base };
                    if (type != "password") tb.AccessibleName = J.S(q, "text", null);
                    input = tb; _getters[id] = () => tb is SecretBox ? ((SecretBox)tb).Secret : tb.Text;
                    if (J.B(q, "confirm", false)) {
                        var confirmBox = new SecretBox { Width = 380, Font = Theme.Base };
                        extra = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                            WrapContents = false, Margin = new Padding(0, 6, 0, 0),
                            Controls = { confirmBox, new Label { Text = "още веднъж", AutoSize = true,
                                Font = Theme.Hint, ForeColor = Theme.Muted, Margin = new Padding(8, 6, 0, 0) } } };
                        // Registered before the strength panel is built, which looks it up here.
                        _confirm[id] = confirmBox;
                    }
                    // This must come after the confirm box is created, so confirmBox can be found in
                    // _confirm. The strength panel is shown only for password ids starting with
                    // "sql.".
                    if (type == "password" && id.StartsWith("sql.")) {
                        var pp = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                            WrapContents = false, Margin = new Padding(0, 4, 0, 0) };
                        var confirmBox = _confirm.ContainsKey(id) ? _confirm[id] : null;
                        // Each label keeps its caption in Tag, so upd can rebuild the text with a
                        // mark in front. The array holds three labels, or four when a confirm box
                        // exists.
                        var checks = new[] { "поне 12 знака", "3 от 4: главни, малки, цифри, знаци" }
                            .Concat(new[] { "без кавички" })
                            .Concat(confirmBox == null ? new string[0] : new[] { "двете съвпадат" })
                            .Select(t => new Label { Tag = t, AutoSize = true, Font = Theme.Hint,
                                Margin = new Padding(0, 0, 14, 0) }).ToArray();
                        foreach (var c in checks) pp.Controls.Add(c);
                        Action upd = () => {
                            var p = ((SecretBox)tb).Secret;
                            // Each position must match the label at the same index in checks. The
                            // fourth value is read only when the "двете съвпадат" label exists,
                            // which happens only when confirmBox is present.
                            var ok = new[] { p.Length >= 12, PwKinds(p) >= 3, p.Length > 0 && !p.Contains("\""),
                                             confirmBox != null && p.Length > 0 && confirmBox.Secret == p };
                            // The third check also fails for an empty password, so a blank box
                            // never shows all marks green.
                            for (int i = 0; i < checks.Length; i++) {
                                checks[i].Text = (ok[i] ? "✓ " : "✗ ") + checks[i].Tag;
                                checks[i].ForeColor = ok[i] ? Theme.Ok : Theme.Bad;
                            }
                        };
                        // Wired to both boxes and run once, so the marks are right before any
                        // typing.
                        tb.TextChanged += (s, e) => upd(); if (confirmBox != null) confirmBox.TextChanged += (s, e) => upd(); upd();
                        var gen = new LinkLabel { Text = "Генерирай парола", AutoSize = true, Font = Theme.Label,
                            LinkColor = Theme.Accent, ActiveLinkColor = Theme.AccentHover, Margin = new Padding(0, 4, 0, 0) };
                        gen.LinkClicked += (s, e) => {
                            var np = Passwords.Generate(16);
                            ((SecretBox)tb).Secret = np; if (confirmBox != null) confirmBox.Secret = np; upd();
                            Passwords.Show(this.FindForm(), np); // показваме я — човекът трябва да знае и записа
                        };
                        pp.Controls.Add(gen);
                        // When both a confirm box and a strength panel exist, they are stacked in
                        // one panel, confirm box first.
                        extra = extra == null ? pp :
                            new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false,
                                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0),
                                Controls = { extra, pp } };
                    }
                    break;
            }
            input.Margin = new Padding(0);
            row.Controls.Add(input);
            if (extra != null) row.Controls.Add(extra);
            _inputs[id] = input;
            // A locked question keeps its profile default but cannot be edited; the hint is
            // indented 20 for bool rows to line up with the checkbox text.
            if (_locked.Contains(id)) {
                input.Enabled = false;
                row.Controls.Add(Hint("зададено от профила „" + _profName + "“ — не се сменя", type == "bool" ? 20 : 0));
            }
            var hint = J.S(q, "hint", null);
            if (!string.IsNullOrEmpty(hint)) row.Controls.Add(Hint(hint, type == "bool" ? 20 : 0));
            _rows[id] = row;
            card.Controls.Add(row);
        }

        private void AddChoice(Answers a, Dictionary<string, object> q, object v) {
            // Only a "choice" question with a value can set extra answers: the chosen option's
            // "sets" entries are written into a.Values as strings, overwriting any earlier value,
            // so later conditions can test them.
            if (J.S(q, "type", null) != "choice" || v == null) return;
            var o = J.A(q, "options").Select(J.D).FirstOrDefault(x => J.S(x, "value", null) == (string)v);
            if (o == null) return;
            foreach (var kv in J.D(o, "sets")) a.Values[kv.Key] = Convert.ToString(kv.Value);
        }

        public Answers Collect() {
            var a = new Answers();
            foreach (var q in _r.Questions) {
                var id = J.S(q, "id", null); var type = J.S(q, "type", null);
                // Questions are read in order into the same Answers, so each condition sees
                // earlier answers, including values set by AddChoice.
                if (!Logic.When(q, a)) continue;
                object v;
                // A hidden advanced question takes its default, or the profile's answer, instead
                // of the control's value, since the user could not see that control.
                if (J.B(q, "advanced", false) && !_adv.Checked) {
                    var d = Q(q);            // по подразбиране е заданото в профила, иначе въпросът си ходи по своите
                    if (type == "bool") v = J.B(d, "default", false);
                    else if (type == "multichoice") v = J.A(d, "default").Select(Convert.ToString).ToList();
                    else v = Logic.Fill(J.S(d, "default", null), _r, a, null);
                } else v = _getters[id]();
                // An empty string counts as no answer, except for "text" questions, where "" is
                // kept. Example: an empty password becomes null and is not stored.
                if (v is string && string.IsNullOrEmpty((string)v) && type != "text") v = null;
                if (v != null) a.Values[id] = v;
                // The id is marked secret even when no value was stored.
                if (J.B(q, "local_only", false) || type == "password") a.Secret.Add(id);
                AddChoice(a, q, v);
                var versionsId = J.S(q, "versions_id", null);
                // Version choices are stored under versions_id only when the multichoice itself
                // has a value; a copy is stored so later edits do not leak in.
                if (versionsId != null && v != null && _versionChoice.ContainsKey(versionsId))
                    a.Values[versionsId] = new Dictionary<string, string>(_versionChoice[versionsId]);
            }
            return a;
        }

        // Секциите се виждат не по правила, а по това дали в тях има нещо видимо
        private void RefreshRows() {
            // Blocks the calls fired by the changes this method makes, such as rebuilding a
            // versions grid.
            if (_building) return;
            _building = true;
            _flow.SuspendLayout();
            try {
                // Built fresh each time, so hidden questions add nothing and cannot satisfy a
                // later question's condition.
                var a = new Answers();
                var shown = new Dictionary<string, int>();
                foreach (var q in _r.Questions) {
                    var id = J.S(q, "id", null);
                    bool visible = Logic.When(q, a) && (!J.B(q, "advanced", false) || _adv.Checked);
                    _rows[id].Visible = visible;
                    if (!visible) continue;
                    var sec = _sectionOf[id];
                    shown[sec] = (shown.ContainsKey(sec) ? shown[sec] : 0) + 1;
                    // The grid is rebuilt before its getter runs, so the copied choices match the
                    // current product list.
                    if (J.S(q, "type", null) == "versions") FillVersions(q, a);
                    var v = _getters[id]();
                    if (v != null) a.Values[id] = v;
                    AddChoice(a, q, v);
                }
                // A card is shown only when at least one of its rows is visible.
                foreach (var kv in _cards) kv.Value.Visible = shown.ContainsKey(kv.Key);
            } finally {
                // The finally block clears the flag even if a getter or condition throws;
                // otherwise every later refresh would be skipped.
                _flow.ResumeLayout();
                _building = false;
            }
        }

        private void FillVersions(Dictionary<string, object> q, Answers a) {
            var id = J.S(q, "id", null);
            var grid = (TableLayoutPanel)_inputs[id];
            // Reads the product list from the answer named by "for"; anything that is not a
            // List<string> counts as no products.
            var prods = a.Get(J.S(q, "for", null)) as List<string> ?? new List<string>();
            var sig = string.Join(",", prods);
            // The joined product list is the grid's signature. If it has not changed, for example
            // still "a,b", the grid and its selections are left as they are.
            if (grid.Tag as string == sig) return;
            grid.SuspendLayout();
            var old = grid.Controls.Cast<Control>().ToList();
            grid.Controls.Clear(); grid.RowCount = 0;
            foreach (var c in old) c.Dispose();   // иначе дръжките и обработчиците им се трупат
            var keep = _versionChoice[id];
            // Forgets choices for products no longer listed and keeps the others, so a product
            // that stays keeps its version.
            foreach (var p in keep.Keys.ToList()) if (!prods.Contains(p)) keep.Remove(p);
            foreach (var m in prods) {
                var p = _r.ProductKey(m);   // ключът, под който се водят версиите на продукта
                var cmb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160, Font = Theme.Base,
                    Margin = new Padding(0, 2, 0, 2) };
                foreach (var v in _r.Versions(p)) cmb.Items.Add(v);
                // Uses the saved choice first, then the product's current version, then the first
                // listed version.
                if (!keep.TryGetValue(m, out var cur)) cur = _r.Current(p);   // по подразбиране — последната
                if (cur != null && cmb.Items.Contains(cur)) cmb.SelectedItem = cur;
                else if (cmb.Items.Count > 0) cmb.SelectedIndex = 0;   // иначе — първата налична
                // Records the selection at once, so a product the user never touches still has a
                // version in the answers.
                if (cmb.SelectedItem != null) keep[m] = (string)cmb.SelectedItem;
                cmb.SelectedIndexChanged += (s, e) => {
                    if (cmb.SelectedItem != null) keep[m] = (string)cmb.SelectedItem;
                };
                // Each product adds one row; RowCount − 1 is its index for both the title and the
                // combobox.
                grid.RowCount++;
                grid.Controls.Add(new Label { Text = _r.ProductTitle(p), AutoSize = true,
                    Font = Theme.Base, ForeColor = Theme.Text, Margin = new Padding(0, 6, 16, 0) },
                    0, grid.RowCount - 1);
                grid.Controls.Add(cmb, 1, grid.RowCount - 1);
            }
            grid.Tag = sig;
            grid.ResumeLayout();
        }

        /// <summary>
        /// Returns null when everything passes and the first failure's message otherwise. If the
        /// user declines the no-product confirmation it returns an empty string, not a message.
        /// </summary>
        public string ValidateAnswers(Answers a) {
            var prods = a.Get("mi.products") as List<string>;
            // The question is asked only when no product is chosen and none of the three flags is
            // "true".
            if (prods == null || prods.Count == 0)
                if (a.Str("smetaloto") != "true" && a.Str("sql.server") != "true" && a.Str("sql.ssms") != "true" &&
                    MessageBox.Show(this, "Не е избрана нито програма, нито SQL сървър — ще се направят само настройките на Windows. Така ли?",
                        "Нашляквачът", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return "";
            foreach (var q in _r.Questions) {
                var id = J.S(q, "id", null); var type = J.S(q, "type", null); var text = J.S(q, "text", null);
                // Hidden rows are skipped even when their condition holds, so hidden advanced
                // questions are not checked.
                if (!Logic.When(q, a) || !_rows[id].Visible) continue;
                var v = a.Get(id); string s = v as string;
                if (J.B(q, "required", false) && (v == null || (s != null && s.Trim() == "")))
                    return "„" + text + "“ е задължително.";
                if (type == "choice" && s != null) {
                    var o = J.A(q, "options").Select(J.D).FirstOrDefault(x => J.S(x, "value", null) == s);
                    if (o != null && J.S(o, "disabled", null) != null)
                        return "„" + J.S(o, "text", null) + "“ още не е налично.";
                }
                // The checks below apply only to non-empty string answers.
                if (s == null || s == "") continue;
                string pat = J.S(q, "pattern", null);
                // Regex.IsMatch succeeds on a match anywhere in the value unless the pattern
                // itself is anchored.
                if (pat != null && !System.Text.RegularExpressions.Regex.IsMatch(s, pat))
                    return "„" + text + "“ — недопустима стойност.";
                // A value equal to an entry in "not", ignoring case, is refused.
                if (J.A(q, "not").Select(Convert.ToString).Any(x => string.Equals(x, s, StringComparison.OrdinalIgnoreCase)))
                    return "„" + text + "“ не може да е „" + s + "“.";
                int min;
                // A missing or non-numeric min_length skips the length check.
                if (int.TryParse(J.S(q, "min_length", null), out min) && s.Length < min)
                    return "„" + text + "“ — поне " + min + " знака.";
                // Each "must_contain" entry must occur somewhere in the value, ignoring case.
                foreach (var m in J.A(q, "must_contain").Select(Convert.ToString))
                    if (s.IndexOf(m, StringComparison.OrdinalIgnoreCase) < 0)
                        return "„" + text + "“ — липсва „" + m + "“.";
                // Repeats the kinds and quote checks of the strength panel; length is enforced
                // here only through min_length.
                if (type == "password" && id.StartsWith("sql.")) {
                    if (PwKinds(s) < 3) return "Паролата на SQL трябва да има поне три от: главни букви, малки букви, цифри, знаци.";
                    if (s.Contains("\"")) return "Паролата на SQL не може да съдържа кавички.";
                }
                SecretBox sb;
                if (_confirm.TryGetValue(id, out sb) && sb.Secret != s)
                    return "„" + text + "“ — двете не съвпадат.";
            }
            return null;
        }

        /// <summary>
        /// Counts character kinds from 0 to 4, with Cyrillic letters counted as letters. Example:
        /// "Abc123" gives upper, lower and digit, so 3; "abc!" gives 2. Spaces count as symbols.
        /// </summary>
        private static int PwKinds(string s) {
            return (System.Text.RegularExpressions.Regex.IsMatch(s, "[A-ZА-Я]") ? 1 : 0)
                 + (System.Text.RegularExpressions.Regex.IsMatch(s, "[a-zа-я]") ? 1 : 0)
                 + (System.Text.RegularExpressions.Regex.IsMatch(s, "[0-9]") ? 1 : 0)
                 + (System.Text.RegularExpressions.Regex.IsMatch(s, @"[^A-Za-zА-Яа-я0-9]") ? 1 : 0);
        }

        /// <summary>
        /// The combobox shows ToString, so the user sees Text while the getters read Value.
        /// </summary>
        private sealed class Item { public readonly string Value, Text;
            public Item(string v, string t) { Value = v; Text = t; } public override string ToString() { return Text; } }
    }
}
