using System;
using System.Collections.Generic;
using System.Linq;

namespace Nashlyakvachat {
  /// Изпълнява една стъпка от плана според "do".
  internal static class Actions {
    // Вградените скриптове на стъпките "ps", по име ("script" в рецептата).
    static readonly Dictionary<string, string> Steps = new Dictionary<string, string> {
      // Windows не бива да заспи по време на инсталацията.
      { "power", "powercfg /change standby-timeout-ac 0\npowercfg /change hibernate-timeout-ac 0\npowercfg /change monitor-timeout-ac 0\nif ($LASTEXITCODE -ne 0) { throw \"powercfg върна $LASTEXITCODE\" }\n'ok'" }
    };

    /// Всеки скрипт, който програмата пуска — за --ps-check.
    public static Dictionary<string, string> Scripts() {
      return new Dictionary<string, string>(Steps) { { "schedule", RunState.ScheduleScript } };
    }

    public static void Run(Ctx ctx, PlanStep p) {
      ctx.Step = p.Def; ctx.Extra = p.Extra; ctx.StepRestart = false;
      switch (p.Do) {
        case "install":
          var file = ctx.Get(J.S(p.Def, "file") ?? J.S(p.Def, "media"));
          ctx.CheckSigner(file, J.S(p.Def, "signer"));
          var ok = J.A(p.Def, "ok").Select(Convert.ToInt32).ToArray();
          ctx.Run(file, ctx.P("args", ""), ok.Length > 0 ? ok : new[] { 0, 3010, 1641 }, p.Title);
          break;
        case "ps":
          string script, name = J.S(p.Def, "script");
          if (name == null || !Steps.TryGetValue(name, out script)) throw new Exception("Няма вграден скрипт „" + name + "“.");
          ctx.Ps(script, null, p.Title);
          break;
        default:
          throw new Exception("Непозната стъпка: " + p.Do);
      }
    }
  }
}
