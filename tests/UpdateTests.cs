using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public class UpdateTests {
  private static readonly byte[] Library = Encoding.UTF8.GetBytes("internal library");
  private static Manifest For(byte[] zip) { return new Manifest { product = "county", channel = "stable", version = "1.1.0.0", size = zip.Length, sha256 = Support.Sha(zip) }; }
  private static void Refused(string message, System.Action action) { Assert.Equal(message, Assert.Throws<InvalidDataException>(action).Message); }
  private static FileStream Package(string dir, byte[] zip) { string path = Path.Combine(dir, "package-" + System.Guid.NewGuid().ToString("N") + ".zip"); File.WriteAllBytes(path, zip); return File.OpenRead(path); }

  [Fact] public void FullUpdateIsVerifiedAndUnpacked() {
    using (RSACryptoServiceProvider key = new RSACryptoServiceProvider(2048)) using (RSACryptoServiceProvider other = new RSACryptoServiceProvider(2048)) {
      // The null contents make app/ and app/_internal/ folder entries; the client executable and
      // library sit under them.
      byte[] zip = Support.Zip("app/", null, "app/_internal/", null, "app/_internal/lib.dll", Library, "app/" + Release.Exe, Support.Client);
      string envelope = Support.Sign(key, For(zip)), dir = Support.Temp(), stage = Path.Combine(dir, "stage");
      // Verification is given only the public half of the key.
      Manifest m = Release.Verify(envelope, key.ToXmlString(false));
      Assert.Equal("1.1.0.0", m.version);
      using (FileStream pkg = Package(dir, zip)) Release.Unpack(pkg, m, stage);
      Release.VerifyApp(Path.Combine(stage, "app"), "1.1.0.0");
      Assert.Equal(Library, File.ReadAllBytes(Path.Combine(stage, "app", "_internal", "lib.dll")));

      Refused("清单签名无效", () => Release.Verify(envelope, other.ToXmlString(false)));
      // Flipping one bit in the middle keeps the length the same, so the manifest size still
      // matches and only the digest check can refuse the package.
      byte[] changed = (byte[])zip.Clone(); changed[changed.Length / 2] ^= 1;
      using (FileStream pkg = Package(dir, changed)) Refused("包摘要不符", () => Release.Unpack(pkg, m, Path.Combine(dir, "changed")));
      byte[] outside = Support.Zip("app/" + Release.Exe, Support.Client, "app/_internal/lib.dll", Library, "other.dll", Library);
      // For(outside) recomputes size and digest for this zip, so those checks pass and the refusal
      // must come from other.dll lying outside app/.
      using (FileStream pkg = Package(dir, outside)) Refused("包布局无效", () => Release.Unpack(pkg, For(outside), Path.Combine(dir, "outside")));
      Directory.Delete(dir, true);
    }
  }

  [Fact] public void DeltaUpdateIsVerifiedAndApplied() {
    using (RSACryptoServiceProvider key = new RSACryptoServiceProvider(2048)) {
      string dir = Support.Temp(), old = Path.Combine(dir, "old", "app"); byte[] oldClient = Encoding.UTF8.GetBytes("old client build"), client = Support.Client;
      Directory.CreateDirectory(Path.Combine(old, "_internal")); File.WriteAllBytes(Path.Combine(old, "_internal", "lib.dll"), Library); File.WriteAllBytes(Path.Combine(old, Release.Exe), oldClient);
      // The library row is the same in source and target, while the zip carries only the plan and
      // the new client, so the library in the stage can only come from the old install.
      FileRow library = new FileRow { path = "app/_internal/lib.dll", size = Library.Length, sha256 = Support.Sha(Library) };
      Plan plan = new Plan { schema = Delta.Format, product = "county", channel = "stable", fromVersion = "1.0.9.0", version = "1.1.0.0",
        source = new[] { library, new FileRow { path = "app/" + Release.Exe, size = oldClient.Length, sha256 = Support.Sha(oldClient) } },
        target = new[] { library, new FileRow { path = "app/" + Release.Exe, size = client.Length, sha256 = Support.Sha(client) } } };
      byte[] zip = Support.Zip("delta.json", Encoding.UTF8.GetBytes(Release.Json.Serialize(plan)), "app/" + Release.Exe, client);
      // The full manifest is not downloaded here; the delta info is tied to it through fullSha256,
      // which must equal full.sha256.
      Manifest full = new Manifest { product = "county", channel = "stable", version = "1.1.0.0", size = zip.Length * 10L, sha256 = new string('a', 64) };
      DeltaInfo signed = new DeltaInfo { schema = Delta.Format, product = "county", channel = "stable", fromVersion = "1.0.9.0", version = "1.1.0.0", fullSha256 = full.sha256, sha256 = Support.Sha(zip), size = zip.Length };
      DeltaInfo info = Delta.Verify(Support.Sign(key, signed), full, "1.0.9.0", key.ToXmlString(false));
      Delta.Apply(new MemoryStream(zip), info, old, Path.Combine(dir, "stage"));
      Assert.Equal(Library, File.ReadAllBytes(Path.Combine(dir, "stage", "app", "_internal", "lib.dll")));
      Assert.Equal(client, File.ReadAllBytes(Path.Combine(dir, "stage", "app", Release.Exe)));

      // The new text has the same length as the old client with one letter changed, so its size
      // still matches the source row and only its hash differs, which must refuse the delta.
      File.WriteAllText(Path.Combine(old, Release.Exe), "old client builD");
      Refused("差量文件与签名清单不匹配", () => Delta.Apply(new MemoryStream(zip), info, old, Path.Combine(dir, "stage2")));
      Directory.Delete(dir, true);
    }
  }
}
