/*
 * Starts the built exe in its console modes and checks exit codes and output: the state check, the
 * PowerShell parse check of every script that Actions.Scripts lists, and two self-tests that stop
 * at a refusal.
 */
using System.Linq;
using Xunit;

namespace Nashlyakvachat.Tests {
    public class ConsoleTests {
        [Fact]
        public void StateCheckPassesItsSevenChecks() {
            var r = Stand.RunExe("--state-check");
            Assert.Equal(0, r.Item1);
            // The output may begin with a byte order mark on its first line. It is stripped so
            // that line still counts; seven lines must start with "ОК".
            Assert.Equal(7, r.Item2.Split('\n').Count(l => l.TrimStart('\uFEFF').StartsWith("ОК")));
            Assert.Contains("чака ли Windows рестарт сега: не", r.Item2);
        }

        [Fact]
        public void PsCheckParsesEveryScript() {
            var r = Stand.RunExe("--ps-check");
            Assert.Equal(0, r.Item1);
            foreach (var name in Actions.Scripts().Keys) Assert.Contains(name + ": ОК", r.Item2);
        }

        [Fact]
        public void SelfTestEndsAtTheBundleRefusalOrTheServersRefusal() {
            var r = Stand.RunExe("--selftest " + Stand.Email + " \"" + Stand.Root + "/stubs/answers.json\"", Stand.Password);
            Assert.Equal(2, r.Item1);
            Assert.Contains("ГРЕШКА: Пакетът е подписан с непознат ключ — отказано.", r.Item2);
            r = Stand.RunExe("--selftest " + Stand.Email + " \"" + Stand.Root + "/stubs/answers.json\"", "грешна");
            Assert.Equal(2, r.Item1);
            Assert.Contains("ГРЕШКА: Грешен имейл или парола.", r.Item2);
        }
    }
}
