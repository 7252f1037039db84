/*
 * Wraps JSON access and HTTP calls to the server. J turns parsed JSON into dictionaries, arrays
 * and strings, giving defaults instead of nulls. Call builds each request through Req, sends an
 * optional JSON body and turns HTTP failures into ApiException with the server's "error" or
 * "detail" text. Login stores the token that later instance calls send as a bearer header, so it
 * has to run before ChangePassword, GetBundle and the install calls. GetBundle accepts a bundle
 * only after VerifyBundle passes, and Download resumes partial files and checks size and SHA-256
 * before the final move.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Nashlyakvachat {
  internal static class J {
    /// <summary>
    /// MaxJsonLength raises the serializer's default cap on input length, and RecursionLimit sets
    /// how deep nested objects may go.
    /// </summary>
    static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 200 };
    public static object Parse(string s)  { return Serializer.DeserializeObject(s); }
    public static string Write(object o)  { return Serializer.Serialize(o); }

    // Достъп до JSON-обектите
    public static Dictionary<string, object> D(object o) { return o as Dictionary<string, object> ?? new Dictionary<string, object>(); }
    /// <summary>
    /// A null dictionary, a missing key or a value that is not an object all yield an empty
    /// dictionary, so chained lookups such as D(D(x, "a"), "b") never hit null.
    /// </summary>
    public static Dictionary<string, object> D(Dictionary<string, object> d, string k) { object o; return d != null && d.TryGetValue(k, out o) ? D(o) : new Dictionary<string, object>(); }
    public static object[] A(Dictionary<string, object> d, string k) {
      object o; if (d == null || !d.TryGetValue(k, out o) || o == null) return new object[0];
      // DeserializeObject returns JSON arrays as object[]. The ArrayList branch covers other
      // callers, and any other value type gives an empty array.
      object[] a = o as object[]; if (a != null) return a; var al = o as System.Collections.ArrayList; return al != null ? al.ToArray() : new object[0];
    }
    public static string S(Dictionary<string, object> d, string k, string def = null) {
      object o; if (d == null || !d.TryGetValue(k, out o) || o == null) return def;
      // Booleans come out lowercase, since Convert would give "True". Numbers use the invariant
      // culture, so 1.5 becomes "1.5" and not "1,5".
      return o is bool b ? (b ? "true" : "false") : Convert.ToString(o, CultureInfo.InvariantCulture);
    }
    public static bool B(Dictionary<string, object> d, string k, bool def = false) {
      object o; if (d == null || !d.TryGetValue(k, out o) || o == null) return def;
      // Non-bool values count as true only when their text is "true" in any case. A numeric 1
      // becomes "1" and returns false.
      if (o is bool b) return b; var s = Convert.ToString(o); return string.Equals(s, "true", StringComparison.OrdinalIgnoreCase);
    }
  }

  internal sealed class ApiException : Exception {
    public ApiException(string m) : base(m) { }
  }

  // ---- Клиент за сървъра ----------------------------------------------------
  internal sealed class Api {
    /// <summary>
    /// The OR adds TLS 1.2 to whatever protocols are already enabled, before this class makes its
    /// first request.
    /// </summary>
    static Api() { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
    public string Token { get; private set; }
    public Dictionary<string, object> User { get; private set; }
    /// Адресът на сървъра: NSHL_SERVER, ако е зададен.
    public static readonly string Server = Environment.GetEnvironmentVariable("NSHL_SERVER") ?? "https://nshl.example";

    static HttpWebRequest Req(string method, string path, string token) {
      // Values starting with "http" are used as full URLs, as Download does with mirror links.
      // Anything else is treated as a path on Server.
      var r = (HttpWebRequest)WebRequest.Create(path.StartsWith("http") ? path : Server + path);
      r.Method = method;
      r.UserAgent = "Nashlyakvachat/" + AppInfo.Version;
      r.Timeout = 60000;              // 60 s до първия байт
      r.ReadWriteTimeout = 120000;    // 2 min дори да спре трафикът
      if (token != null) r.Headers["Authorization"] = "Bearer " + token;
      return r;
    }
    static Dictionary<string, object> Call(string method, string path, object body, string token) {
      var r = Req(method, path, token);
      if (body != null) {
        var b = Encoding.UTF8.GetBytes(J.Write(body));
        r.ContentType = "application/json; charset=utf-8"; r.ContentLength = b.Length;
        // The body must be written before GetResponse, and ContentLength has to equal the UTF-8
        // byte count, not the character count.
        using (var s = r.GetRequestStream()) s.Write(b, 0, b.Length);
      }
      try {
        using (var resp = (HttpWebResponse)r.GetResponse())
        using (var rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
          return J.D(J.Parse(rd.ReadToEnd()));
      } catch (WebException ex) {
        // With no response object the failure happened in transport (name lookup, connect,
        // timeout), so only the WebException status is reported.
        var resp = ex.Response as HttpWebResponse;
        if (resp == null) throw new ApiException("Няма връзка със сървъра (" + ex.Status + ").");
        string text; using (var rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) text = rd.ReadToEnd();
        // An error body that is not JSON is ignored. For example, a 500 reply with an HTML body
        // ends as the generic status-code message.
        string msg = null; try { var j = J.D(J.Parse(text)); msg = J.S(j, "error") ?? J.S(j, "detail"); } catch {}
        // A 401 reply that carries no message of its own is turned into a prompt to log in again.
        if (resp.StatusCode == HttpStatusCode.Unauthorized && msg == null) msg = "Влез отново.";
        throw new ApiException(msg ?? ("Сървърът отговори " + (int)resp.StatusCode + "."));
      }
    }

    public void Login(string email, string password) {
      var j = Call("POST", "/api/login", new Dictionary<string, object> { { "email", email }, { "password", password }, { "machine", Environment.MachineName }, { "os", AppInfo.Os() }, { "app", AppInfo.Full } }, null);
      // Both properties are assigned before the check, so a reply without a token leaves Token
      // null or empty when the exception is thrown.
      Token = J.S(j, "token"); User = J.D(j, "user");
      if (string.IsNullOrEmpty(Token)) throw new ApiException("Сървърът не върна сесия.");
    }

    public static string Register(string email, string name, string note) {
      var j = Call("POST", "/api/register", new Dictionary<string, object> { { "email", email }, { "name", name }, { "note", note }, { "machine", Environment.MachineName }, { "os", AppInfo.Os() }, { "app", AppInfo.Full } }, null);
      return J.S(j, "message", "Заявката е изпратена.");
    }

    public string ChangePassword(string oldPw, string newPw) {
      var j = Call("POST", "/api/password", new Dictionary<string, object> { { "old", oldPw }, { "new", newPw } }, Token);
      return J.S(j, "message", "Паролата е сменена.");
    }

    public void Logout() {
      // Server errors are swallowed and Token is cleared anyway, so the client ends up logged out
      // even when the server cannot be reached.
      try { if (Token != null) Call("POST", "/api/logout", new Dictionary<string, object>(), Token); } catch {}
      Token = null;
    }

    /// Взема подписания пакет и проверява подписа му.
    public Dictionary<string, object> GetBundle() {
      var r = Call("GET", "/api/bundle", null, Token);
      // Verification runs before the Last* fields are set, so those fields only ever hold a
      // payload that passed VerifyBundle.
      var b = VerifyBundle(J.S(r, "key_id"), J.S(r, "payload"), J.S(r, "sig"));
      LastKeyId = J.S(r, "key_id"); LastPayload = J.S(r, "payload"); LastSig = J.S(r, "sig");
      return b;
    }

    /// Проверява подписа и доверява САМО на ключа, вграден тук — не идва от мрежата.
    public static Dictionary<string, object> VerifyBundle(string keyId, string payloadB64, string sigB64) {

      // The key id must match exactly. Any other id is rejected before the payload is decoded.
      if (keyId != "0d353697026690af")
        throw new ApiException("Пакетът е подписан с непознат ключ — отказано.");

      // A null payload or signature becomes an empty array, which then fails verification.
      // Malformed base64 throws FormatException rather than ApiException.
      var payload = Convert.FromBase64String(payloadB64 ?? "");
      var sig = Convert.FromBase64String(sigB64 ?? "");
      using (var rsa = new RSACryptoServiceProvider()) {
        // Keeps the imported public key out of the machine's key container once the provider is
        // disposed.
        rsa.PersistKeyInCsp = false;
        rsa.FromXmlString("<RSAKeyValue><Modulus>uKyWaVH9qPWITMs7ZO534UJAJYGKzzq0yvQ54t5mED0vsxMPALJc1pnPMrKMMTSlCWgR2t676eoKHwi+IDgutCsW9g5h3fjwNygn0eVMBMarQJzwqTIykwzNGkCbk6FWDIbAVpqvzqWf9nYVHSotHFm3DN/s5xst+YtFKvSxWtoiDYXDVfCa4gn7/vMBRBqOKehB9XnlnzQc3LxsKWgwY1gcF+hOKtfB6BtwCV8XzlYgyqF72fjGJLZo20iVJxLQwuQXtguHwStXm8YCcu52f8w30BUyIkksAKXwKm/wo2R2ybOoCv3xil1boZoZUvJe4tfZr52g52FA/lClHj/2dDjF/aksuRj9Shtg/ICrGdl5r7Zvu5QY0sfkIV2qFjQbFtTV1nYVILAXYVS6GlDT1zrTxGy1wfPWdA2dDh22+QunP7ptY5ImXbWeaXn4Z472NkWDqeC38IuYtzfzU5jdJdEViUffXFgTdg83d4+ERkuF9cTj3RszQVCv2DhIunVn</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
        // Hashes the raw payload bytes with SHA-256 and checks a PKCS#1 v1.5 signature against the
        // embedded public key.
        if (!rsa.VerifyData(payload, "SHA256", sig))
          throw new ApiException("Подписът на пакета НЕ е валиден — отказано.");
      }
      // The payload is parsed only after the signature check, and "kind" then rejects signed JSON
      // that is some other document type.
      var b = J.D(J.Parse(Encoding.UTF8.GetString(payload)));
      if (J.S(b, "kind") != "nashlyakvachat.bundle")
        throw new ApiException("Непознат пакет.");
      return b;
    }

    /// Последният валиден пакет и подписът му от сървъра.
    public string LastKeyId, LastPayload, LastSig;

    public long InstallStart(string machine, string client, Dictionary<string, object> answers) {
      var j = Call("POST", "/api/installs", new Dictionary<string, object> { { "machine", machine }, { "client", client }, { "answers", answers } }, Token);
      // Throws KeyNotFoundException when the reply has no "id". Convert accepts the id as either a
      // number or a string.
      return Convert.ToInt64(j["id"]);
    }
    public void InstallLog(long id, string text, string result) {
      Call("POST", "/api/installs/" + id, new Dictionary<string, object> { { "text", text }, { "result", result } }, Token);
    }

    /// Сваля файл с Range за възобновяване; проверява размер и SHA-256 накрая. Връща пътя.
    public static string Download(string url, string dest, long size, string sha256, Action<long, long> progress) {
      Directory.CreateDirectory(Path.GetDirectoryName(dest));
      // A finished file whose size and hash already match is returned without any network traffic.
      // Sha256 produces lowercase hex, so the expected hash must be lowercase too.
      if (File.Exists(dest) && new FileInfo(dest).Length == size && Sha256(dest) == sha256) return dest;

      string part = dest + ".part";
      long have = File.Exists(part) ? new FileInfo(part).Length : 0;
      // A partial file larger than the expected size cannot be resumed, so the download restarts
      // from zero.
      if (have > size) { File.Delete(part); have = 0; }

      int tries = 0;
      while (have < size) {
        try {
          var r = Req("GET", url, null); r.Timeout = 60000;
          // Requests the bytes from offset have to the end of the file.
          if (have > 0) r.AddRange(have);
          using (var resp = (HttpWebResponse)r.GetResponse())
          using (var body = resp.GetResponseStream())
          using (var fs = new FileStream(part, have > 0 && resp.StatusCode == HttpStatusCode.PartialContent ? FileMode.Append : FileMode.Create)) {
            // Appending happens only on a 206 reply. On a 200 the full body arrives, so the file
            // is recreated and the count resets: with 300 MB on disk and the range ignored, the
            // file is truncated and counting starts again.
            if (resp.StatusCode != HttpStatusCode.PartialContent) have = 0;
            var buf = new byte[1 << 20];
            int n;
            while ((n = body.Read(buf, 0, buf.Length)) > 0) { fs.Write(buf, 0, n); have += n; if (progress != null) progress(have, size); }
          }
        } catch (WebException) { if (++tries > 5) throw; System.Threading.Thread.Sleep(3000 * tries); have = File.Exists(part) ? new FileInfo(part).Length : 0; }
      }
      // A hash mismatch deletes the partial file, so the next call starts fresh instead of
      // resuming corrupt data.
      if (Sha256(part) != sha256) { File.Delete(part); throw new ApiException("SHA-256 на " + Path.GetFileName(dest) + " не съвпада — файлът е изтрит."); }
      // File.Move throws if the target already exists, so any stale copy is removed first.
      if (File.Exists(dest)) File.Delete(dest);
      File.Move(part, dest);
      return dest;
    }

    /// Бърза проба дали линкът въобще работи — без да се сваля нищо.
    public static bool Reachable(string url) {
      // Asks for only the first byte. Both 200 and 206 count as reachable, while error statuses
      // raise WebException and give false.
      try { var r = Req("GET", url, null); r.AddRange(0, 0);
        using (var resp = (HttpWebResponse)r.GetResponse()) return (int)resp.StatusCode < 300;
      } catch (WebException) { return false; }
    }

    public static string Sha256(string path) {
      using (var sha = SHA256.Create())
      using (var fs = File.OpenRead(path)) {
        var h = sha.ComputeHash(fs);
        // Produces 64 lowercase hex characters, the format that Download compares against.
        var sb = new StringBuilder(64); foreach (byte b in h) sb.Append(b.ToString("x2"));
        return sb.ToString();
      }
    }
  }

  internal static class AppInfo {
    /// <summary>
    /// ToString(3) keeps major.minor.build and drops the revision.
    /// </summary>
    public static readonly string Version = typeof(AppInfo).Assembly.GetName().Version.ToString(3);
    public static readonly string BuildDate = Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>().Where(a => a.Key == "BuildDate").Select(a => a.Value).FirstOrDefault() ?? "";
    /// <summary>
    /// When no BuildDate metadata exists, this is just the version string.
    /// </summary>
    public static string Full { get { return Version + (BuildDate == "" ? "" : " · " + BuildDate); } }

    public static string Os() {
      try {
        // If the key is missing, k is null and the resulting exception falls back to
        // Environment.OSVersion. Missing values just leave blanks in the string.
        using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
          return k.GetValue("ProductName") + " " + k.GetValue("DisplayVersion") + " (" + k.GetValue("CurrentBuild") + ")" + (Environment.Is64BitOperatingSystem ? " x64" : " x86");
      } catch { return Environment.OSVersion.ToString(); }
    }
  }
}
