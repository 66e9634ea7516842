/*
 * Runs a copied launcher.exe as a child process from a fresh install folder and checks its exit
 * code and the files it leaves in the county-updates state folder. Install builds the folder and
 * reports the data path to use, Start sets that path as XDG_DATA_HOME for each child, and Launch
 * waits for the launcher to exit. One test expects the launcher to refuse the copied client with
 * exit code 1; the other starts the client first and expects the launcher to hand off and exit
 * with 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// launcher.exe run as a process from its own install folder: launcher.exe beside app/ holding the
/// stand-in client and an empty _internal/, with its own XDG_DATA_HOME for every process started.
/// </summary>
public class ProcessTests {
  private static ProcessStartInfo Start(string exe, string data) {
    ProcessStartInfo psi = new ProcessStartInfo(exe) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
    // The variable is set only in the child's environment, leaving the test process's own setting
    // untouched.
    psi.EnvironmentVariables["XDG_DATA_HOME"] = data; return psi;
  }
  private static string Install(out string data) {
    string root = Support.Temp(); data = Path.Combine(root, "data"); Directory.CreateDirectory(Path.Combine(root, "app", "_internal"));
    File.Copy(Path.Combine(Support.Bin, "launcher.exe"), Path.Combine(root, "launcher.exe")); File.Copy(Path.Combine(Support.Bin, Release.Exe), Path.Combine(root, "app", Release.Exe));
    return root;
  }
  /// <summary>
  /// Waiting at most 60 seconds means a launcher that hangs fails the test instead of blocking the
  /// run.
  /// </summary>
  private static int Launch(string root, string data) { using (Process p = Process.Start(Start(Path.Combine(root, "launcher.exe"), data))) { Assert.True(p.WaitForExit(60000)); return p.ExitCode; } }

  [Fact] public void StartStopsAtTheDeliveredBuildCheck() {
    string data, root = Install(out data), state = Path.Combine(data, "FendanorYanbao", "county-updates");
    Assert.Equal(1, Launch(root, data));
    Assert.Equal("InvalidDataException 首装业务程序与已交付版本不匹配", File.ReadAllText(Path.Combine(state, "last-error.txt")).Trim());
    // Only the error file and running.lock are expected, so the refusal must happen before any
    // version folder is created.
    Assert.Equal(new[] { "last-error.txt", "running.lock" }, Directory.GetFileSystemEntries(state).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
    Directory.Delete(root, true);
  }

  [Fact] public void StartHandsOffToARunningClient() {
    string data, root = Install(out data);
    using (Process client = Process.Start(Start(Path.Combine(root, "app", Release.Exe), data))) {
      // The client prints its serving line only after starting the pipe thread, so reading it
      // ensures the pipe is open before the launcher runs.
      Assert.NotNull(client.StandardOutput.ReadLine());
      // The finally block sends a newline so the client's ReadLine returns and it exits even if
      // the assertion fails.
      try { Assert.Equal(0, Launch(root, data)); } finally { client.StandardInput.WriteLine(); client.WaitForExit(10000); }
    }
    Assert.False(File.Exists(Path.Combine(data, "FendanorYanbao", "county-updates", "last-error.txt")));
    Directory.Delete(root, true);
  }
}
