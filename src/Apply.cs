using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Nashlyakvachat {
  internal sealed class Ctx {
    public Recipe R; public Answers A; public bool DryRun;
    public bool NeedsRestart;     // някоя стъпка поиска рестарт накрая
    public bool StepRestart;      // текущата стъпка поиска рестарт
    public Action<string> LogSink;
    public Action<string> Status;
    public Dictionary<string, string> Extra;   // изчислените по имена променливи (ако има)
    public Dictionary<string, object> Step;    // текущ запис от recipe.json

    public readonly string Cache =
      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Nashlyakvachat", "cache");

    public void Log(string s) {
      // Every secret value is replaced before the text reaches the sink, so every log line passes
      // through this masking.
      foreach (var v in A.SecretValues()) s = s.Replace(v, "••••");   // паролите не текат в лога
      if (LogSink != null) LogSink(s);
    }

    public string Fill(string text) { return Logic.Fill(text, R, A, Extra); }

    /// Един параметър от Step-а с попълнени {токени}.
    public string P(string key, string def = null) { return Fill(J.S(Step, key, def)); }

    /// Сваля файла от огледалото и го проверява по SHA-256; при проба само проверява линка.
    public string Get(string fileKey) {
      string key = Fill(fileKey);
      var f = R.File(key);
      if (f == null) throw new Exception("Няма го в огледалото: " + key);
      string url = Api.Server + J.S(f, "url"), name = J.S(f, "name");
      long size = Convert.ToInt64(f["size"]);

      if (DryRun) {            // проба — без теглене, само проверка, че линкът го има
        bool ok = Api.Reachable(url);
        // Size is shown in MB with one decimal place, for example 1572864 bytes shows as "1.5".
        Log("  [проба] " + name + " (" + (size / 1048576.0).ToString("0.0") + " MB) — линкът " + (ok ? "отговаря" : "НЕ отговаря"));
        if (!ok) throw new Exception("Линкът към " + name + " не отговаря.");
        return null;
      }

      // кеш-папката е по хеша на файла, не по името
      string dest = Path.Combine(Cache, J.S(f, "sha256").Substring(0, 16), name);
      Log("  тегля " + name + " (" + (size / 1048576.0).ToString("0.0") + " MB)…");
      Api.Download(url, dest, size, J.S(f, "sha256"), delegate(long have, long total) {
        // Math.Max avoids dividing by zero when the size is 0. For example, 50 of 200 bytes shows
        // as 25%.
        if (Status != null) Status("Тегля " + name + ": " + (have * 100 / Math.Max(1, total)) + "%");
      });
      Log("  SHA-256 съвпада");
      return dest;
    }

    /// Проверява Authenticode подписа на файл срещу очакваното име на подписващия.
    public void CheckSigner(string path, string expected) {
      if (string.IsNullOrEmpty(expected) || path == null) return;
      // The path goes in through an environment variable, so quotes or $ in it are not read as
      // script. Line 1 of the output is the status, and line 2 is the signer's simple name.
      const string script = "$s = Get-AuthenticodeSignature -LiteralPath $env:NSHL_F; $s.Status.ToString(); if ($s.SignerCertificate) { $s.SignerCertificate.GetNameInfo('SimpleName', $false) }";
      var r = Exec.Ps(script, new Dictionary<string, string> { { "NSHL_F", path } }, 60);
      var parts = r.Out.Split('\n').Select(x => x.Trim()).ToArray();
      var status = parts.Length > 0 ? parts[0] : ""; var signer = parts.Length > 1 ? parts[1] : "";
      // Both the status and the signer name must match exactly, including case.
      if (status != "Valid" || signer != expected) throw new Exception("Подписът на " + Path.GetFileName(path) + " не е валиден (" + status + ", " + signer + "; очакван " + expected + ").");
      Log("  подпис: " + signer);
    }

    /// Стартира файл и проверява кода на изхода; 3010/1641 значат успех с рестарт.
    public ExecResult Run(string file, string args, int[] okCodes, string what) {
      // A dry run returns an empty result with code 0 and starts nothing.
      if (DryRun) { Log("  [проба] ще пусна " + Path.GetFileName(file ?? what) + " " + args); return new ExecResult(); }
      if (Status != null) Status(what + "…");
      var r = Exec.Run(file, args, null, 120);
      // Both restart flags are set before the okCodes check, so they stay set even when the step
      // then fails.
      if (r.Code == 3010 || r.Code == 1641) { NeedsRestart = true; StepRestart = true; }   // успех, но иска рестарт
      if (!okCodes.Contains(r.Code)) throw new Exception(what + ": код " + r.Code + (string.IsNullOrEmpty(r.Err) ? "" : " — " + Tail(r.Err)));
      Log("  " + what + ": готово (код " + r.Code + ")");
      return r;
    }

    /// Пуска PowerShell скрипт и записва изхода му в лога.
    public ExecResult Ps(string script, Dictionary<string, string> env, string what) {
      if (DryRun) { Log("  [проба] " + what); return new ExecResult(); }
      if (Status != null) Status(what + "…");
      var r = Exec.Ps(script, env, 60);
      if (!string.IsNullOrWhiteSpace(r.Out)) foreach (var ln in r.Out.Split('\n')) Log("  " + ln.TrimEnd());
      if (r.Code != 0) throw new Exception(what + ": " + Tail(r.Err));
      return r;
    }

    /// <summary>
    /// Keeps the last 600 characters with a leading ellipsis, where the error usually ends. Null
    /// becomes an empty string.
    /// </summary>
    public static string Tail(string s, int n = 600) { s = (s ?? "").Trim(); return s.Length <= n ? s : "…" + s.Substring(s.Length - n); }
  }

  /// Резултатът от изпълнението: код, стандартен изход и грешки.
  internal sealed class ExecResult { public int Code; public string Out = ""; public string Err = ""; }
}
