/*
 * Checks a signed delta-update descriptor against the full manifest and the running version. It
 * then rebuilds a complete new application tree in a staging folder from unchanged installed files
 * plus files carried in a zip package. Verify returns the DeltaInfo that Apply needs, so it must
 * run first. Apply takes the package stream, the current app folder and a stage folder where none
 * of the target files exist yet. Every mismatch goes through Check, which calls Release.Require
 * with one fixed message, so all failures surface the same way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
internal static class Delta {
 /// <summary>
 /// MaxPlan is 8 MiB (8388608 bytes); it caps both the delta.json entry size and the JSON length
 /// the plan serializer accepts.
 /// </summary>
 internal const string Product="county",Format="file-delta-v1"; private const int MaxPlan=8388608;
 private static readonly JavaScriptSerializer PlanJson=new JavaScriptSerializer{MaxJsonLength=MaxPlan};
 /// <summary>
 /// Accepts exactly 64 lowercase hex characters; \A and \z, unlike ^ and $, also reject a trailing
 /// newline.
 /// </summary>
 private static readonly Regex HashText=new Regex("\\A[0-9a-f]{64}\\z",RegexOptions.CultureInvariant);
 /// <summary>
 /// Matches Windows device names in any case, alone or before an extension, so "nul" and "Com1.txt"
 /// both match, including the superscript-digit forms.
 /// </summary>
 private static readonly Regex Reserved=new Regex("\\A(?:CON|PRN|AUX|NUL|CLOCK\\$|CONIN\\$|CONOUT\\$|COM[1-9¹²³]|LPT[1-9¹²³])(?:\\.|\\z)",RegexOptions.CultureInvariant|RegexOptions.IgnoreCase);
 private static void Check(bool ok){Release.Require(ok,"差量文件与签名清单不匹配");}
 /// <summary>
 /// The signature is checked over the raw decoded payload before anything in it is parsed; provider
 /// type 24 supports SHA256 signatures, and the key is not persisted in a key container.
 /// </summary>
 internal static DeltaInfo Verify(string json,Manifest full,string running,string publicKey){
  Envelope e=Release.Json.Deserialize<Envelope>(json);byte[] payload=Convert.FromBase64String(e.payload);
  using(RSACryptoServiceProvider r=new RSACryptoServiceProvider(new CspParameters(24)){PersistKeyInCsp=false}){r.FromXmlString(publicKey);Check(r.VerifyData(payload,"SHA256",Convert.FromBase64String(e.signature)));}
  DeltaInfo d=Release.Json.Deserialize<DeltaInfo>(new UTF8Encoding(false,true).GetString(payload));
  // The descriptor must step strictly up from the running version to exactly the manifest's
  // version and hash, and must be smaller than the full package.
  Check(d.schema==Format&&d.product==Product&&d.channel=="stable"&&d.fromVersion==running&&d.version==full.version&&d.fullSha256==full.sha256&&Release.Number(running)<Release.Number(d.version)&&d.size>0&&d.size<full.size&&d.sha256!=null&&HashText.IsMatch(d.sha256)); return d;
 }
 /// <summary>
 /// Allows only the single fixed executable path or paths under two fixed folders; splitting on '/'
 /// also rejects empty parts, so "app//x" or a trailing slash fails.
 /// </summary>
 private static void PathOK(string path){Check(path!=null&&(path=="app/延包县级管理员端.exe"||path.StartsWith("app/_internal/",StringComparison.Ordinal)||path.StartsWith("app/第三方许可/",StringComparison.Ordinal)));foreach(string part in path.Split('/')) Check(part.Length>0&&part.Length<=255&&part.IndexOfAny(Path.GetInvalidFileNameChars())<0&&!part.EndsWith(".")&&!part.EndsWith(" ")&&!Reserved.IsMatch(part));}
 /// <summary>
 /// The total starts at 2 GiB and each size is subtracted after being checked against what remains,
 /// so the combined size never exceeds 2 GiB: two 1.5 GiB rows fail on the second. A
 /// case-insensitive duplicate path makes Add throw.
 /// </summary>
 private static Dictionary<string,FileRow> Rows(FileRow[] rows){Check(rows!=null&&rows.Length>0&&rows.Length<=20000);long total=2147483648L;Dictionary<string,FileRow> map=new Dictionary<string,FileRow>(StringComparer.OrdinalIgnoreCase);foreach(FileRow r in rows){PathOK(r.path);Check(r.size>=0&&r.size<=total&&r.sha256!=null&&HashText.IsMatch(r.sha256));total-=r.size;map.Add(r.path,r);}Check(map.ContainsKey("app/延包县级管理员端.exe"));return map;}
 private static void Plain(string path){Check((File.GetAttributes(path)&FileAttributes.ReparsePoint)==0);}
 private static string Digest(Stream s){using(var h=SHA256.Create()) return Release.Hex(h.ComputeHash(s));}
 private static void VerifyFile(string path,FileRow row){Plain(path);using(var s=File.OpenRead(path)){Check(s.Length==row.size&&Digest(s)==row.sha256);}}
 /// <summary>
 /// Any reparse point fails. Each directory must be a prefix of some listed path, and each file
 /// must match a row with exact case and be seen only once.
 /// </summary>
 private static void Scan(string dir,string prefix,Dictionary<string,FileRow> expected,HashSet<string> seen,HashSet<string> directories){Plain(dir);foreach(string item in Directory.EnumerateFileSystemEntries(dir)){string rel=prefix+"/"+Path.GetFileName(item);FileAttributes a=File.GetAttributes(item);Check((a&FileAttributes.ReparsePoint)==0);if((a&FileAttributes.Directory)!=0){Check(directories.Contains(rel));Scan(item,rel,expected,seen,directories);}else{FileRow row;Check(expected.TryGetValue(rel,out row)&&row.path==rel&&seen.Add(rel));VerifyFile(item,row);}}}
 /// <summary>
 /// For "app/_internal/a/b.dll" the loop adds "app", "app/_internal" and "app/_internal/a". Equal
 /// counts at the end mean no listed file is missing.
 /// </summary>
 private static void VerifyTree(string app,Dictionary<string,FileRow> rows){HashSet<string> seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase),dirs=new HashSet<string>(StringComparer.Ordinal);foreach(FileRow row in rows.Values){int index=row.path.IndexOf('/');while(index>=0){dirs.Add(row.path.Substring(0,index));index=row.path.IndexOf('/',index+1);}}Scan(app,"app",rows,seen,dirs);Check(seen.Count==rows.Count);}
 private static bool Same(FileRow a,FileRow b){return a.path==b.path&&a.size==b.size&&a.sha256==b.sha256;}
 /// <summary>
 /// The package hash is checked before the zip is opened. Entries with the Windows reparse
 /// attribute (0x400) or a Unix symlink mode in the high 16 bits are rejected. The limit of 20001
 /// allows 20000 files plus delta.json. The old tree is verified against the plan's source rows
 /// before anything is copied.
 /// </summary>
 internal static void Apply(Stream file,DeltaInfo d,string oldApp,string stage){Check(file.Length==d.size&&Digest(file)==d.sha256);file.Position=0;using(var z=new ZipArchive(file,ZipArchiveMode.Read,true)){Check(z.Entries.Count<=20001);Dictionary<string,ZipArchiveEntry> entries=new Dictionary<string,ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);foreach(ZipArchiveEntry e in z.Entries){Check((e.ExternalAttributes&0x400)==0&&((e.ExternalAttributes>>16)&0xF000)!=0xA000);if(e.FullName!="delta.json") PathOK(e.FullName);entries.Add(e.FullName,e);}ZipArchiveEntry marker=entries["delta.json"];Check(marker.Length>0&&marker.Length<=MaxPlan);Plan plan;using(var m=new MemoryStream()){using(Stream s=marker.Open()) Check(Release.Copy(s,m,marker.Length)==marker.Length);plan=PlanJson.Deserialize<Plan>(new UTF8Encoding(false,true).GetString(m.ToArray()));}Check(plan.schema==Format&&plan.channel=="stable"&&plan.product==Product&&plan.fromVersion==d.fromVersion&&plan.version==d.version);Dictionary<string,FileRow> old=Rows(plan.source),target=Rows(plan.target);VerifyTree(oldApp,old);
// CreateNew fails if a staged file already exists. Substring(4) removes the "app/" prefix.
// Requiring entries.Count == copied + 1 means every package entry except delta.json was used. The
// staged tree is verified again before Release.VerifyApp.
int copied=0;foreach(FileRow row in target.Values){string dest=Path.Combine(stage,row.path);Directory.CreateDirectory(Path.GetDirectoryName(dest));FileRow before;if(old.TryGetValue(row.path,out before)&&Same(row,before)){string source=Path.Combine(oldApp,before.path.Substring(4));using(var input=File.OpenRead(source))using(var output=new FileStream(dest,FileMode.CreateNew,FileAccess.Write,FileShare.None))Check(Release.Copy(input,output,row.size)==row.size);continue;}ZipArchiveEntry item=entries[row.path];Check(item.FullName==row.path&&item.Length==row.size);using(var input=item.Open())using(var output=new FileStream(dest,FileMode.CreateNew,FileAccess.Write,FileShare.None))Check(Release.Copy(input,output,row.size)==row.size);copied++;}Check(entries.Count==copied+1);VerifyTree(Path.Combine(stage,"app"),target);Release.VerifyApp(Path.Combine(stage,"app"),d.version);}}
}
/// <summary>
/// Fixed values used by the update path: the manifest address, the package base address, the RSA
/// public key in the XML form FromXmlString reads, and further identifiers.
/// </summary>
internal static class Trust {
 internal const string Url="https://updates.example/updates/county/stable/manifest.json";
 internal const string PackageBase="https://updates.example/updates/county/stable/";
 internal const string Public="<RSAKeyValue><Modulus>wbtFP1Tdgwn0yc9sycR/exWAkMzApCf0AjbifnQ0pNc+/VJ31EaQCl4ZXwpTXuv/9uHjJrEhSTDdmptSibtu+GOMlo3ybO2G8kv88IxBswqbIV+Rta0ykZgBFY4rkmVCbwA5KfSpsvmKVh04vIjqzpRqo2FSfp4l03tuAq5I3nete1DXtT42jfIAdPNAGmQoBTri6jP2jGoUhyTWxK5NKkcI8dLw+scdXKIFODfFrRMbLKf1rPxEmiaz2lkTQNX/XgRazpmNM6t8nLPao2qAVVdRiHYZRg7oPBTSllbz6ON1SdLU1lR11IlLgIVMOdCA4NIDnJ/XigOkTvZqsruNgks+ihOAaz4/hfRGuFhWNyHO10pd2aNX6lCNBrjIBgKaC83W2WpXlUxN4ocb4x2iSbO1ITIKHKQXOQf0YaWr9BORUgUXhoQ/GuJaUtlp1onz5RsA9+YVQUrdYEy3oLV1qqa9WqFDLMfQe4APJs/CPYcq5wNA/rzzFJ9Eiw2vSB85</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
 internal const string Container="Fendanor.Yanbao.County.Update.Stable.v1", Bundle="12b081e426340e413d9188f27df4b7c1734d0b0e607efa022fe73cc298b6d62a", BundleVersion="1.1.0.0";
}
