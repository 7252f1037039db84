using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace Nashlyakvachat {
  /// Пуска програми и PowerShell скриптове без прозорец и чете изхода им.
  internal static class Exec {
    public static ExecResult Run(string file, string args, Dictionary<string, string> env, int minutes) {
      var si = new ProcessStartInfo(file, args ?? "") {
        UseShellExecute = false, CreateNoWindow = true,
        RedirectStandardOutput = true, RedirectStandardError = true,
        StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
      };
      if (env != null) foreach (var kv in env) si.EnvironmentVariables[kv.Key] = kv.Value;
      using (var p = Process.Start(si)) {
        // Both streams are read at once, so a full stderr pipe cannot stall the process.
        var o = p.StandardOutput.ReadToEndAsync(); var e = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(minutes * 60000)) {
          try { p.Kill(); } catch (InvalidOperationException) { }
          return new ExecResult { Code = -1, Out = o.IsCompleted ? o.Result : "", Err = System.IO.Path.GetFileName(file) + ": не приключи за " + minutes + " мин — спрян." };
        }
        return new ExecResult { Code = p.ExitCode, Out = o.Result, Err = e.Result };
      }
    }

    /// Windows PowerShell по име (от PATH); скриптът минава през -EncodedCommand (UTF-16LE), а
    /// изходът му се връща в UTF-8.
    public static ExecResult Ps(string script, Dictionary<string, string> env, int minutes) {
      var full = "[Console]::OutputEncoding = New-Object System.Text.UTF8Encoding $false\n" + script;
      return Run("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " +
        Convert.ToBase64String(Encoding.Unicode.GetBytes(full)), env, minutes);
    }
  }
}
