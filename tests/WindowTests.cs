/*
 * Drives MainForm the way a user would: signing in, the access-request and password dialogs, the
 * questions and profiles, a full run up to the install log on the server, and a restart with its
 * resume. The server refuses the bundle's signature, so the tests reach the questions by calling
 * ShowQuestions with the unchecked payload, and reach the resume by calling Resume directly. They
 * check the server's state, the temp logs that the tests read, and the saved run state.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Nashlyakvachat.Tests {
    public class WindowTests {
        const string Refused = "Пакетът е подписан с непознат ключ — отказано.", SqlPw = "Силна-Парола-2026";
        /// <summary>
        /// Creating this key under HKLM makes the run see a pending reboot, with the reason
        /// "Windows Update".
        /// </summary>
        const string Pending = @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired";
        static readonly string Tmp = Path.GetTempPath();

        [Fact]
        public void SignInShowsTheServersRefusalThenTheBundlesRefusal() {
            using (var f = Stand.SignIn(pw: "грешна")) {
                Assert.Contains("Грешен имейл или парола.", Stand.Shown(f));
                Stand.Find<SecretBox>(f, t => true).Secret = Stand.Password;
                Stand.Click(f, "Влез");
                // The correct password gets past login, and only then is the bundle refused.
                Assert.Contains(Refused, Stand.Shown(f));
                Assert.Contains("Иван Пробов", Stand.Shown(f));
            }
        }

        [Fact]
        public void RequestAccessAndChangePasswordThroughTheirDialogs() {
            using (var f = Stand.SignIn(email: null)) {
                Stand.Click(f, "Заявка за достъп…");
                var d = Stand.Dialog("Заявка за достъп");
                var boxes = Stand.All(d).OfType<TextBox>().ToList();
                // The boxes come in the dialog's order: email, name, note.
                boxes[0].Text = "nov@nshl.invalid"; boxes[1].Text = "Нов Човек"; boxes[2].Text = "Фирма ООД";
                Stand.Click(d, "Изпрати");
                Assert.Contains("Заявката е приета.", Stand.Shown(d));
                Assert.Contains(J.A(Stand.ServerState(), "requests").Select(J.D), r => J.S(r, "name") == "Нов Човек" && J.S(r, "note") == "Фирма ООД");
                d.Close();
            }
            const string email = "smyana@nshl.invalid", old = "Стара-Парола-1", nw = "Нова-Парола-22";
            using (var f = Stand.SignIn(email: email, pw: old)) {
                Stand.Click(f, "Смяна на паролата…");
                var d = Stand.Dialog("Смяна на паролата");
                var pws = Stand.All(d).OfType<SecretBox>().ToList();
                // A wrong old password first: the dialog stays open with the server's error, and
                // the retry succeeds.
                pws[0].Secret = "не-е-тази"; pws[1].Secret = nw;
                Stand.Click(d, "Смени");
                Assert.Contains("Старата парола е грешна.", Stand.Shown(d));
                pws[0].Secret = old;
                Stand.Click(d, "Смени");
                Assert.Contains("Паролата е сменена.", Stand.Shown(d));
                d.Close();
            }
            // After the change, the old password is refused and the new one gets as far as the
            // bundle refusal.
            using (var f = Stand.SignIn(email: email, pw: old)) Assert.Contains("Грешен имейл или парола.", Stand.Shown(f));
            using (var f = Stand.SignIn(email: email, pw: nw)) Assert.Contains(Refused, Stand.Shown(f));
        }

        // Влиза и показва въпросите за рецепта от пакета на стенд-ина — през метода, който страницата за вход вика.
        static MainForm Questions(bool resume = false) {
            var f = Stand.SignIn(resume);
            Assert.Contains(Refused, Stand.Shown(f));
            f.ShowQuestions(new Recipe(Stand.Payload()));
            Application.DoEvents();
            return f;
        }

        static void Answer(MainForm f, params string[] checks) {
            // The client field is found by its AccessibleName.
            Stand.Find<TextBox>(f, t => t.AccessibleName == "Клиент (фирма)").Text = "Проба ЕООД";
            foreach (var c in checks) Stand.Check(f, c);
            // Pumped so that password boxes shown by the checked options are visible before they
            // are filled.
            Application.DoEvents();
            foreach (var s in Stand.All(f).OfType<SecretBox>().Where(s => s.Visible)) s.Secret = SqlPw;
        }

        [Fact]
        public void MissingRequiredAnswerStaysOnTheQuestions() {
            using (var f = Questions()) {
                Stand.Check(f, "Склад Про");
                Stand.Click(f, "Напред");
                Assert.Contains("„Клиент (фирма)“ е задължително.", Stand.Shown(f));
                Assert.NotNull(Stand.Find<Button>(f, b => b.Text == "Напред"));
            }
        }

        [Fact]
        public void ProfileLocksItsAnswersAndPasswordShowsItsChecks() {
            using (var f = Questions()) {
                // Index 1 is the first profile, since 0 is "(без профил)".
                Stand.Find<ComboBox>(f, c => c.Items.Contains("(без профил)")).SelectedIndex = 1;
                Application.DoEvents();
                Assert.Contains("зададено от профила „Счетоводна къща“ — не се сменя", Stand.Shown(f));
                Assert.False(Stand.Find<ComboBox>(f, c => c.Text == "Сървър в мрежа").Enabled);
                Assert.True(Stand.Find<CheckBox>(f, c => c.Text == "Делта Про").Checked);
                Stand.Find<SecretBox>(f, s => true).Secret = "kratka";
                // A short password shows its failing rule marked with ✗ and the rules it passes
                // marked with ✓.
                Assert.Contains("✗ поне 12 знака", Stand.Shown(f));
                Assert.Contains("✓ без кавички", Stand.Shown(f));
            }
        }

        [Fact]
        public void RunFromRecipeToTheServersInstallLog() {
            File.Delete(Path.Combine(Tmp, "nshl-installer.log"));
            using (var f = Questions()) {
                Answer(f, "Склад Про", "Делта Про", "Инсталирай SQL Server", "SQL Server Management Studio");
                Stand.Click(f, "Напред");
                Assert.Contains("4. Склад Про 3.07.075", Stand.Shown(f));
                Assert.Contains("5. Делта Про 5.2.0", Stand.Shown(f));
                Stand.Click(f, "Инсталирай");
                // Ends with errors because the SSMS signature is refused.
                Stand.WaitFor(() => Stand.Shown(f).Contains("Завърши с грешки"));
                var log = Stand.Find<TextBox>(f, t => t.ReadOnly).Text.Replace("\r\n", "\n");
                // Отказаният подпис проваля само своята стъпка; следващите минават.
                Assert.True(log.IndexOf("[3/5] SQL Server Management Studio") < log.IndexOf("✗ Подписът на SSMS-Setup.exe не е валиден"));
                Assert.True(log.IndexOf("✗ Подписът") < log.IndexOf("  Делта Про 5.2.0: готово (код 0)"));
                var inst = Stand.LastInstall();
                Assert.Equal("failed", J.S(inst, "result"));
                // The server stores exactly the log shown in the window.
                Assert.Equal(log.Trim(), J.S(inst, "log").Replace("\r\n", "\n").Trim());
                Assert.Equal("Проба ЕООД", J.S(J.D(inst, "answers"), "client"));
                Assert.False(J.D(inst, "answers").ContainsKey("sql.password"));
                var ran = File.ReadAllText(Path.Combine(Tmp, "nshl-installer.log"));
                // The installer gets the SQL password in plain text, while the window's log must
                // not contain it.
                Assert.Contains("SQL2022-Express.exe /Q /ACTION=Install /INSTANCENAME=NSHL /SAPWD=" + SqlPw, ran);
                Assert.DoesNotContain(SqlPw, log);
            }
        }

        [Fact]
        public void RestartsOnceBeforeThePendingStepAndGoesOnAfterResume() {
            // The file in the temp folder that records the scheduled resume task.
            var task = Path.Combine(Tmp, "nshl-task-" + RunState.TaskName + ".json");
            File.Delete(Path.Combine(Tmp, "nshl-shutdown.log"));
            // Created before the run so that the SQL step finds a reboot pending.
            Registry.LocalMachine.CreateSubKey(Pending).Close();
            try {
                using (var f = Questions()) {
                    Answer(f, "Делта Про", "Инсталирай SQL Server");
                    Stand.Click(f, "Напред");
                    Stand.Click(f, "Инсталирай");
                    // Restart closes the window itself.
                    Stand.WaitFor(() => f.IsDisposed || !f.Visible);
                }
                var s = RunState.Load();
                // Next is 1: step 0 ran, and the SQL step is left for after the resume.
                Assert.Equal(1, s.Next);
                Assert.Equal("Windows Update", s.Reason);
                using (var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("stat", "-c %a \"" + RunState.FilePath + "\"") { UseShellExecute = false, RedirectStandardOutput = true }))
                    Assert.Equal("600", p.StandardOutput.ReadToEnd().Trim());
                Assert.Contains("\"Argument\": \"--resume\"", File.ReadAllText(task));
                Assert.StartsWith("/r /t 30 /c Нашляквачът: рестарт заради Windows Update", File.ReadAllText(Path.Combine(Tmp, "nshl-shutdown.log")));
                long id = s.InstallId;
                // Продължението: входът през страницата (имейлът е от състоянието), после — зад проверката.
                using (var f = new MainForm(true)) {
                    f.Show(); Application.DoEvents();
                    Assert.Contains("Продължение след рестарт (Windows Update).", Stand.Shown(f));
                    Assert.Equal(Stand.Email, Stand.Find<TextBox>(f, t => !(t is SecretBox)).Text);
                    Stand.Find<SecretBox>(f, t => true).Secret = Stand.Password;
                    Stand.Click(f, "Влез");
                    Assert.Contains(Refused, Stand.Shown(f));
                    // Resume is called directly because login stops at the refused bundle.
                    var r = new Recipe(Stand.Payload()); r.RefreshFiles(Stand.Payload());
                    f.Resume(RunState.Load(), r);
                    // The key is still present, but "b:1" is already counted, so the run goes on
                    // without a second restart.
                    Stand.WaitFor(() => Stand.Shown(f).Contains("Готово"));
                    var log = Stand.Find<TextBox>(f, t => t.ReadOnly).Text.Replace("\r\n", "\n");
                    // The log starts with the lines from before the restart, carried in the state.
                    Assert.StartsWith("[1/3] Windows: без заспиване", log);
                    Assert.Contains("Рестарт на Windows: Windows Update", log);
                    Assert.Contains("[2/3] SQL Server 2022", log);
                    // The finished log lands on the same install record that was opened before the
                    // restart.
                    Assert.Equal(log.Trim(), J.S(J.D(J.D(Stand.ServerState(), "installs"), id.ToString()), "log").Replace("\r\n", "\n").Trim());
                }
                // A single shutdown line: only the mid-plan restart ran.
                Assert.Single(File.ReadAllLines(Path.Combine(Tmp, "nshl-shutdown.log")));
                // Finishing removes both the saved state and the task file.
                Assert.False(File.Exists(RunState.FilePath) || File.Exists(task));
            } finally {
                Registry.LocalMachine.DeleteSubKeyTree(Pending, false);
                RunState.Clear(); File.Delete(RunState.ExeCopy);   // копието тук е на тестовия процес
            }
        }

        [Fact]
        public void AnotherUsersStateIsNotTakenUp() {
            // A state saved under a SID that is not the current user's.
            new RunState { Email = "drug@nshl.invalid", Sid = "S-1-5-21-друг", User = "друг" }.SaveTo(RunState.FilePath, false);
            try {
                using (var f = new MainForm(true)) {
                    f.Show(); Application.DoEvents();
                    Assert.Contains("Запазената инсталация е на друг потребител (друг)", Stand.Shown(f));
                    // The email box stays empty because that state was dropped.
                    Assert.Equal("", Stand.Find<TextBox>(f, t => !(t is SecretBox)).Text);
                }
            } finally { RunState.Clear(); }
        }
    }
}
