/*
 * Shared release checks. Version strings must be canonical four-part numbers, and streams are
 * copied under a byte limit. An app folder must match the expected exe metadata. A full package is
 * checked against its signed size and digest, then extracted entry by entry only within a fixed
 * app layout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal sealed class Manifest { public string product, channel, version, sha256; public long size; }
internal sealed class Envelope { public string payload, signature; }
internal static partial class Release {
  internal static readonly Version Baseline = new Version("1.0.3.0");
  /// <summary>
  /// Caps JSON input at 32768 characters, matching the 32768-byte download cap in Launcher.
  /// </summary>
  internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 32768 };
  internal const string Product = "延包县级管理员端";
  internal const string Exe = "延包县级管理员端.exe";
  internal const long MaxZip = 1024L * 1024 * 1024;
  internal static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }
  internal static void Require(bool ok, string message) { if (!ok) { throw new InvalidDataException(message); } }
  internal static Version Number(string value) { Version version; Require(Version.TryParse(value, out version) && version.Revision >= 0 && version.ToString() == value, "无效版本"); return version; }
  /// <summary>
  /// Throws as soon as the running total passes limit, before that chunk is written, and otherwise
  /// returns the count copied.
  /// </summary>
  internal static long Copy(Stream input, Stream output, long limit) { long total = 0; byte[] buffer = new byte[81920]; int read; while ((read = input.Read(buffer, 0, buffer.Length)) > 0) { total += read; Require(total <= limit, "内容超出大小限制"); output.Write(buffer, 0, read); } return total; }
  internal static void VerifyApp(string folder, string version) {
    FileVersionInfo info = FileVersionInfo.GetVersionInfo(Path.Combine(folder, Exe));
    Version actual = new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
    // The version must match all four file-version parts exactly, and the _internal folder must
    // exist beside the exe.
    Require(info.ProductName == Product && info.OriginalFilename == Exe && actual.ToString() == version && Directory.Exists(Path.Combine(folder, "_internal")), "县管程序或版本不匹配");
  }
  internal static void Unpack(FileStream pkg, Manifest m, string stage) {
    // Size and digest are checked against the signed manifest before any entry is read.
    Require(pkg.Length == m.size, "包大小不符");
    using (SHA256 sha = SHA256.Create()) { Require(Hex(sha.ComputeHash(pkg)) == m.sha256, "包摘要不符"); }
    pkg.Position = 0;
    using (ZipArchive zip = new ZipArchive(pkg, ZipArchiveMode.Read, true)) {
      Require(zip.Entries.Count <= 20000, "包项目过多");
      // Remaining budget of 2^31 bytes for all declared entry sizes. For example, with two 1.5 GiB
      // entries the second fails, because only 0.5 GiB remains.
      long bytes = 2147483648L;
      HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (ZipArchiveEntry entry in zip.Entries) {
        string name = entry.FullName; bool dir = name.EndsWith("/", StringComparison.Ordinal);
        string s = dir ? name.Substring(0, name.Length - 1) : name;
        // Allows only the app folder, its two subfolders and their contents, and the exe as a
        // file.
        Require((s == "app" && dir) || (s == "app/_internal" && dir) || (s == "app/第三方许可" && dir) || s.StartsWith("app/第三方许可/", StringComparison.Ordinal) || s.StartsWith("app/_internal/", StringComparison.Ordinal) || (!dir && s == "app/延包县级管理员端.exe"), "包布局无效");
        // Each segment must be a valid Windows file name: no invalid characters, no trailing dot
        // or space, and no reserved device name even with an extension.
        foreach (string part in s.Split('/')) { Require(part.Length > 0 && part.Length <= 255 && part.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && !part.EndsWith(".") && !part.EndsWith(" ") && !Regex.IsMatch(part, @"\A(?:CON|PRN|AUX|NUL|CLOCK\$|CONIN\$|CONOUT\$|COM[1-9¹²³]|LPT[1-9¹²³])(?:\.|\z)", RegexOptions.IgnoreCase), "包路径无效"); }
        // Rejects paths that repeat case-insensitively, as well as entries with the tested
        // attribute bits set.
        Require(seen.Add(s) && (entry.ExternalAttributes & 0x400) == 0 && (((entry.ExternalAttributes >> 16) & 0xF000) != 0xA000), "重复或链接项目");
        string dest = Path.Combine(stage, s);
        Require(entry.Length <= bytes, "包解压大小超限");
        if (dir) { Require(entry.Length == 0, "目录大小异常"); Directory.CreateDirectory(dest); continue; }
        Directory.CreateDirectory(Path.GetDirectoryName(dest));
        // CreateNew never overwrites, and the copied length must equal the declared length
        // exactly: more throws in Copy, and fewer fails here.
        using (FileStream output = new FileStream(dest, FileMode.CreateNew)) using (Stream input = entry.Open()) Require(Copy(input, output, entry.Length) == entry.Length, "解压不完整");
        bytes -= entry.Length;
      }
    }
    // The extracted app must then pass the same check used before every launch.
    VerifyApp(Path.Combine(stage, "app"), m.version);
  }
}
