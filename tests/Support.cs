using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

internal static class Support {
  internal static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
  internal static byte[] Client { get { return File.ReadAllBytes(Path.Combine(Bin, Release.Exe)); } }
  internal static string Temp() { string dir = Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir); return dir; }
  internal static string Sha(byte[] bytes) { using (SHA256 sha = SHA256.Create()) return Release.Hex(sha.ComputeHash(bytes)); }
  /// <summary>
  /// The update envelope: base64 of the payload's JSON bytes and of their RSA SHA-256 signature.
  /// </summary>
  internal static string Sign(RSACryptoServiceProvider key, object payload) {
    byte[] bytes = Encoding.UTF8.GetBytes(Release.Json.Serialize(payload));
    return Release.Json.Serialize(new { payload = Convert.ToBase64String(bytes), signature = Convert.ToBase64String(key.SignData(bytes, "SHA256")) });
  }
  /// <summary>
  /// Pairs of entry name and content; a null content makes a folder entry.
  /// </summary>
  internal static byte[] Zip(params object[] entries) {
    using (MemoryStream memory = new MemoryStream()) {
      using (ZipArchive zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
        for (int i = 0; i < entries.Length; i += 2) { byte[] content = (byte[])entries[i + 1]; using (Stream s = zip.CreateEntry((string)entries[i]).Open()) if (content != null) s.Write(content, 0, content.Length); }
      return memory.ToArray();
    }
  }
}
