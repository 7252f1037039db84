/*
 * Holds an install recipe bundle, the user's answers, the plan built from them, and the state kept
 * across restarts. Recipe splits the bundle into questions, steps, products and files, and
 * resolves product keys, titles, versions and file entries. Logic.Plan walks the steps, repeats
 * for_each steps once per chosen product, drops steps whose when-condition fails, and fills
 * placeholders in each step's text. RunState writes answers and progress to disk, encrypting
 * secret answers with DPAPI for the current user, and registers a logon task that starts a copied
 * executable with --resume. On resume, GetAnswers rebuilds an Answers object from the saved values
 * so Plan can run again on the same inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;


namespace Nashlyakvachat
{
    /// <summary>
    /// Read-only view over one bundle. The constructor splits it into the recipe body (questions,
    /// steps), the product catalogue, the file table and the profiles, and the lookups below
    /// resolve against those parts.
    /// </summary>
    internal sealed class Recipe
    {
        public readonly Dictionary<string, object> Bundle;
        public readonly Dictionary<string, object> Body;
        public readonly List<Dictionary<string, object>> Questions;
        public readonly List<Dictionary<string, object>> Steps;
        public readonly Dictionary<string, object> Products;
        public readonly Dictionary<string, object> Files;
        public readonly List<Dictionary<string, object>> Profiles;
        /// <summary>
        /// Follows the operating system, not the process, so a 32-bit process on 64-bit Windows
        /// still gets "x64" and picks the x64 product key and placeholder value.
        /// </summary>
        public readonly string Arch = Environment.Is64BitOperatingSystem ? "x64" : "x86";

        public Recipe(Dictionary<string, object> bundle)
        {
            Bundle = bundle;
            Body = J.D(bundle, "recipe");
            Questions = J.A(Body, "questions").Select(J.D).ToList();
            Steps = J.A(Body, "steps").Select(J.D).ToList();
            Products = J.D(bundle, "products");
            Files = J.D(bundle, "files");
            Profiles = J.A(bundle, "profiles").Select(J.D).ToList();
        }

        public Dictionary<string, object> Question(string id)
        {
            // Returns the first question whose id matches, or null when none does.
            return Questions.FirstOrDefault(q => J.S(q, "id", null) == id);
        }

        /// <summary>
        /// Replaces the known files with a fresh list, unless that list is empty.
        /// </summary>
        public void RefreshFiles(Dictionary<string, object> fresh)
        {
            // The table is cleared and refilled in place rather than replaced, so anything holding
            // the same Files dictionary sees the new entries.
            var f = J.D(fresh, "files");
            if (f.Count == 0) return;
            Files.Clear();
            foreach (var kv in f)
                Files[kv.Key] = kv.Value;
        }

        public string ProductKey(string product)
        {
            // A null or empty product gives null, which Fill and Plan turn into empty text.
            if (string.IsNullOrEmpty(product)) return null;
            var set = J.D(J.D(Body, "product_keys"), product);
            // Takes the first non-null of the entry for this machine's Arch, the "any" entry, and
            // the product name itself. For product "office" with product_keys {office: {x64:
            // "office64"}} on a 64-bit system, the result is "office64"; with no entry at all it
            // stays "office".
            return J.S(set, Arch, null) ?? J.S(set, "any", null) ?? product;
        }

        public string ProductTitle(string key)
        {
            return J.S(J.D(Products, key), "title", key);
        }

        public List<string> Versions(string key)
        {
            return J.A(J.D(Products, key), "versions").Select(v => Convert.ToString(v)).ToList();
        }

        public string Current(string key)
        {
            return J.S(J.D(Products, key), "current", null);
        }

        public string VersionDate(string key, string version)
        {
            return J.S(J.D(J.D(Products, key), "dates"), version, null);
        }

        /// <summary>
        /// Looks up a file entry by exact key first. A key ending in "*" then acts as a
        /// case-insensitive prefix, and the alphabetically first match wins: "setup*" over keys
        /// "Setup-b" and "setup-a" returns "setup-a". Otherwise the result is null.
        /// </summary>
        public Dictionary<string, object> File(string key)
        {
            object d;
            if (Files.TryGetValue(key, out d)) return J.D(d);
            if (key.EndsWith("*"))
            {
                string pre = key.Substring(0, key.Length - 1);
                var k = Files.Keys.Where(x => x.StartsWith(pre, StringComparison.OrdinalIgnoreCase)).OrderBy(x => x).FirstOrDefault();
                if (k != null) return J.D(Files[k]);
            }
            return null;
        }
    }

    /// <summary>
    /// The user's answers.
    /// </summary>
    internal sealed class Answers
    {
        /// <summary>
        /// Keyed by question id. Values seen in this code are strings, bools, List&lt;string&gt;
        /// for multi-choice answers and per-product dictionaries that VersionFor reads.
        /// </summary>
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>();

        public object Get(string id)
        {
            object v;
            return Values.TryGetValue(id, out v) ? v : null;
        }

        public string Str(string id)
        {
            var v = Get(id);
            if (v == null) return null;
            // Booleans become lowercase "true"/"false" instead of Convert.ToString's "True",
            // matching how Logic.When turns wanted values into text.
            if (v is bool) return ((bool)v) ? "true" : "false";
            return Convert.ToString(v);
        }

        /// <summary>Answers for the support report — secrets left out.</summary>
        public Dictionary<string, object> Public()
        {
            // Drops every id listed in Secret and every id containing "password" in any case.
            // Lists become arrays for the report.
            return Values
                .Where(kv => !Secret.Contains(kv.Key) && kv.Key.IndexOf("password", StringComparison.OrdinalIgnoreCase) < 0)
                .ToDictionary(kv => kv.Key, kv => kv.Value is List<string> ? (object)((List<string>)kv.Value).ToArray() : kv.Value);
        }

        /// <summary>
        /// Ids whose answers count as secret. RunState.GetAnswers fills it from saved secrets and
        /// from questions marked local_only or typed "password".
        /// </summary>
        public readonly HashSet<string> Secret = new HashSet<string>();

        public IEnumerable<string> SecretValues()
        {
            foreach (var id in Secret)
            {
                var s = Str(id);
                // Null, empty and shorter-than-four values are left out.
                if (!string.IsNullOrEmpty(s) && s.Length >= 4) yield return s;
            }
        }
    }

    /// <summary>
    /// Turns a Recipe and Answers into a plan: conditions, placeholder filling and for_each
    /// expansion.
    /// </summary>
    internal static class Logic
    {
        /// <summary>
        /// A condition is {field: required} — every entry must match. required is a
        /// list of values (any of them may match).
        /// </summary>
        public static bool When(Dictionary<string, object> item, Answers a)
        {
            // An item with an empty "when" passes. Every entry must pass, and a missing answer
            // fails the whole condition.
            foreach (var kv in J.D(item, "when"))
            {
                // Accepts the wanted values as object[] or ArrayList. Any other shape gives an
                // empty list, which no answer can match.
                object[] wanted = (kv.Value as object[]) ?? (kv.Value as System.Collections.ArrayList ?? new System.Collections.ArrayList()).ToArray();
                var list = wanted.Select(x => x is bool ? ((bool)x ? "true" : "false") : Convert.ToString(x)).ToList();
                var have = a.Get(kv.Key);
                if (have == null) return false;
                var multi = have as List<string>;
                if (multi != null)
                {
                    // A multi-choice answer passes if any one of its chosen values is wanted. For
                    // wanted ["a","b"] and chosen ["c","b"], it passes.
                    if (!multi.Any(list.Contains)) return false;
                }
                else
                {
                    // A single answer is normalised the way Answers.Str does it, so a bool answer
                    // true matches a wanted "true" or true.
                    var s = have is bool ? ((bool)have ? "true" : "false") : Convert.ToString(have);
                    if (!list.Contains(s)) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Placeholders inside step text — {product_title}, {version}, {current_version},
        /// {computer} and any answer by its id. Unknown names are left untouched.
        /// </summary>
        public static string Fill(string text, Recipe r, Answers a, Dictionary<string, string> extra = null)
        {
            if (text == null) return null;
            // Only names made of letters, digits, underscore and dot are treated as placeholders.
            return Regex.Replace(text, @"\{([A-Za-z0-9_.]+)\}", m =>
            {
                var key = m.Groups[1].Value;
                string e;
                // Values in extra take precedence over everything below, which is how Plan injects
                // per-product titles and versions.
                if (extra != null && extra.TryGetValue(key, out e)) return e;
                var pk = r.ProductKey(a.Str("product"));
                switch (key)
                {
                    case "arch": return r.Arch;
                    case "computer": return Environment.MachineName;
                    case "product_key": return pk ?? "";
                    case "product_title": return pk == null ? "" : r.ProductTitle(pk);
                    case "version":
                    {
                        // Prefers the user's version answer, then the product's current version,
                        // then empty text.
                        var v = a.Str("version");
                        if (v != null) return v;
                        if (pk == null) return "";
                        return r.Current(pk) ?? "";
                    }
                    case "current_version":
                    {
                        if (pk == null) return "";
                        return r.Current(pk) ?? "";
                    }
                    // Any other name is looked up as an answer id. An unanswered "{foo}" is left
                    // as "{foo}".
                    default: return a.Str(key) ?? m.Value;
                }
            });
        }

        /// <summary>
        /// Scans every answer for a per-product dictionary. The first one found during enumeration
        /// that holds a non-empty value for this product wins. Both string-valued and object-valued
        /// dictionaries are checked, the form GetAnswers produces and the raw one.
        /// </summary>
        public static string VersionFor(Answers a, string product)
        {
            foreach (var kv in a.Values)
            {
                var d = kv.Value as Dictionary<string, string>;
                string s;
                if (d != null && d.TryGetValue(product, out s) && !string.IsNullOrEmpty(s)) return s;
                var e = kv.Value as Dictionary<string, object>;
                object o;
                if (e != null && e.TryGetValue(product, out o) && o != null) return Convert.ToString(o);
            }
            return null;
        }

        /// <summary>
        /// Expand for_each against the user's choices and drop steps whose own
        /// condition fails. This is the whole plan — nothing else runs.
        /// </summary>
        public static List<PlanStep> Plan(Recipe r, Answers a)
        {
            var result = new List<PlanStep>();
            foreach (var step in r.Steps)
            {
                // A for_each step is repeated per chosen product and never goes through its own
                // when-condition.
                var each = J.D(step, "for_each");
                if (each.Count > 0)
                {
                    foreach (var kv in each)
                    {
                        // Each entry maps an answer id to the products this step allows. The
                        // user's choices under that id are filtered to those, keeping the user's
                        // order.
                        var allowed = (kv.Value as object[] ?? new object[0]).Select(Convert.ToString).ToList();
                        var chosen = ((a.Get(kv.Key) as List<string>) ?? new List<string>()).Where(allowed.Contains);
                        foreach (var product in chosen)
                        {
                            var pk = r.ProductKey(product);
                            // Falls back from a per-product version answer to the product's
                            // current version to the literal "current". A chosen "office" with no
                            // version answer and current "2021" gets "2021".
                            var ver = VersionFor(a, product) ?? r.Current(pk) ?? "current";
                            var extra = new Dictionary<string, string>
                            {
                                { "product_key", pk },
                                { "product_title", r.ProductTitle(pk) },
                                { "version", ver }
                            };
                            result.Add(new PlanStep(step, extra, Fill(J.S(step, "text", null), r, a, extra)));
                        }
                    }
                    continue;
                }
                // Non-for_each steps run only when their condition holds.
                if (!When(step, a)) continue;
                Dictionary<string, string> ext = null;
                var fileKey = J.S(step, "file", null) ?? J.S(step, "media", null);
                // Keys starting with "{" are placeholders, so there is no product name to look up
                // yet.
                if (fileKey != null && !fileKey.StartsWith("{"))
                {
                    // The product name is the part before the first "/": "office/setup.exe" gives
                    // "office". It is used only if it names a catalogue product, which lets the
                    // step text use {current_version}.
                    var bare = fileKey.Split('/')[0];
                    if (r.Products.ContainsKey(bare))
                        ext = new Dictionary<string, string> { { "current_version", r.Current(bare) ?? "" } };
                }
                result.Add(new PlanStep(step, ext, Fill(J.S(step, "text", null), r, a, ext)));
            }
            return result;
        }
    }

    /// <summary>
    /// One planned step: its definition, the extra placeholder values used for it, and its filled
    /// title.
    /// </summary>
    internal sealed class PlanStep
    {
        public readonly Dictionary<string, object> Def;
        public readonly Dictionary<string, string> Extra;
        public readonly string Title;

        public PlanStep(Dictionary<string, object> def, Dictionary<string, string> extra, string title)
        {
            Def = def;
            Extra = extra;
            // With no "text" the title falls back to the step's "do" value.
            Title = title ?? J.S(def, "do", null);
        }

        public string Do { get { return J.S(Def, "do", null); } }
    }

    /// <summary>
    /// What survives a restart. Secret answers are kept under DPAPI, so a later
    /// run of this program can go on.
    /// </summary>
    internal sealed class RunState
    {
        public const string TaskName = "Нашляквачът - продължение";
        /// <summary>
        /// Under the all-users application data folder, shared by every account on the machine.
        /// </summary>
        public static readonly string Dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Nashlyakvachat");
        public static readonly string FilePath = System.IO.Path.Combine(Dir, "state.json");
        public static readonly string ExeCopy = System.IO.Path.Combine(Dir, "Nashlyakvachat.exe");

        public string Email, Sid, User, Machine, Created;
        public string KeyId, Payload, Sig;
        public string LogText;                      // the log up to this point
        public string Reason;                       // why the install restarted
        public string Result;
        public int Next;                            // steps already done
        public int Total;
        public long InstallId;
        public bool NeedsRestart;
        /// <summary>
        /// Plain answers in a form the JSON writer can store, with lists as arrays. PutAnswers
        /// writes this and GetAnswers reads it.
        /// </summary>
        public Dictionary<string, object> Values = new Dictionary<string, object>();
        /// <summary>
        /// Base64 of DPAPI-protected UTF-8, readable only by the same Windows user that saved it.
        /// </summary>
        public Dictionary<string, string> Secrets = new Dictionary<string, string>();  // DPAPI, user-bound
        /// <summary>
        /// Per-key counters, read through Count, which gives 0 for an unknown key.
        /// </summary>
        public Dictionary<string, int> Restarts = new Dictionary<string, int>();

        /// <summary>
        /// The same bytes must be given to Protect and Unprotect, or decryption fails.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Nashlyakvachat.state.v1");

        public static string CurrentSid()
        {
            // Mono has no SIDs (WindowsIdentity.User throws there), so the user's name stands for it.
            try { return System.Security.Principal.WindowsIdentity.GetCurrent().User.Value; } catch (NotImplementedException) { return CurrentUser(); }
        }

        public static string CurrentUser()
        {
            return System.Security.Principal.WindowsIdentity.GetCurrent().Name;
        }

        public static RunState Load()
        {
            return LoadFrom(FilePath);
        }

        public static RunState LoadFrom(string path)
        {
            // Returns null both for a missing file and for a file whose "kind" marker does not
            // match, so callers treat either as "nothing to resume".
            if (!System.IO.File.Exists(path)) return null;
            var j = J.D(J.Parse(System.IO.File.ReadAllText(path, Encoding.UTF8)));
            if (J.S(j, "kind", null) != "nashlyakvachat.state") return null;
            var s = new RunState
            {
                Email = J.S(j, "email", null), Sid = J.S(j, "sid", null), User = J.S(j, "user", null),
                Machine = J.S(j, "machine", null), Created = J.S(j, "created", null), KeyId = J.S(j, "key_id", null),
                Payload = J.S(j, "payload", null), Sig = J.S(j, "sig", null), LogText = J.S(j, "log", ""),
                Reason = J.S(j, "reason", ""), Result = J.S(j, "result", "ok"),
                Next = Convert.ToInt32(J.S(j, "next", "0")), Total = Convert.ToInt32(J.S(j, "total", "0")),
                InstallId = Convert.ToInt64(J.S(j, "install_id", "0")), NeedsRestart = J.B(j, "needs_restart", false)
            };
            foreach (var kv in J.D(j, "values")) s.Values[kv.Key] = kv.Value;
            foreach (var kv in J.D(j, "secrets")) s.Secrets[kv.Key] = Convert.ToString(kv.Value);
            foreach (var kv in J.D(j, "restarts")) s.Restarts[kv.Key] = Convert.ToInt32(kv.Value);
            return s;
        }

        public void Save()
        {
            SaveTo(FilePath, true);
        }

        /// <summary>
        /// Writes to a temporary file first, restricts it when asked, and only then puts it in
        /// place of the old file, so a failed permission change never leaves a readable state file
        /// at the real path.
        /// </summary>
        public void SaveTo(string path, bool restrict)
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            var j = new Dictionary<string, object>
            {
                { "kind", "nashlyakvachat.state" }, { "app", AppInfo.Full },
                { "email", Email }, { "sid", Sid }, { "user", User }, { "machine", Machine },
                { "created", Created }, { "key_id", KeyId }, { "payload", Payload }, { "sig", Sig },
                { "next", Next }, { "total", Total }, { "install_id", InstallId }, { "needs_restart", NeedsRestart }, { "reason", Reason }, { "result", Result },
                { "values", Values }, { "secrets", Secrets }, { "restarts", Restarts }, { "log", LogText }
            };
            var tmp = path + ".tmp";
            System.IO.File.WriteAllText(tmp, J.Write(j), new UTF8Encoding(false));
            if (restrict)
            {
                // Removes inherited access and grants full control only to the Administrators
                // group (S-1-5-32-544) and LocalSystem (S-1-5-18).
                ExecResult r = Exec.Run(System.IO.Path.Combine(Environment.SystemDirectory, "icacls.exe"),
                    "\"" + tmp + "\" /inheritance:r /grant *S-1-5-32-544:F /grant *S-1-5-18:F", null, 120);
                if (r.Code != 0) { System.IO.File.Delete(tmp); throw new Exception("правата на файла със състоянието не се зададоха (icacls " + r.Code + ")"); }
            }
            // File.Move on .NET Framework refuses to overwrite, so the old file is deleted first.
            if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
            System.IO.File.Move(tmp, path);
        }

        /// <summary>
        /// Replaces the saved answers completely. Secret ids go to Secrets encrypted, and all other
        /// ids go to Values.
        /// </summary>
        public void PutAnswers(Answers a)
        {
            Values.Clear();
            Secrets.Clear();
            foreach (var kv in a.Values)
            {
                if (a.Secret.Contains(kv.Key))
                {
                    var s = a.Str(kv.Key);
                    // A secret whose text is null is not saved at all.
                    if (s != null) Secrets[kv.Key] = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(s), Entropy, DataProtectionScope.CurrentUser));
                }
                else Values[kv.Key] = kv.Value is List<string> ? ((List<string>)kv.Value).ToArray() : kv.Value;
            }
        }

        /// <summary>
        /// Reverses PutAnswers. Arrays become List&lt;string&gt;, nested dictionaries become string
        /// dictionaries for VersionFor, and secrets are decrypted back to plain text.
        /// </summary>
        public Answers GetAnswers(IEnumerable<Dictionary<string, object>> questions)
        {
            var a = new Answers();
            foreach (var kv in Values)
            {
                var arr = kv.Value as object[];
                var dict = kv.Value as Dictionary<string, object>;
                if (arr != null) a.Values[kv.Key] = arr.Select(Convert.ToString).ToList();
                else if (dict != null)
                    a.Values[kv.Key] = dict.ToDictionary(x => x.Key, x => Convert.ToString(x.Value));
                else
                    a.Values[kv.Key] = kv.Value;
            }
            foreach (var kv in Secrets)
            {
                // Runs under the current user. Protect used CurrentUser scope, so Unprotect
                // succeeds only for the user who saved the state.
                a.Values[kv.Key] = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(kv.Value), Entropy, DataProtectionScope.CurrentUser));
                a.Secret.Add(kv.Key);
            }
            // Marks secret questions even when they have no saved answer, so Answers.Public and
            // later saves keep treating them as secret.
            foreach (var q in questions)
                if (J.B(q, "local_only", false) || J.S(q, "type", null) == "password") a.Secret.Add(J.S(q, "id", null));
            return a;
        }

        public int Count(string key)
        {
            int n;
            return Restarts.TryGetValue(key, out n) ? n : 0;
        }

        // ---------------- the task that brings it back ----------------

        /// <summary>
        /// An AtLogOn task for the interactive user, no stored password.
        /// The copy opens with --resume.
        /// </summary>
        public const string ScheduleScript = @"$a = New-ScheduledTaskAction -Execute $env:NSHL_EXE -Argument '--resume'; $t = New-ScheduledTaskTrigger -AtLogOn -User $env:NSHL_USER; $p = New-ScheduledTaskPrincipal -UserId $env:NSHL_USER -LogonType Interactive -RunLevel Highest; $s = New-ScheduledTaskSettingsSet -AllowStartIfOnBatteries -DontStopIfGoingOnBatteries -ExecutionTimeLimit (New-TimeSpan -Hours 12); Register-ScheduledTask -TaskName $env:NSHL_TASK -Action $a -Trigger $t -Principal $p -Settings $s -Force | Out-Null; 'ok'";

        /// <summary>
        /// Copies the running executable into Dir and registers a logon task for the current user
        /// that starts that copy with --resume, so the run can go on after a restart.
        /// </summary>
        public static void Schedule()
        {
            System.IO.Directory.CreateDirectory(Dir);
            // Run a copy that stays where it is put.
            var self = Application.ExecutablePath;
            // Skips the copy when already running from the copy, since a file cannot be copied
            // onto itself.
            if (!string.Equals(System.IO.Path.GetFullPath(self), System.IO.Path.GetFullPath(ExeCopy), StringComparison.OrdinalIgnoreCase))
                System.IO.File.Copy(self, ExeCopy, true);
            // The executable path, user and task name reach the script through environment
            // variables instead of being spliced into its text.
            ExecResult r = Exec.Ps(ScheduleScript, new Dictionary<string, string>
                {
                    { "NSHL_EXE", ExeCopy }, { "NSHL_USER", CurrentUser() }, { "NSHL_TASK", TaskName }
                }, 60);
            // Counts as success only when the exit code is 0 and the script printed its closing
            // 'ok'.
            if (r.Code != 0 || !r.Out.Contains("ok")) throw new Exception("Задачата за продължаване не се насрочи: " + Ctx.Tail(r.Err, 600));
        }

        /// <summary>
        /// Best effort: deletes the state file and unregisters the task, ignoring any failure of
        /// either.
        /// </summary>
        public static void Clear()
        {
            try { if (System.IO.File.Exists(FilePath)) System.IO.File.Delete(FilePath); } catch (Exception) { }
            try { Exec.Ps("Unregister-ScheduledTask -TaskName $env:NSHL_TASK -Confirm:$false -ErrorAction SilentlyContinue; 'ok'",
                new Dictionary<string, string> { { "NSHL_TASK", TaskName } }, 60); } catch (Exception) { }
        }

        /// <summary>What Windows itself says is waiting — named in the restart dialog.</summary>
        public static string PendingReboot()
        {
            // Checks three well-known signs in order and returns a label for the first one found,
            // or null when none is present.
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending"))
                if (k != null) return "обновяване на компоненти на Windows";
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"))
                if (k != null) return "Windows Update";
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager"))
            {
                // PendingFileRenameOperations counts only if it holds at least one non-blank
                // entry.
                var v = k == null ? null : k.GetValue("PendingFileRenameOperations") as string[];
                if (v != null && v.Any(x => !string.IsNullOrWhiteSpace(x))) return "файлове за подмяна при рестарт";
            }
            return null;
        }
    }
}
