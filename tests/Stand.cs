/*
 * Gives the tests the paths to the built exe, a runner for its console modes, direct reads from
 * the server at Api.Server, and helpers for driving the window. These helpers find visible
 * controls, click buttons, read the text shown and wait while pumping messages. Parallel runs are
 * turned off because the tests share the server, temp files, the registry and the saved run state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Nashlyakvachat.Tests {
    /// Пътищата към стенд-ина (сървър, exe) и помощници за прозореца.
    static class Stand {
        public const string Email = "proba@nshl.invalid", Password = "Проба-Парола-1";
        /// <summary>
        /// Four levels up from the test output directory.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
        public static readonly string Exe = Path.Combine(Root, "src", "bin", "Release", "net48", "Nashlyakvachat.exe");

        /// Пуска програмата така, както я пуска README-то (mono, stubs/ в PATH от test.sh).
        public static Tuple<int, string> RunExe(string args, string pw = null) {
            var si = new ProcessStartInfo("mono", "\"" + Exe + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
            // The password goes in through the NSHL_TEST_PW environment variable, not on the
            // command line.
            if (pw != null) si.EnvironmentVariables["NSHL_TEST_PW"] = pw;
            // Stdout is read to the end before WaitForExit, so a full pipe cannot stall the child.
            using (var p = Process.Start(si)) { var o = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return Tuple.Create(p.ExitCode, o); }
        }

        static Dictionary<string, object> Get(string path, string token = null) {
            var r = (HttpWebRequest)WebRequest.Create(Api.Server + path);
            if (token != null) r.Headers["Authorization"] = "Bearer " + token;
            using (var resp = r.GetResponse()) using (var rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return J.D(J.Parse(rd.ReadToEnd()));
        }

        /// Съдържанието на пакета от стенд-ина, зад проверката на подписа (тя го отказва).
        public static Dictionary<string, object> Payload() {
            var api = new Api(); api.Login(Email, Password);
            var b = Get("/api/bundle", api.Token); api.Logout();
            // Decodes the bundle's base64 payload without checking the signature. This gives the
            // tests the recipe that the window itself refuses.
            return J.D(J.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(J.S(b, "payload")))));
        }

        public static Dictionary<string, object> ServerState() { return Get("/api/_state"); }
        public static Dictionary<string, object> LastInstall() { var i = J.D(ServerState(), "installs"); return J.D(i[i.Keys.Last()]); }

        public static IEnumerable<Control> All(Control root) {
            // Depth-first over every nested control.
            foreach (Control c in root.Controls) { yield return c; foreach (var d in All(c)) yield return d; }
        }
        public static T Find<T>(Control root, Func<T, bool> ok) where T : Control {
            // The first visible match; throws when there is none, so a missing control fails the
            // test at once.
            return All(root).OfType<T>().FirstOrDefault(c => c.Visible && ok(c)) ?? throw new Exception("няма контрола " + typeof(T).Name);
        }
        /// <summary>
        /// DoEvents lets the click's handlers and queued UI work finish before the test goes on.
        /// </summary>
        public static void Click(Control root, string text) { Find<Button>(root, b => b.Text == text).PerformClick(); Application.DoEvents(); }
        public static void Check(Control root, string text) { Find<CheckBox>(root, c => c.Text == text).Checked = true; }
        /// <summary>
        /// SecretBox is left out, so password text never appears in what the tests compare.
        /// </summary>
        public static string Shown(Control root) { return string.Join("\n", All(root).Where(c => c.Visible && (c is Label || c is TextBox && !(c is SecretBox))).Select(c => c.Text)); }

        public static void WaitFor(Func<bool> ok, int seconds = 60) {
            var end = DateTime.Now.AddSeconds(seconds);
            // Messages are pumped while waiting, so the worker's BeginInvoke calls can run; throws
            // TimeoutException after the limit.
            while (!ok()) { if (DateTime.Now > end) throw new TimeoutException(); Application.DoEvents(); System.Threading.Thread.Sleep(20); }
        }

        /// Прозорецът, влязъл през страницата за вход; пакетът на стенд-ина е отказан.
        public static MainForm SignIn(bool resume = false, string email = Email, string pw = Password) {
            var f = new MainForm(resume); f.Show(); Application.DoEvents();
            // With email null the box keeps what it already holds, such as an email filled in from
            // the saved state.
            if (email != null) Find<TextBox>(f, t => !(t is SecretBox)).Text = email;
            Find<SecretBox>(f, t => true).Secret = pw;
            Click(f, "Влез");
            return f;
        }

        /// <summary>
        /// Polls the open forms for up to 10 seconds until a form with this title appears.
        /// </summary>
        public static Form Dialog(string title) { Form d = null; WaitFor(() => (d = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Text == title)) != null, 10); return d; }
    }
}
