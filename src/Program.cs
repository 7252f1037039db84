/*
 * Picks one of three console checks from the first argument, or otherwise starts the main window,
 * passing whether --resume was given. The state check saves fake answers through RunState and
 * reads them back. The script check parses every recipe script with PowerShell without running it.
 * The self-test logs in, loads and plans the recipe, and runs every step as a dry run. Each check
 * attaches to the parent console and returns its result as the exit code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;
using System.Text;

namespace Nashlyakvachat {
    static class Program {
        // --selftest: чете отговорите от JSON файл (за да е проследим), минава по рецептата и
        // вика Actions.Run за всяка стъпка.
        [STAThread] static int Main(string[] args) {
            if (args.Length > 0 && args[0] == "--selftest") return SelfTest(args);
            if (args.Length > 0 && args[0] == "--ps-check") return PsCheck();
            if (args.Length > 0 && args[0] == "--state-check") return StateCheck();
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new MainForm(args.Contains("--resume"))); return 0;
        }
        // Състоянието е файл, който програмата и така си записва между рестартите —
        // проверява се с фалшиви данни. Паролата се защитава през DPAPI; папката е временна.
        [DllImport("kernel32.dll")] static extern bool AttachConsole(int pid);
        /// <summary>
        /// Returns 0 when every check passes, 1 when any fails, and 2 on an exception.
        /// </summary>
        static int StateCheck() {
            AttachConsole(-1); Console.OutputEncoding = Encoding.UTF8;
            var f = Path.Combine(Path.GetTempPath(), "nshl-state-check", "state.json");
            try {
                var a = new Answers();
                a.Values["client"] = "Проба ЕООД"; a.Values["sql.server"] = true;
                a.Values["mi.products"] = new List<string> { "WarehousePro", "DeltaPro" };
                a.Values["mi.versions"] = new Dictionary<string, string> { { "WarehousePro", "3.07.075" } };
                a.Values["sql.password"] = "Тайна-Парола-123!"; a.Secret.Add("sql.password");
                var s = new RunState { Email = "proba@nshl.invalid", Sid = RunState.CurrentSid(), User = RunState.CurrentUser(), Next = 9, Total = 23, Result = "failed" };
                // The Secret entry marks the password as secret before PutAnswers, and the read
                // check below depends on that.
                s.Restarts["b:9"] = 1; s.PutAnswers(a); s.SaveTo(f, false);
                // Reading the raw file confirms the password text never appears in the file as
                // written.
                if (File.ReadAllText(f).Contains("Тайна-Парола")) throw new Exception("паролата е във файла в явен вид");
                // The answers are rebuilt from the loaded state, with an empty list of questions
                // passed in, and each check below compares them with what was saved.
                var l = RunState.LoadFrom(f); var r = l.GetAnswers(new Dictionary<string, object>[0]);
                var checks = new[] {
                    Tuple.Create("клиент", r.Str("client") == "Проба ЕООД"),
                    Tuple.Create("отметка", r.Str("sql.server") == "true"),
                    Tuple.Create("програми", string.Join(",", (List<string>)r.Get("mi.products")) == "WarehousePro,DeltaPro"),
                    Tuple.Create("версии", Logic.VersionFor(r, "WarehousePro") == "3.07.075" && r.Get("mi.versions") is Dictionary<string, string>),
                    Tuple.Create("парола (DPAPI)", r.Str("sql.password") == "Тайна-Парола-123!" && r.Secret.Contains("sql.password")),
                    Tuple.Create("стъпка, общо, резултат", l.Next == 9 && l.Total == 23 && l.Result == "failed"),
                    Tuple.Create("рестарти", l.Count("b:9") == 1)
                };
                foreach (var c in checks) Console.WriteLine((c.Item2 ? "ОК    " : "ГРЕШКА ") + c.Item1);
                Console.WriteLine("чака ли Windows рестарт сега: " + (RunState.PendingReboot() ?? "не"));
                return checks.All(x => x.Item2) ? 0 : 1;
            } catch (Exception ex) { Console.WriteLine("ГРЕШКА: " + ex); return 2; } finally { try { Directory.Delete(Path.GetDirectoryName(f), true); } catch (Exception) { } }
        }
        // Всеки скрипт от рецептата се проверява за грешки, без да се изпълнява.
        static int PsCheck() {
            // The exit code is the number of scripts that did not parse cleanly, so 0 means all
            // passed.
            AttachConsole(-1); Console.OutputEncoding = Encoding.UTF8; int bad = 0;
            foreach (var kv in Actions.Scripts()) {
                // The script text goes in through the NSHL_S environment variable, not inside the
                // command. The parser prints one line per error with its line number, or prints
                // ОК.
                var r = Exec.Ps("$e = $null; [void][System.Management.Automation.Language.Parser]::ParseInput($env:NSHL_S, [ref]$null, [ref]$e); if ($e) { $e | ForEach-Object { 'ред ' + $_.Extent.StartLineNumber + ': ' + $_.Message } } else { 'ОК' }", new Dictionary<string, string> { { "NSHL_S", kv.Value } }, 60);
                Console.WriteLine(kv.Key + ": " + r.Out + r.Err);
                // Only output that trims to exactly ОК counts as clean. Anything else, including
                // empty output, adds to bad.
                if (r.Out.Trim() != "ОК") bad++;
            }
            return bad;
        }
        /// <summary>
        /// Needs args[1] as the login and args[2] as a JSON answers file, and reads the password
        /// from NSHL_TEST_PW. A missing argument lands in the catch and returns 2.
        /// </summary>
        static int SelfTest(string[] args) {
            AttachConsole(-1); Console.OutputEncoding = Encoding.UTF8; try {
                var api = new Api(); api.Login(args[1], Environment.GetEnvironmentVariable("NSHL_TEST_PW"));
                var bundle = api.GetBundle();
                var r = new Recipe(bundle);
                Console.WriteLine("пакет: подписът е валиден; рецепта v" + J.S(r.Body, "v") + ", въпроси " + r.Questions.Count + ", стъпки " + r.Steps.Count);
                var a = new Answers();
                var input = J.D(J.Parse(File.ReadAllText(args[2])));
                // JSON arrays become List<string>, matching what the state check expects for
                // multi-choice answers. All other values are kept as parsed.
                foreach (var kv in input) { var arr = kv.Value as object[]; a.Values[kv.Key] = arr != null ? arr.Select(Convert.ToString).ToList() : kv.Value; }
                // въпросите local_only и паролите се пазят като тайни.
                foreach (var q in r.Questions) if (J.B(q, "local_only", false) || J.S(q, "type") == "password") a.Secret.Add(J.S(q, "id"));
                // автоматичните отговори от избраната опция (sets), ако още не са дадени
                foreach (var q in r.Questions) {
                    // Runs after the file's answers are loaded, so a key already given in the file
                    // is never replaced by a choice's sets.
                    var v = a.Str(J.S(q, "id")); if (J.S(q, "type") != "choice" || v == null) continue;
                    var o = J.A(q, "options").Select(J.D).FirstOrDefault(p => J.S(p, "value") == v);
                    foreach (var kv in J.D(o, "sets")) if (!a.Values.ContainsKey(kv.Key)) a.Values[kv.Key] = Convert.ToString(kv.Value);
                }
                var plan = Logic.Plan(r, a);
                Console.WriteLine("план: " + plan.Count + " стъпки");
                // DryRun is on, and each step's log lines go straight to the console.
                var ctx = new Ctx { R = r, A = a, DryRun = true, LogSink = Console.WriteLine };
                int done = 0, fail = 0;
                foreach (var p in plan) {
                    Console.WriteLine("[" + (++done) + "/" + plan.Count + "] " + p.Title + "  (" + p.Do + ")");
                    // В пробата рестартът преди стъпката само се отбелязва.
                    if (J.S(p.Def, "restart_before") == "if_pending")
                        Console.WriteLine("  [проба] чака ли Windows рестарт: " + (RunState.PendingReboot() ?? "не") + " — ако да, тук рестарт и продължение");
                    // Рестартът след стъпката също само се отбелязва.
                    if (J.S(p.Def, "restart_after") == "if_needed")
                        Console.WriteLine("  [проба] ако стъпката поиска рестарт — рестарт тук и продължение");
                    // A failing step is counted and reported, and the loop goes on to the next
                    // step, so one run shows every failure.
                    try { Actions.Run(ctx, p); }
                    catch (Exception ex) { fail++; Console.WriteLine("  ✗ " + ex.Message); }
                }
                // Logout is reached only when nothing outside the step loop throws.
                api.Logout();
                Console.WriteLine(fail == 0 ? "ПРОБАТА МИНА" : "ГРЕШКИ: " + fail);
                return fail == 0 ? 0 : 1;
            } catch (Exception ex) { Console.WriteLine("ГРЕШКА: " + ex.Message); return 2; }
        }
    }
}
