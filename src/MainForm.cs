/*
 * Runs the installer's whole window: sign-in, the questions from the bundle, the plan preview and
 * the run, each shown by swapping what sits in the single page panel. After login, a fresh start
 * fetches the bundle and shows the questions. On --resume, the saved bundle is verified again,
 * only its file list is refreshed from the server, and the plan continues. The plan runs on a
 * background thread, and every UI change from it goes through BeginInvoke. Log lines go both to
 * the visible TextBox and to _logText, which is locked because the worker reads it for the server
 * upload and for saving before a restart. A restart saves the RunState with Next set to the step
 * to continue from, calls RunState.Schedule, starts shutdown.exe and closes the window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Nashlyakvachat {
    internal sealed class MainForm : Form {
        private readonly HeaderBar _head = new HeaderBar();
        /// <summary>
        /// The only content area; ShowPage replaces its children, and the header stays.
        /// </summary>
        private readonly Panel _page = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Back };
        /// <summary>
        /// Hidden until a login succeeds.
        /// </summary>
        private readonly Button _pwBtn = Theme.Secondary("Смяна на паролата…");
        private readonly Api _api = new Api();
        /// <summary>
        /// The whole log as text, kept apart from the TextBox. The worker thread appends to it and
        /// reads it under lock for InstallLog and for RunState.LogText.
        /// </summary>
        private readonly StringBuilder _logText = new StringBuilder();
        private RunState _saved;     // при --resume: запазеното преди рестарта
        private string _email;
        /// <summary>
        /// The recipe behind the current questions or plan. ShowQuestions and Resume set it, and
        /// ShowPlan and RunPlan read it.
        /// </summary>
        private Recipe _r;
        /// <summary>
        /// Kept so that "Назад" re-shows this same page, with its typed answers, instead of
        /// building a new one.
        /// </summary>
        private Control _questions;
        private TextBox _log;
        private Label _status;

        public MainForm(bool resume) {
            Text = "Нашляквачът"; ClientSize = new Size(980, 720); MinimumSize = new Size(760, 560);
            StartPosition = FormStartPosition.CenterScreen; BackColor = Theme.Back; Font = Theme.Base;
            Controls.Add(_page); Controls.Add(_head);
            _head.Set("Нашляквачът", AppInfo.Full);
            _pwBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right; _pwBtn.Visible = false;
            // Placed from the header's width with a right anchor, so it stays 20 px from the right
            // edge when the window is resized.
            _pwBtn.Location = new Point(_head.Width - _pwBtn.MinimumSize.Width - 20, 17);
            _head.Controls.Add(_pwBtn);
            _pwBtn.Click += (s, e) => {
                SecretBox old = new SecretBox { Width = 320 }, nw = new SecretBox { Width = 320 };
                // Both boxes are read when the button is clicked, not when the dialog opens. The
                // string that ChangePassword returns becomes the green reply.
                Dialog("Смяна на паролата", "Смени", () => _api.ChangePassword(old.Secret, nw.Secret),
                    Caption("Сегашна парола"), old, Caption("Нова парола"), nw);
            };
            string note = null;
            if (resume) {
                _saved = RunState.Load();
                // Състоянието е защитено за потребителя, който го е записал.
                if (_saved != null && _saved.Sid != RunState.CurrentSid()) {
                    note = "Запазената инсталация е на друг потребител (" + _saved.User + ") — започваш отначало.";
                    _saved = null;
                } else if (_saved != null) note = "Продължение след рестарт (" + _saved.Reason + "). Влез отново.";
            }
            ShowLogin(note);
        }

        protected override void OnFormClosed(FormClosedEventArgs e) {
            _api.Logout();
            base.OnFormClosed(e);
        }

        // ---- страници ------------------------------------------------------------

        private void ShowPage(Control page) {
            // Controls.Clear removes the controls without disposing them, which is why _questions
            // can be added back later.
            _page.Controls.Clear();
            _page.Controls.Add(page);
        }

        // Страница с една карта, контролите един под друг; отдолу — лента с бутони.
        private void Page(string title, Control bar, params Control[] items) {
            var host = new Panel { Dock = DockStyle.Fill };
            var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
                AutoScroll = true, Padding = new Padding(18, 16, 18, 8) };
            var card = new CardPanel(title);
            card.Controls.AddRange(items);
            flow.Controls.Add(card);
            host.Controls.Add(flow);
            // The bar is added after the fill panel. WinForms docks in reverse order of addition,
            // so the bar takes its bottom strip first and the scrolling card gets the rest.
            if (bar != null) host.Controls.Add(bar);
            ShowPage(host);
        }

        private static FlowLayoutPanel Bar(params Control[] items) {
            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Theme.Card, Padding = new Padding(18, 10, 18, 10) };
            bar.Controls.AddRange(items);
            return bar;
        }

        private static Label Caption(string text) {
            return new Label { Text = text, AutoSize = true, Font = Theme.Label, ForeColor = Theme.Text, Margin = new Padding(0, 8, 0, 4) };
        }

        private static Label Note(string text, Color color) {
            // A maximum width of 720 with height 0 wraps long messages at 720 px and leaves the
            // height unlimited.
            return new Label { Text = text ?? "", AutoSize = true, MaximumSize = new Size(720, 0), Font = Theme.Base,
                ForeColor = color, Margin = new Padding(0, 10, 0, 4) };
        }

        private static void Say(Label l, string text, Color color) { l.Text = text; l.ForeColor = color; }

        // Грешката се показва на страницата — прозорецът остава използваем.
        private static bool Try(Label msg, Action act) {
            // Returns false after showing the exception's message in red; callers use this to stop
            // at that point.
            try { act(); return true; } catch (Exception ex) { Say(msg, ex.Message, Theme.Bad); return false; }
        }

        // Малък прозорец: полета, бутон и ред за отговора на сървъра.
        private void Dialog(string title, string button, Func<string> act, params Control[] items) {
            var f = new Form { Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false, MinimizeBox = false, Font = Theme.Base, BackColor = Color.White,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            var msg = Note("", Theme.Muted);
            var go = Theme.Primary(button);
            // m is set inside the lambda. The reply is shown in green only when act did not throw.
            go.Click += (s, e) => { string m = null; if (Try(msg, () => m = act())) Say(msg, m, Theme.Ok); };
            var flow = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(20) };
            flow.Controls.AddRange(items);
            flow.Controls.Add(go); flow.Controls.Add(msg);
            f.Controls.Add(flow); f.AcceptButton = go;
            // Non-modal and owned by the main window, so the main form stays usable.
            f.Show(this);
        }

        // ---- вход ----------------------------------------------------------------

        private void ShowLogin(string note) {
            // On resume, the email comes from the saved state, and only the password is asked
            // again.
            var email = new TextBox { Width = 360, Text = _saved != null ? _saved.Email : "" };
            var pw = new SecretBox { Width = 360 };
            var msg = Note(note, Theme.Muted);
            var go = Theme.Primary("Влез");
            var reg = Theme.Secondary("Заявка за достъп…");
            reg.Click += (s, e) => {
                TextBox re = new TextBox { Width = 320, Text = email.Text }, rn = new TextBox { Width = 320 },
                    rt = new TextBox { Width = 320, Height = 70, Multiline = true };
                // Register is static, so it works without a login.
                Dialog("Заявка за достъп", "Изпрати", () => Api.Register(re.Text.Trim(), rn.Text.Trim(), rt.Text),
                    Caption("Имейл"), re, Caption("Име"), rn, Caption("Бележка (фирма, телефон)"), rt);
            };
            go.Click += (s, e) => {
                // A failed login leaves the page as it is, with the server's message in msg.
                if (!Try(msg, () => _api.Login(email.Text.Trim(), pw.Secret))) return;
                _email = email.Text.Trim();
                // The header shows the user's "name" from the login reply, or the email when there
                // is none.
                _head.Set(J.S(_api.User, "name", _email), "Нашляквачът " + AppInfo.Full);
                _pwBtn.Visible = true;
                // Cleared so that Enter on later pages no longer clicks the login button, which is
                // off the page now.
                AcceptButton = null;
                var wait = Note("Взимам пакета от сървъра…", Theme.Muted);
                Page("Пакетът", null, wait);
                // Repaints the waiting page before GetBundle blocks the UI thread.
                Update();
                // Any failure in fetching or verifying the bundle ends up in the wait label; the
                // window tests expect the refusal text there.
                Try(wait, () => {
                    if (_saved == null) { ShowQuestions(new Recipe(_api.GetBundle())); return; }
                    // Продължението тръгва от запазения пакет; от сървъра идва само свежият списък с файлове.
                    var r = new Recipe(Api.VerifyBundle(_saved.KeyId, _saved.Payload, _saved.Sig));
                    r.RefreshFiles(_api.GetBundle());
                    Resume(_saved, r);
                });
            };
            var row = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0, 14, 0, 0),
                Controls = { go, reg } };
            Page("Вход", null, Caption("Имейл"), email, Caption("Парола"), pw, row, msg);
            AcceptButton = go;
        }

        // ---- въпроси и план (след проверения пакет) --------------------------------

        internal void ShowQuestions(Recipe r, Dictionary<string, object> profile = null) {
            _r = r;
            var view = new QuestionsView(r, profile) { Dock = DockStyle.Fill };
            var msg = Note("", Theme.Bad); msg.Margin = new Padding(12, 10, 12, 0);
            var next = Theme.Primary("Напред");
            var bar = Bar(next, msg);
            // With RightToLeft, later items go further left: next sits at the right edge, then
            // msg, then the profile combo, and the "Профил" label ends up left of the combo.
            bar.FlowDirection = FlowDirection.RightToLeft;
            if (r.Profiles.Count > 0) {
                var prof = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260, Font = Theme.Base, Margin = new Padding(0, 6, 0, 0) };
                prof.Items.Add("(без профил)");
                foreach (var p in r.Profiles) prof.Items.Add(J.S(p, "name", "?"));
                // Item 0 is "(без профил)", so profile k is at index k+1. A profile that is null
                // or not in the list gives index 0 (IndexOf -1, plus 1).
                prof.SelectedIndex = profile == null ? 0 : r.Profiles.IndexOf(profile) + 1;
                // Rebuilds the whole page with a new QuestionsView for the chosen profile.
                prof.SelectedIndexChanged += (s, e) => ShowQuestions(r, prof.SelectedIndex == 0 ? null : r.Profiles[prof.SelectedIndex - 1]);
                bar.Controls.Add(prof);
                bar.Controls.Add(new Label { Text = "Профил", AutoSize = true, Font = Theme.Label, ForeColor = Theme.Text, Margin = new Padding(0, 10, 8, 0) });
            }
            next.Click += (s, e) => {
                var a = view.Collect();
                var err = view.ValidateAnswers(a);
                // "" from ValidateAnswers means the user backed out of a question, and null means
                // the answers are valid.
                if (err == "") return;          // човекът се отказа на въпроса
                if (err != null) { msg.Text = err; return; }
                msg.Text = "";
                ShowPlan(a);
            };
            var host = new Panel { Dock = DockStyle.Fill };
            host.Controls.Add(view); host.Controls.Add(bar);
            _questions = host;
            ShowPage(host);
        }

        private void ShowPlan(Answers a) {
            var plan = Logic.Plan(_r, a);
            var msg = Note("", Theme.Bad);
            Button back = Theme.Secondary("Назад"), go = Theme.Primary("Инсталирай");
            back.Click += (s, e) => ShowPage(_questions);
            go.Click += (s, e) => Try(msg, () => {
                // The install record is opened on the server first. Its id goes into the state, so
                // a run resumed after a restart reports its log to the same record.
                long id = _api.InstallStart(Environment.MachineName, a.Str("client"), a.Public());
                // The signed bundle (KeyId, Payload, Sig) is saved as well, so a resume verifies
                // it again. Result starts as "ok", and any failed step turns it to "failed".
                var st = new RunState { Email = _email, Sid = RunState.CurrentSid(), User = RunState.CurrentUser(),
                    Machine = Environment.MachineName, Created = DateTime.Now.ToString("s"),
                    KeyId = _api.LastKeyId, Payload = _api.LastPayload, Sig = _api.LastSig,
                    Total = plan.Count, InstallId = id, Result = "ok" };
                st.PutAnswers(a);
                RunPlan(st, a, plan);
            });
            var items = plan.Select((p, i) => (Control)new Label { Text = (i + 1) + ". " + p.Title, AutoSize = true,
                Font = Theme.Base, ForeColor = Theme.Text, Margin = new Padding(0, 3, 0, 3) }).ToList();
            items.Add(msg);
            Page("План: " + plan.Count + " стъпки", Bar(back, go), items.ToArray());
        }

        // ---- изпълнение -----------------------------------------------------------

        /// Продължение след рестарт: отговорите от състоянието, планът наново, оттам, докъдето беше стигнал.
        internal void Resume(RunState s, Recipe r) {
            _r = r;
            // s.Next indexes into this rebuilt list, so Logic.Plan must give the same steps in the
            // same order for the same recipe and answers.
            var a = s.GetAnswers(r.Questions);
            RunPlan(s, a, Logic.Plan(r, a));
        }

        private void RunPlan(RunState s, Answers a, List<PlanStep> plan) {
            _log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = Theme.Mono,
                BackColor = Color.White, Width = 860, Height = 440, Text = s.LogText ?? "" };
            _status = Note("Започвам…", Theme.Muted);
            _logText.Clear().Append(s.LogText);
            Page("Инсталация", null, _status, _log);
            // NeedsRestart carries over a restart, so the closing restart prompt still appears
            // after a resume.
            var ctx = new Ctx { R = _r, A = a, DryRun = false, NeedsRestart = s.NeedsRestart, LogSink = Log,
                Status = t => BeginInvoke((Action)(() => _status.Text = t)) };
            // A background thread keeps the window responsive and does not hold the process open
            // after the form closes.
            new Thread(() => {
                try { Steps(s, ctx, plan); }
                catch (Exception ex) { ctx.Log("ГРЕШКА: " + ex.Message); BeginInvoke((Action)(() => Say(_status, "Спряно: " + ex.Message, Theme.Bad))); }
            }) { IsBackground = true }.Start();
        }

        private void Log(string line) {
            lock (_logText) _logText.Append(line).Append("\r\n");
            // Called from the worker thread, so the TextBox is updated on the UI thread.
            BeginInvoke((Action)(() => _log.AppendText(line + "\r\n")));
        }

        private void Steps(RunState s, Ctx ctx, List<PlanStep> plan) {
            // s.Next is 0 on a fresh run and the saved position after a restart.
            for (int i = s.Next; i < plan.Count; i++) {
                var p = plan[i];
                // PendingReboot returns a reason, or null when no reboot is pending.
                string why = J.S(p.Def, "restart_before") == "if_pending" ? RunState.PendingReboot() : null;
                // Рестартът преди стъпката — веднъж за стъпка, иначе би се въртял в кръг.
                if (why != null && s.Count("b:" + i) == 0) { s.Restarts["b:" + i] = 1; s.Next = i; Restart(s, ctx, why); return; }
                ctx.Log("[" + (i + 1) + "/" + plan.Count + "] " + p.Title);
                // Грешна стъпка се записва и се продължава, както в --selftest.
                try { Actions.Run(ctx, p); }
                catch (Exception ex) { ctx.Log("  ✗ " + ex.Message); s.Result = "failed"; }
                // Needs both the recipe's "restart_after" and ctx.StepRestart, which Actions.Run
                // resets at the start of each step. Next = i + 1 so the finished step is not
                // repeated.
                if (J.S(p.Def, "restart_after") == "if_needed" && ctx.StepRestart && s.Count("a:" + i) == 0) {
                    s.Restarts["a:" + i] = 1; s.Next = i + 1; Restart(s, ctx, "„" + p.Title + "“ поиска рестарт"); return;
                }
            }
            _api.InstallLog(s.InstallId, LogText(), s.Result);
            // Removes the saved state once the log is on the server; a later --resume then has
            // nothing to take up.
            RunState.Clear();
            BeginInvoke((Action)(() => {
                if (s.Result == "ok") Say(_status, "Готово — всички " + plan.Count + " стъпки минаха.", Theme.Ok);
                else Say(_status, "Завърши с грешки — виж лога.", Theme.Bad);
                // Reached only when the plan ran to the end. This restart happens at once and is
                // not followed by a resume.
                if (ctx.NeedsRestart && MessageBox.Show(this, "Инсталацията поиска рестарт на Windows. Рестартирам ли сега?", "Нашляквачът",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    Shutdown("/r /t 0");
            }));
        }

        private string LogText() { lock (_logText) return _logText.ToString(); }

        // Записва докъде е стигнал, насрочва продължението и рестартира Windows.
        private void Restart(RunState s, Ctx ctx, string why) {
            ctx.Log("Рестарт на Windows: " + why + " — инсталацията продължава след влизане.");
            // The log and NeedsRestart go into the state so that the resumed run can carry them
            // on.
            s.Reason = why; s.LogText = LogText(); s.NeedsRestart = ctx.NeedsRestart;
            // The order matters: the state is saved before the resume is scheduled, and both
            // happen before shutdown is started.
            s.Save();
            RunState.Schedule();
            // A 30-second delay with a message. Double quotes in the reason become apostrophes
            // because the /c text sits inside double quotes.
            Shutdown("/r /t 30 /c \"Нашляквачът: рестарт заради " + why.Replace("\"", "'") + " — инсталацията продължава след влизане.\"");
            // Closing the form also runs OnFormClosed, which logs out.
            BeginInvoke((Action)(() => { Say(_status, "Рестарт: " + why, Theme.Warn); Close(); }));
        }

        private static void Shutdown(string args) {
            // Uses the full path in the system directory, with a one-minute limit in Exec.Run.
            Exec.Run(Path.Combine(Environment.SystemDirectory, "shutdown.exe"), args, null, 1);
        }
    }
}
