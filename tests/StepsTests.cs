/*
 * Runs single plan steps through Actions.Run against the recipe from the server's unchecked
 * payload, in dry and real mode. The lines go into a list through LogSink. It checks masked
 * secrets, the installer's real arguments, the failure cases, a resumed download and a whole
 * dry-run plan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Nashlyakvachat.Tests {
    public class StepsTests {
        static readonly string InstallerLog = Path.Combine(Path.GetTempPath(), "nshl-installer.log");

        static Ctx NewCtx(Answers a, List<string> log, bool dry) {
            // The Ctx gets the recipe from the unchecked payload; log.Add collects every line.
            return new Ctx { R = new Recipe(Stand.Payload()), A = a, DryRun = dry, LogSink = log.Add };
        }
        /// <summary>
        /// The plan title is "проба", so the dry-run lines read "[проба] ще пусна проба …".
        /// </summary>
        static PlanStep Step(string json) { return new PlanStep(J.D(J.Parse(json)), null, "проба"); }

        [Fact]
        public void InstallStepDownloadsChecksAndRunsWithFilledArguments() {
            // Marked secret, so the log masks the value while the installer still receives it.
            var a = new Answers(); a.Values["sql.password"] = "Тайна-12345"; a.Secret.Add("sql.password");
            var log = new List<string>();
            var step = Step("{\"do\": \"install\", \"file\": \"smetaloto/1.4\", \"args\": \"/S /PW={sql.password}\"}");
            Actions.Run(NewCtx(a, log, true), step);
            Assert.Contains(log, l => l.Contains("Smetaloto-1.4.exe") && l.Contains("линкът отговаря"));
            Assert.Contains("  [проба] ще пусна проба /S /PW=••••", log);
            // Deleted so that the file holds only the real run's line.
            File.Delete(InstallerLog);
            Actions.Run(NewCtx(a, log, false), step);
            Assert.Contains("  SHA-256 съвпада", log);
            // The installer gets the real password in place of {sql.password}.
            Assert.Equal("Smetaloto-1.4.exe /S /PW=Тайна-12345", File.ReadAllText(InstallerLog).Trim());
            Assert.DoesNotContain(log, l => l.Contains("Тайна-12345"));
        }

        [Fact]
        public void PsStepRunsTheBuiltInScript() {
            var log = new List<string>();
            File.Delete(Path.Combine(Path.GetTempPath(), "nshl-powercfg.log"));
            Actions.Run(NewCtx(new Answers(), log, false), Step("{\"do\": \"ps\", \"script\": \"power\"}"));
            Assert.Contains("  ok", log);
            Assert.Contains("/change standby-timeout-ac 0", File.ReadAllText(Path.Combine(Path.GetTempPath(), "nshl-powercfg.log")));
        }

        [Fact]
        public void StepsFailOnUnknownDoForeignExitCodeRefusedSignerAndFailingScript() {
            var ctx = NewCtx(new Answers(), new List<string>(), false);
            Assert.Equal("Непозната стъпка: reboot", Assert.Throws<Exception>(() => Actions.Run(ctx, Step("{\"do\": \"reboot\"}"))).Message);
            // Only code 5 counts as success, so the installer's exit code 0 makes the step throw.
            Assert.StartsWith("проба: код 0", Assert.Throws<Exception>(() => Actions.Run(ctx, Step("{\"do\": \"install\", \"file\": \"smetaloto/1.4\", \"ok\": [5]}"))).Message);
            Assert.StartsWith("Подписът на SSMS-Setup.exe не е валиден", Assert.Throws<Exception>(() => Actions.Run(ctx, Step("{\"do\": \"install\", \"file\": \"ssms\", \"signer\": \"Microsoft Corporation\"}"))).Message);
            Assert.Contains("счупен", Assert.Throws<Exception>(() => ctx.Ps("throw 'счупен'", null, "скрипт")).Message);
        }

        [Fact]
        public void DownloadResumesAPartAndRefusesAWrongHash() {
            var f = new Recipe(Stand.Payload()).File("delta/5.2.0");
            string url = Api.Server + J.S(f, "url"), sha = J.S(f, "sha256"), dir = Path.Combine(Path.GetTempPath(), "nshl-dl");
            long size = Convert.ToInt64(f["size"]);
            var dest = Path.Combine(dir, "d.exe");
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Api.Download(url, dest, size, sha, null);
            var whole = File.ReadAllBytes(dest); File.Delete(dest);
            // Only the first 1000 bytes are kept as a .part file, so the next download should go
            // on from there.
            File.WriteAllBytes(dest + ".part", whole.Take(1000).ToArray());
            long first = -1;
            Api.Download(url, dest, size, sha, (have, total) => { if (first < 0) first = have; });
            // The first progress report already counts past the 1000 bytes that were kept.
            Assert.True(first > 1000, "продължава след частта, а не отначало");
            Assert.Equal(whole, File.ReadAllBytes(dest));
            File.Delete(dest);
            Assert.Throws<ApiException>(() => Api.Download(url, dest, size, new string('0', 64), null));
            // A wrong SHA-256 makes the download throw and leaves neither the file nor a .part
            // behind.
            Assert.False(File.Exists(dest) || File.Exists(dest + ".part"));
        }

        [Fact]
        public void SelfTestDryRunBehindTheCheck() {
            // Както --selftest след проверения пакет: отговорите от файла, после „sets“ на избраната опция.
            var r = new Recipe(Stand.Payload());
            var a = new Answers();
            foreach (var kv in J.D(J.Parse(File.ReadAllText(Path.Combine(Stand.Root, "stubs", "answers.json")))))
                a.Values[kv.Key] = kv.Value is object[] arr ? arr.Select(Convert.ToString).ToList() : kv.Value;
            a.Secret.Add("sql.password");
            // The values in the chosen role option's "sets" are copied into the answers.
            foreach (var kv in J.D(J.A(r.Question("role"), "options").Select(J.D).First(o => J.S(o, "value") == a.Str("role")), "sets")) a.Values[kv.Key] = kv.Value;
            var plan = Logic.Plan(r, a);
            Assert.Equal(new[] { "Windows: без заспиване по време на инсталацията", "SQL Server 2022", "SQL Server Management Studio", "Склад Про 3.06.112", "Делта Про 5.2.0", "Сметалото 1.4" }, plan.Select(p => p.Title));
            var log = new List<string>();
            var ctx = new Ctx { R = r, A = a, DryRun = true, LogSink = log.Add };
            foreach (var p in plan) Actions.Run(ctx, p);
            // Six steps minus the single "ps" step leave five install steps, and each of them
            // checks its link in the dry run.
            Assert.Equal(5, log.Count(l => l.EndsWith("линкът отговаря")));
            Assert.Contains("  [проба] ще пусна SQL Server 2022 /Q /ACTION=Install /INSTANCENAME=NSHL /SAPWD=\"••••\" /SQLUSERDBDIR=\"C:\\SQL\\Data\"", log);
        }
    }
}
