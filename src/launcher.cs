/*
 * Starts the county client from a verified install, keeps at most one launcher and one client
 * running, and upgrades the client in the background. Run takes an exclusive lock file, hands off
 * to an already running instance over a named pipe, identifies the bundled build, settles state
 * left by an interrupted trial and prunes old folders. It then loops: it picks either the active
 * version or a pending candidate to try, verifies it, starts it with state file paths in
 * environment variables, and polls for its health file. All durable state is small text files
 * under the state folder, written through Set. Download runs on a background thread, stages a new
 * v- folder and ends by writing candidate and ready.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

internal static class Launcher {
  private static readonly string root = AppDomain.CurrentDomain.BaseDirectory;
  private static readonly string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
  /// <summary>
  /// Every name passed to P resolves inside this folder; Run creates it before anything is read or
  /// written.
  /// </summary>
  private static readonly string state = Path.Combine(local, "FendanorYanbao", "county-updates");
  private const string scope = "stable";
  private const string UpdateBaseUrl = "https://downloads.example/updates/county/stable/";
  private const string UpdateManifestUrl = UpdateBaseUrl + "manifest.json";
  /// <summary>
  /// XML RSA public key handed to Release.Verify and Delta.Verify.
  /// </summary>
  private const string UpdatePublicKey = "<RSAKeyValue><Modulus>wbtFP1Tdgwn0yc9sycR/exWAkMzApCf0AjbifnQ0pNc+/VJ31EaQCl4ZXwpTXuv/9uHjJrEhSTDdmptSibtu+GOMlo3ybO2G8kv88IxBswqbIV+Rta0ykZgBFY4rkmVCbwA5KfSpsvmKVh04vIjqzpRqo2FSfp4l03tuAq5I3nete1DXtT42jfIAdPNAGmQoBTri6jP2jGoUhyTWxK5NKkcI8dLw+scdXKIFODfFrRMbLKf1rPxEmiaz2lkTQNX/XgRazpmNM6t8nLPao2qAVVdRiHYZRg7oPBTSllbz6ON1SdLU1lR11IlLgIVMOdCA4NIDnJ/XigOkTvZqsruNgks+ihOAaz4/hfRGuFhWNyHO10pd2aNX6lCNBrjIBgKaC83W2WpXlUxN4ocb4x2iSbO1ITIKHKQXOQf0YaWr9BORUgUXhoQ/GuJaUtlp1onz5RsA9+YVQUrdYEy3oLV1qqa9WqFDLMfQe4APJs/CPYcq5wNA/rzzFJ9Eiw2vSB85</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
  /// <summary>
  /// Set once in Run from the bundled exe digest; AppDir, Active and the fallbacks compare against
  /// it, so they must not run before that.
  /// </summary>
  private static Version Bundled;

  /// <summary>
  /// Lowercase hex SHA-256 of the UTF-8 text; Activate uses it to derive the pipe name.
  /// </summary>
  private static string Hash(string text) { using (SHA256 sha = SHA256.Create()) return Release.Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(text))); }
  private static string P(string name) { return Path.Combine(state, name); }
  /// <summary>
  /// Content is trimmed, so the newline Set appends is dropped; only a missing file gives the
  /// fallback, and other I/O errors propagate.
  /// </summary>
  private static string Read(string name, string fallback) { try { return File.ReadAllText(P(name)).Trim(); } catch (FileNotFoundException) { return fallback; } }
  /// <summary>
  /// Writes to a uniquely named temp file flushed to disk, then swaps it into place, so readers do
  /// not see a half-written value.
  /// </summary>
  private static void Set(string name, string value) {
    string temp = P("write-" + Guid.NewGuid().ToString("N")); byte[] b = Encoding.UTF8.GetBytes(value + "\n");
    using (FileStream file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { file.Write(b, 0, b.Length); file.Flush(true); }
    if (File.Exists(P(name))) File.Replace(temp, P(name), null); else File.Move(temp, P(name));
  }
  /// <summary>
  /// Only existence matters; GetAttributes throws FileNotFoundException when the file is absent.
  /// </summary>
  private static bool Blocked() { try { File.GetAttributes(P("block")); return true; } catch (FileNotFoundException) { return false; } }
  /// <summary>
  /// The bundled version runs from the install folder and any other from its own v-&lt;version&gt;
  /// folder; Number rejects non-canonical strings before they become paths.
  /// </summary>
  private static string AppDir(string version) { Version v = Release.Number(version); return v == Bundled ? Path.Combine(root, "app") : Path.Combine(P("v-" + v), "app"); }
  /// <summary>
  /// Identifies the bundled build by hashing its exe and comparing the result with one fixed
  /// digest; any other build makes Require throw, which stops Run.
  /// </summary>
  private static Version ReadBundled(string folder) {
    string digest; using (FileStream fs = File.OpenRead(Path.Combine(folder, Release.Exe))) using (SHA256 sha = SHA256.Create()) digest = Release.Hex(sha.ComputeHash(fs));
    string version = digest == "12b081e426340e413d9188f27df4b7c1734d0b0e607efa022fe73cc298b6d62a" ? "1.1.0.0" : "";
    Release.Require(version.Length > 0, "首装业务程序与已交付版本不匹配"); Release.VerifyApp(folder, version); return Release.Number(version);
  }
  /// <summary>
  /// Keeps only the latest error; an IOException while writing it is swallowed so logging does not
  /// replace the original failure.
  /// </summary>
  private static void Note(Exception e) { try { Set("last-error.txt", e.GetType().Name + " " + e.Message); } catch (IOException) { } }
  /// <summary>
  /// Returns false only when the manifest URL answers 204, meaning nothing is offered; redirects
  /// are refused and any other status throws. ContentLength is -1 when the server omits it, which
  /// passes this check, so Copy enforces the limit while streaming.
  /// </summary>
  private static bool Fetch(string url, Stream dest, long limit) {
    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url); request.AllowAutoRedirect = false; request.Timeout = 12000; request.ReadWriteTimeout = 20000;
    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
      if (url == UpdateManifestUrl && response.StatusCode == HttpStatusCode.NoContent) return false;
      Release.Require(response.StatusCode == HttpStatusCode.OK && response.ContentLength <= limit, "更新下载不可用");
      using (Stream input = response.GetResponseStream()) Release.Copy(input, dest, limit); return true;
    }
  }
  /// <summary>
  /// Builds the new app from the running one plus a signed delta in a private scratch folder. Any
  /// failure yields false so Download falls back to the full package, including a missing delta
  /// file, which throws here instead of returning false. The scratch folder is removed in every
  /// case.
  /// </summary>
  private static bool TryDelta(string running, Manifest m, string stage) {
    string stem = "county-" + Release.Number(running) + "-to-" + Release.Number(m.version) + ".delta";
    string scratch = P("stage-" + Guid.NewGuid().ToString("N"));
    try {
      DeltaInfo info; using (MemoryStream envelope = new MemoryStream()) { if (!Fetch(UpdateBaseUrl + stem + ".json", envelope, 32768)) return false; info = Delta.Verify(Encoding.UTF8.GetString(envelope.ToArray()), m, running, UpdatePublicKey); }
      Directory.CreateDirectory(scratch);
      using (FileStream package = new FileStream(Path.Combine(scratch, "delta.zip"), FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None)) {
        Fetch(UpdateBaseUrl + stem + ".zip", package, info.size); package.Position = 0;
        Delta.Apply(package, info, AppDir(running), scratch);
      }
      // Only a fully applied result reaches the stage folder.
      Directory.Move(Path.Combine(scratch, "app"), Path.Combine(stage, "app")); return true;
    } catch (Exception) { return false; } finally { if (Directory.Exists(scratch)) { try { RemoveTree(scratch); } catch (IOException) { } catch (UnauthorizedAccessException) { } } }
  }
  /// <summary>
  /// Runs on the background thread; any exception is recorded with Note and otherwise ignored, so a
  /// failed download does not stop the running client.
  /// </summary>
  private static void Download(string running) {
    try {
      string json; using (MemoryStream small = new MemoryStream()) { if (!Fetch(UpdateManifestUrl, small, 32768)) return; json = Encoding.UTF8.GetString(small.ToArray()); }
      Manifest m = Release.Verify(json, UpdatePublicKey);
      Version offered = Release.Number(m.version); if (offered <= Release.Number(running) || offered <= Release.Number(Read("bad", "0.0.0.0")) || (File.Exists(P("ready")) && offered <= Release.Number(Read("candidate", "0.0.0.0")))) return;
      string stage = P("stage-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(stage);
      try {
        if (!TryDelta(running, m, stage)) {
          string pkg = Path.Combine(stage, "package.zip");
          // Unpack checks size and digest against the signed manifest before extracting into the
          // stage folder.
          using (FileStream fs = new FileStream(pkg, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None)) { Fetch(UpdateBaseUrl + "county-" + offered + ".zip", fs, m.size); fs.Position = 0; Release.Unpack(fs, m, stage); }
          File.Delete(pkg);
        }
        // m.version is canonical after Verify, so this folder name matches what AppDir builds; an
        // existing folder of the same version is replaced.
        string final = P("v-" + m.version); if (Directory.Exists(final)) RemoveTree(final); Directory.Move(stage, final);
        // candidate is written before ready, so whoever sees ready finds the matching version.
        Set("candidate", m.version); Set("ready", "1");
      } finally { if (Directory.Exists(stage)) RemoveTree(stage); }
    } catch (Exception e) { Note(e); }
  }
  /// <summary>
  /// Deletes bottom-up without descending into reparse points: for a link, only the entry itself is
  /// passed to Directory.Delete.
  /// </summary>
  private static void RemoveTree(string path) {
    if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0) { foreach (string file in Directory.GetFiles(path)) File.Delete(file); foreach (string folder in Directory.GetDirectories(path)) RemoveTree(folder); }
    Directory.Delete(path);
  }
  /// <summary>
  /// Sends an activate request over a pipe named from the hash of the client folder path,
  /// lowercased with forward slashes. Returns false when nothing connects within timeout. Any reply
  /// other than the exact expected line shows a message and throws, which ends Run.
  /// </summary>
  private static bool Activate(int timeout) {
    string canonical = Path.Combine(local, "FendanorYanbao", "CountyClient").Replace('\\', '/').ToLowerInvariant();
    string pipe = "FendanorYanbaoNative-" + Hash(canonical).Substring(0, 24);
    using (NamedPipeClientStream client = new NamedPipeClientStream(".", pipe, PipeDirection.InOut, PipeOptions.Asynchronous)) {
      try { client.Connect(timeout); } catch (TimeoutException) { return false; } catch (IOException) { return false; }
      byte[] request = Encoding.ASCII.GetBytes("activate:county\n"); client.Write(request, 0, request.Length); client.Flush();
      byte[] answer = new byte[64]; int count = 0; Stopwatch wait = Stopwatch.StartNew();
      // Reads until a newline, end of stream, 64 bytes, or 2.5 seconds in total; the remaining
      // wait is recomputed each round and clamped at zero.
      while (count < answer.Length) {
        var async = client.BeginRead(answer, count, answer.Length - count, null, null); int read;
        using (var handle = async.AsyncWaitHandle) { if (!handle.WaitOne(Math.Max(0, 2500 - (int)wait.ElapsedMilliseconds))) break; read = client.EndRead(async); }
        if (read == 0) break; count += read; if (answer[count - 1] == 10) break;
      }
      if (Encoding.ASCII.GetString(answer, 0, count) != "fendanor-native-v2:county\n") { MessageBox.Show("本机已运行另一端或旧版客户端，请先在原窗口保存并退出程序，再打开此端。", "延包统计上传端"); throw new InvalidOperationException("本机已运行另一端或旧版客户端，请先在原窗口保存并退出程序，再打开此端。"); }
      return true;
    }
  }
  /// <summary>
  /// Never returns a version below Bundled, so a stale or missing active file falls back to the
  /// install-folder build.
  /// </summary>
  private static string Active() { Version v = Release.Number(Read("active", Bundled.ToString())); return (v > Bundled ? v : Bundled).ToString(); }
  /// <summary>
  /// bad holds only the highest rejected version; Download and Run treat every version up to it as
  /// rejected, so lower rejections need no record.
  /// </summary>
  private static void Reject(string version) { if (Release.Number(version) > Release.Number(Read("bad", "0.0.0.0"))) Set("bad", version); }
  /// <summary>
  /// The recorded pid|start-ticks|version counts as running only if that process has the same start
  /// time, exe name, product name and file version, so a reused pid does not match. Any lookup
  /// error counts as not running.
  /// </summary>
  private static bool ChildAlive() {
    try {
      string[] row = Read("child", "").Split('|');
      int pid;
      long started;
      if (row.Length != 3 || !int.TryParse(row[0], out pid) || pid <= 0 ||
          !long.TryParse(row[1], out started) || started <= 0) return false;
      using (Process process = Process.GetProcessById(pid)) {
        if (!string.Equals(process.ProcessName, Path.GetFileNameWithoutExtension(Release.Exe),
                           StringComparison.OrdinalIgnoreCase) ||
            process.StartTime.ToUniversalTime().Ticks != started) return false;
        ProcessModule module = process.MainModule;
        return module != null && string.Equals(Path.GetFileName(module.FileName), Release.Exe, StringComparison.OrdinalIgnoreCase) && module.FileVersionInfo.ProductName == Release.Product && module.FileVersionInfo.FileVersion == row[2];
      }
    } catch (ArgumentException) { return false; } catch (InvalidOperationException) { return false; }
      catch (Win32Exception) { return false; } catch (IOException) { return false; }
      catch (UnauthorizedAccessException) { return false; }
  }
  /// <summary>
  /// previous keeps the last different version so a rejected one can fall back to it.
  /// </summary>
  private static void Promote(string old, string next) { if (old != next) Set("previous", old); Set("active", next); }
  /// <summary>
  /// Keeps the active, previous and pending-candidate folders, and removes other canonically named
  /// v- folders and every stage- folder. Run calls it while holding the lock and before the
  /// download thread starts, so no stage is in use.
  /// </summary>
  private static void Clean() {
    string active = Active(), previous = Read("previous", ""), pending = File.Exists(P("ready")) ? Read("candidate", "") : "";
    foreach (string dir in Directory.GetDirectories(state, "v-*")) { string version = Path.GetFileName(dir).Substring(2); Version parsed; if (Version.TryParse(version, out parsed) && parsed.ToString() == version && version != active && version != previous && version != pending) RemoveTree(dir); }
    foreach (string dir in Directory.GetDirectories(state, "stage-*")) RemoveTree(dir);
  }
  /// <summary>
  /// Settles a trial left by an interrupted launcher. A permit file for the recorded nonce means
  /// the trial reported healthy, and its version is promoted. Otherwise the version is rejected and
  /// active goes back to previous if needed. The trial and health files are then removed.
  /// </summary>
  private static void Recover() {
    string value = Read("trial", ""); if (value.Length == 0) return;
    // The record is version|nonce; a malformed one throws out of Run.
    string[] row = value.Split('|'); Release.Require(row.Length == 2 && Guid.ParseExact(row[1], "N") != Guid.Empty, "试运行记录无效"); Release.Number(row[0]);
    if (File.Exists(P("permit-" + row[1]))) Promote(Active(), row[0]);
    else { Reject(row[0]); if (Active() == row[0]) Set("active", Read("previous", Bundled.ToString())); }
    if (Read("candidate", "") == row[0]) File.Delete(P("ready"));
    File.Delete(P("trial")); File.Delete(P("health-" + row[1]));
  }
  /// <summary>
  /// The lock must be held before anything else, and Bundled must be read before Recover, Clean or
  /// the loop call Active or AppDir.
  /// </summary>
  private static int Run() {
    Directory.CreateDirectory(state);
    FileStream gate;
    // FileShare.None makes this the single-instance gate; a second launcher fails here and only
    // forwards the activation.
    try { gate = new FileStream(P("running.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
    catch (IOException) { Activate(6000); return 0; }
    using (gate) {
      if (ChildAlive()) { Activate(5000); return 0; }
      if (Activate(100)) return 0;
      Bundled = ReadBundled(Path.Combine(root, "app"));
      Recover();
      // A ready flag for a candidate no newer than active is stale and is cleared.
      if (File.Exists(P("ready")) && Release.Number(Read("candidate", "0.0.0.0")) <= Release.Number(Active())) File.Delete(P("ready"));
      try { Clean(); } catch (IOException e) { Note(e); }
      Thread background = null;
      int exit = 1;
      while (true) {
        string active = Active(), pending = File.Exists(P("ready")) ? Read("candidate", "") : "";
        // A candidate is tried only when there is no block file, cycled exists from an earlier
        // clean run, and the candidate is newer than both active and the highest rejected version.
        bool trial = !Blocked() && File.Exists(P("cycled")) && pending.Length > 0 && Release.Number(pending) > Release.Number(active) && Release.Number(pending) > Release.Number(Read("bad", "0.0.0.0"));
        string selected = trial ? pending : active;
        // The trial record is written and ready cleared before launch, so a crash leaves state
        // that Recover can settle by nonce.
        string nonce = Guid.NewGuid().ToString("N"), health = P("health-" + nonce), restart = P("restart-" + nonce), permit=P("permit-"+nonce); if(trial){Set("trial",selected+"|"+nonce);File.Delete(P("ready"));}
        bool ready = false; exit = 1;
        try {
          string dir = AppDir(selected);
          try { Release.VerifyApp(dir, selected); }
          catch (Exception) {
            // A failing trial is handled by the outer catch, and a failing bundled build ends Run.
            if (trial || selected == Bundled.ToString()) throw;
            string prior = Read("previous", Bundled.ToString()); if (Release.Number(prior) < Bundled || Release.Number(prior) >= Release.Number(selected)) prior = Bundled.ToString();
            try { Release.VerifyApp(AppDir(prior), prior); } catch (Exception) { prior = Bundled.ToString(); }
            // The failed version is rejected and block is set, so the loop relaunches the fallback
            // without starting a trial.
            Reject(selected); Set("active", prior); Set("block", "1"); continue;
          }
          ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(dir, Release.Exe)) { WorkingDirectory = dir, UseShellExecute = false };
          // The child learns the state file paths from environment variables; the permit variable
          // is removed first so only a trial receives it. block is written before every launch and
          // this class never deletes it, so cycled and a restart happen only if it is gone after
          // the child exits.
          psi.EnvironmentVariables["FENDANOR_COUNTY_UPDATE_READY"] = P("ready"); psi.EnvironmentVariables["FENDANOR_COUNTY_UPDATE_HEALTH"] = health; psi.EnvironmentVariables["FENDANOR_COUNTY_UPDATE_RESTART"] = restart; psi.EnvironmentVariables["FENDANOR_COUNTY_UPDATE_BLOCK"] = P("block");psi.EnvironmentVariables.Remove("FENDANOR_COUNTY_UPDATE_TRIAL_PERMIT");if(trial)psi.EnvironmentVariables["FENDANOR_COUNTY_UPDATE_TRIAL_PERMIT"]=permit; Set("block", "1"); using (Process child = Process.Start(psi))
          {
            // The child record lets a later launcher recognize this process; the download thread
            // is started once and restarted only after it ends.
            try { if (!child.HasExited) { try { Set("child", child.Id + "|" + child.StartTime.ToUniversalTime().Ticks + "|" + selected); } catch (InvalidOperationException) { if (!child.HasExited) throw; } catch (IOException) { } catch (UnauthorizedAccessException) { } } if (background == null || !background.IsAlive) { background = new Thread(() => Download(selected)); background.IsBackground = true; background.Start(); }
              Stopwatch waited = Stopwatch.StartNew();
              // Every 150 ms, the first sight of the health file marks the run ready; in a trial
              // it also promotes the version and writes the permit before the trial record is
              // removed. A trial not ready within 90 seconds is killed.
              do { if (!ready && File.Exists(health)) { if(trial){Promote(active,selected);Set("permit-" + nonce, "1");} ready = true; if(trial)File.Delete(P("trial")); } if (trial && !ready && waited.ElapsedMilliseconds >= 90000 && !child.HasExited) { child.Kill(); Note(new TimeoutException("试运行未在限时内就绪，恢复上次可用版本")); } }
              while (!child.WaitForExit(150));
            }
            finally { if(trial&&!File.Exists(permit)&&!child.HasExited)child.Kill(); child.WaitForExit(); }
            exit = child.ExitCode;
          }
          // A non-trial run also counts as ready if its health file appeared just before exit.
          if (!trial && !ready && File.Exists(health)) ready = true;
        } catch (Exception e) { Note(e); if (!trial) throw; }
        if (exit != 0) Set("block", "1");
        // cycled enables trials on later launches, and it needs a healthy clean exit with block
        // removed.
        if (ready && exit == 0 && !Blocked()) Set("cycled", "1");
        // A restart is honored only when the child asked for it and a downloaded candidate is
        // marked ready.
        bool restartNow = ready && exit == 0 && !Blocked() && File.Exists(restart) && File.Exists(P("ready"));
        File.Delete(restart);
        // A trial that never reported healthy restores the prior active version, is rejected and
        // sets block, and the loop then starts the active version again.
        if (trial && !ready) { if (Active() == selected) Set("active", active); Reject(selected); File.Delete(P("trial")); Set("block", "1"); File.Delete(health); }
        else { if(trial)File.Delete(P("trial")); if (File.Exists(permit)) File.Delete(permit); File.Delete(health); if(!restartNow)break; } } return exit; }
  }
  /// <summary>
  /// TLS 1.2 is set for the update requests; any failure is recorded and the launcher exits with 1.
  /// </summary>
  [STAThread] private static int Main() { try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; return Run(); } catch (Exception e) { Note(e); return 1; } }
}
