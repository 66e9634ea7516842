// Stand-in for the county administrators' client program (延包县级管理员端.exe), the host program that
// the launcher starts and hands off to. It is not the delivered client build: it only serves the
// activation pipe, reports health and exits when its standard input gives a line or ends.
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

internal static class Client {
  /// <summary>
  /// The same name Launcher.Activate computes: the first 24 hex characters of SHA-256 over the
  /// lower-cased, forward-slash client folder path.
  /// </summary>
  private static string Pipe() {
    string canonical = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FendanorYanbao", "CountyClient").Replace('\\', '/').ToLowerInvariant();
    using (SHA256 sha = SHA256.Create()) return "FendanorYanbaoNative-" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(canonical))).Replace("-", "").ToLowerInvariant().Substring(0, 24);
  }
  private static string ReadLine(Stream stream) {
    StringBuilder line = new StringBuilder(); int b;
    while ((b = stream.ReadByte()) >= 0 && b != 10) line.Append((char)b);
    return line.ToString();
  }
  private static NamedPipeServerStream Open(string name) { return new NamedPipeServerStream(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances); }
  /// <summary>
  /// One connection an instance: a line is read and answered, then the next instance listens.
  /// </summary>
  private static void Serve(string name, NamedPipeServerStream first) {
    for (NamedPipeServerStream next = first; ; next = Open(name)) {
      using (NamedPipeServerStream server = next) {
        server.WaitForConnection();
        try {
          if (ReadLine(server) != "activate:county") continue;
          byte[] answer = Encoding.ASCII.GetBytes("fendanor-native-v2:county\n"); server.Write(answer, 0, answer.Length); server.Flush();
        } catch (IOException) { }
      }
    }
  }
  private static int Main() {
    string name = Pipe(); NamedPipeServerStream first = Open(name);
    new Thread(() => Serve(name, first)) { IsBackground = true }.Start();
    string health = Environment.GetEnvironmentVariable("FENDANOR_COUNTY_UPDATE_HEALTH");
    if (!string.IsNullOrEmpty(health)) File.WriteAllText(health, "1");
    Console.WriteLine("serving " + name); Console.Out.Flush();
    Console.In.ReadLine(); return 0;
  }
}
