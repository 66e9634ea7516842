/*
 * Drives Launcher's private static Recover and Clean methods through reflection against a state
 * folder of one-line files such as active, previous, candidate, ready, trial and bad. Each
 * scenario calls Fresh first, so the folder holds only the files Set writes, and then reads
 * results back with Get, which returns null for a missing file so that removals can be asserted
 * alongside values.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

/// <summary>
/// Launcher's private statics, reached by reflection behind the delivered-build check: Bundled is
/// set to 1.1.0.0 and XDG_DATA_HOME points at a temporary folder before the type is first touched.
/// </summary>
public class LauncherTests {
  /// <summary>
  /// The type is found by name in the assembly that holds Release; a null here would make every
  /// reflection call below fail.
  /// </summary>
  private static readonly Type Launcher = typeof(Release).Assembly.GetType("Launcher");
  private static readonly string State;
  static LauncherTests() {
    Environment.SetEnvironmentVariable("XDG_DATA_HOME", Support.Temp());
    Launcher.GetField("Bundled", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new Version("1.1.0.0"));
    // The state path is read only after XDG_DATA_HOME and Bundled have been set, so it points
    // inside the temporary folder.
    State = (string)Launcher.GetField("state", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
  }
  private static void Call(string name) { Launcher.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null); }
  private static void Fresh() { if (Directory.Exists(State)) Directory.Delete(State, true); Directory.CreateDirectory(State); }
  /// <summary>
  /// Set appends a newline and Get trims, so a value written by Set reads back unchanged.
  /// </summary>
  private static void Set(string name, string value) { File.WriteAllText(Path.Combine(State, name), value + "\n"); }
  private static string Get(string name) { string path = Path.Combine(State, name); return File.Exists(path) ? File.ReadAllText(path).Trim() : null; }

  [Fact] public void RecoverRejectsAnUnfinishedTrialAndPromotesAPermittedOne() {
    Fresh(); string nonce = Guid.NewGuid().ToString("N");
    Set("active", "1.2.0.0"); Set("previous", "1.1.5.0"); Set("candidate", "1.2.0.0"); Set("ready", "1"); Set("trial", "1.2.0.0|" + nonce);
    Call("Recover");
    Assert.Equal(new[] { "1.2.0.0", "1.1.5.0", null, null }, new[] { Get("bad"), Get("active"), Get("ready"), Get("trial") });

    Fresh(); nonce = Guid.NewGuid().ToString("N");
    Set("active", "1.1.5.0"); Set("trial", "1.2.0.0|" + nonce); Set("permit-" + nonce, "1");
    Call("Recover");
    Assert.Equal(new[] { "1.2.0.0", "1.1.5.0", null, null }, new[] { Get("active"), Get("previous"), Get("bad"), Get("trial") });
  }

  [Fact] public void CleanKeepsActivePreviousAndPendingVersions() {
    Fresh(); Set("active", "1.2.0.0"); Set("previous", "1.1.5.0"); Set("candidate", "1.3.0.0"); Set("ready", "1");
    foreach (string dir in new[] { "v-1.2.0.0", "v-1.1.5.0", "v-1.3.0.0", "v-1.0.9.0", "v-1.02.0.0", "stage-a", "stage-b" }) Directory.CreateDirectory(Path.Combine(State, dir, "app"));
    Call("Clean");
    // Ordinal sorting makes the comparison independent of the order the file system lists folders
    // in.
    Assert.Equal(new[] { "v-1.02.0.0", "v-1.1.5.0", "v-1.2.0.0", "v-1.3.0.0" }, Directory.GetDirectories(State).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
  }
}
