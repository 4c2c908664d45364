/*
 * Installs signed game releases under a root directory. Release metadata is accepted only after an
 * RSA signature check and field validation, and Download fetches files over HTTPS with manual
 * redirects and byte caps. Install verifies the archive hash, unpacks it with Extract into a
 * staging directory under path, size, link and file-name rules, checks the game executable and the
 * embedded build notice, then renames the stage into a versioned directory and replaces
 * current.json. Current and GamePath read that pointer back and rehash the executable before use.
 * NoLinks and Lock are also used by SelfUpdater.
 */
using System.IO.Compression;using System.Net.Http;using System.Security.Cryptography;using System.Text.Json;using System.Text.RegularExpressions;

namespace LLHTester
{
 /// <summary>
 /// Contents of TesterBuild.json inside the archive; each field must agree with the signed release.
 /// </summary>
 public sealed record BuildNotice(int Schema,string Version,string Protocol,string ServerRelease,string BinarySHA256);
 public static class Updater
 {
 /// <summary>
 /// Archive cap of 4 GiB and a total expanded size cap of 12 GiB.
 /// </summary>
 public const long MaxArchive=4L*1024*1024*1024,MaxExpanded=12L*1024*1024*1024;
 /// <summary>
 /// The only accepted Executable value, also required as an archive entry relative to the archive
 /// root.
 /// </summary>
 public const string GameExe="LastLegendsOfHonor/Binaries/Win64/LastLegendsOfHonor.exe";
 static void Require(bool ok,string why){ if(!ok) throw new InvalidDataException(why); }
 public static Uri Https(string value)
 {
  var u=new Uri(value,UriKind.Absolute); Require(u.Scheme=="https" && u.UserInfo=="" && u.Fragment=="","Update address must use HTTPS."); return u;
 }
 /// <summary>Verify signed metadata before interpreting it.</summary>
 public static Release Authenticate(byte[] bytes,string signature,string publicXml)
 {
  Require(bytes.Length<=65536 && signature.Length<=8192,"Release metadata too large.");
  using var rsa=RSA.Create(); rsa.FromXmlString(publicXml); Require(rsa.KeySize>=2048 && !publicXml.Contains("<D>"),"Invalid public release key.");
  Require(rsa.VerifyData(bytes,Convert.FromBase64String(signature.Trim()),HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1),"Release signature did not verify.");
  using var doc=JsonDocument.Parse(bytes); var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  foreach(var p in doc.RootElement.EnumerateObject()) Require(names.Add(p.Name),"Duplicate release field.");
  var m=JsonSerializer.Deserialize<Release>(bytes) ?? throw new InvalidDataException("Missing release.");
  Validate(m); return m;
 }
 /// <summary>
 /// Version must start with a letter or digit and have at most 64 characters from letters, digits,
 /// '.', '_' and '-', since Install puts it in a directory name: "1.4.2-rc1" passes, ".hidden"
 /// fails.
 /// </summary>
 public static void Validate(Release m)
 {
  Require(m.Schema==1 && Regex.IsMatch(m.Version??"","^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$") && m.Sequence>0,"Invalid release version.");
  Require(Regex.IsMatch(m.ArchiveSHA256??"","^[a-fA-F0-9]{64}$") && Regex.IsMatch(m.BinarySHA256??"","^[a-fA-F0-9]{64}$") && m.ArchiveBytes>0 && m.ArchiveBytes<=MaxArchive,"Invalid release archive.");
  Https(m.ArchiveUrl); SafeSegment(m.ArchiveRoot); Require(m.Executable==GameExe,"Unexpected game entry point.");
  // Protocol and version must equal the server-required values carried in the same signed record.
  Require(!string.IsNullOrWhiteSpace(m.Protocol) && m.Protocol==m.ServerRequiredProtocol && m.Version==m.ServerRequiredClientVersion && !string.IsNullOrWhiteSpace(m.ServerRelease),"This client release does not match the published server requirement.");
 }
 /// <summary>
 /// Validates one path component: refuses empty, ".", "..", a trailing dot or space, reserved or
 /// control characters, either slash, and device names with or without an extension, such as "COM1"
 /// or "nul.txt".
 /// </summary>
 static void SafeSegment(string s)
 {
  Require(!string.IsNullOrEmpty(s) && s!="." && s!=".." && !s.EndsWith('.') && !s.EndsWith(' ') &&
   !Regex.IsMatch(s,"[<>:\"|?*\\\\/\\x00-\\x1f]") && !Regex.IsMatch(s,"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\\.|$)",RegexOptions.IgnoreCase),"Unsafe archive path.");
 }
 public static string Hash(string path){ using var f=File.OpenRead(path); return Convert.ToHexString(SHA256.HashData(f)); }
 /// <summary>
 /// Walks from the full path up to its root and throws if any existing component is a reparse
 /// point; components that do not exist yet are skipped, so it can run before creation.
 /// </summary>
 public static void NoLinks(string path){ var full=Path.GetFullPath(path); for(string? p=full;p!=null;p=Path.GetDirectoryName(p)) if((Directory.Exists(p)||File.Exists(p)) && (File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0) throw new IOException("Linked installation paths are refused."); }
 /// <summary>
 /// The root is checked again once it exists; FileShare.None makes a second opener of launcher.lock
 /// fail until this stream is disposed.
 /// </summary>
 public static FileStream Lock(string root){ NoLinks(root); Directory.CreateDirectory(root); NoLinks(root); return new FileStream(Path.Combine(root,"launcher.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None); }
 /// <summary>
 /// Returns null when no pointer exists. Otherwise the stored release is revalidated and
 /// Installation must be "&lt;Version&gt;-" plus 32 lowercase hex digits, the form Install builds
 /// from a Guid.
 /// </summary>
 public static Pointer? Current(string root){ var p=Path.Combine(root,"current.json"); NoLinks(p); if(!File.Exists(p)) return null; Require(new FileInfo(p).Length<131072,"Invalid installed pointer."); var ptr=JsonSerializer.Deserialize<Pointer>(File.ReadAllBytes(p))??throw new InvalidDataException("Invalid installed pointer."); Validate(ptr.Release); Require(ptr.Schema==1 && Regex.IsMatch(ptr.Installation,"^"+Regex.Escape(ptr.Release.Version)+"-[a-f0-9]{32}$"),"Invalid installation directory."); return ptr; }
 /// <summary>
 /// With no installed pointer any sequence is accepted; an equal sequence needs an identical
 /// record.
 /// </summary>
 public static void CheckSequence(Release m,Pointer? old){ if(old==null) return; Require(m.Sequence>=old.Release.Sequence,"An older release was refused."); if(m.Sequence==old.Release.Sequence) Require(m==old.Release,"Release sequence conflicts with the installed release."); }
 /// <summary>
 /// The executable is rehashed on every call, so a changed file throws instead of launching.
 /// </summary>
 public static string GamePath(string root,Pointer p){ var path=Path.Combine(root,p.Installation,p.Release.Executable); NoLinks(path); Require(File.Exists(path) && Hash(path).Equals(p.Release.BinarySHA256,StringComparison.OrdinalIgnoreCase),"Installed game needs a verified repair."); return path; }
 /// <summary>
 /// Any failure before the directory move leaves current.json untouched and the stage deleted. Each
 /// install uses a fresh Guid, so reinstalling the same release creates a new directory.
 /// </summary>
 public static Pointer Install(string root,Release m,string archive,Action? beforePromote=null)
 {
  Validate(m); NoLinks(root); Directory.CreateDirectory(root); var old=Current(root); CheckSequence(m,old);
  Require(new FileInfo(archive).Length==m.ArchiveBytes && Hash(archive).Equals(m.ArchiveSHA256,StringComparison.OrdinalIgnoreCase),"Downloaded archive is corrupt.");
  var stage=Path.Combine(root,".stage-"+Guid.NewGuid().ToString("N")); var install=m.Version+"-"+Guid.NewGuid().ToString("N"); var final=Path.Combine(root,install);
  Directory.CreateDirectory(stage);
  try
  {
   Extract(archive,stage,m.ArchiveRoot); var exe=Path.Combine(stage,m.Executable); Require(File.Exists(exe)&&Hash(exe).Equals(m.BinarySHA256,StringComparison.OrdinalIgnoreCase),"Game executable does not match signed release.");
   var notice=Path.Combine(stage,"TesterBuild.json"); Require(File.Exists(notice) && new FileInfo(notice).Length<=65536,"Embedded tester build notice missing."); var build=JsonSerializer.Deserialize<BuildNotice>(File.ReadAllBytes(notice));
   // Deserialize may return null; the Schema pattern refuses null as well as other schemas.
   Require(build is {Schema:1} && build.Version==m.Version && build.Protocol==m.Protocol && build.ServerRelease==m.ServerRelease && build.BinarySHA256.Equals(m.BinarySHA256,StringComparison.OrdinalIgnoreCase),"Embedded game build does not match the required release/protocol.");
   // The callback runs after every check and before any visible change; if it throws, the stage is
   // discarded.
   beforePromote?.Invoke();
   // After the move the stage path no longer exists, so the outer finally skips its delete.
   Directory.Move(stage,final); var ptr=new Pointer(1,install,m); var tmp=Path.Combine(root,Guid.NewGuid().ToString("N")+".tmp");
   try
   {
    using(var f=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None)) { JsonSerializer.Serialize(f,ptr); f.Flush(true); }
    var cur=Path.Combine(root,"current.json");
    // File.Replace swaps in the new pointer and keeps the replaced one as previous.json; a first
    // install simply moves it into place.
    if(File.Exists(cur)) File.Replace(tmp,cur,Path.Combine(root,"previous.json")); else File.Move(tmp,cur);
   }
   finally { if(File.Exists(tmp)) File.Delete(tmp); }
   return ptr;
  }
  finally { if (Directory.Exists(stage)) { NoLinks(stage); Directory.Delete(stage,true); } }
 }
 /// <summary>
 /// Every entry is checked in the first loop before any file is written in the second, so a single
 /// bad entry leaves nothing extracted.
 /// </summary>
 public static void Extract(string archive,string stage,string archiveRoot)
 {
  using var zip=ZipFile.OpenRead(archive); Require(zip.Entries.Count<=100000,"Too many archive entries."); var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase); long expanded=0; var files=new List<(ZipArchiveEntry,string)>();
  foreach(var e in zip.Entries)
  {
   Require(e.FullName.StartsWith(archiveRoot+"/",StringComparison.Ordinal)&&!e.FullName.Contains('\\'),"Archive has unexpected root.");
   // Example: with archiveRoot "Game", "Game/Data/" gives "Data", and "Game/" gives an empty name,
   // accepted only as an empty directory entry.
   var rel=e.FullName[(archiveRoot.Length+1)..].TrimEnd('/');
   if(rel.Length==0) { Require(e.FullName.EndsWith('/') && e.Length==0,"Invalid root entry."); continue; }
   // Names are compared ignoring case, so "a.txt" and "A.TXT" count as duplicates. The attribute
   // test refuses entries marked as links.
   foreach(var s in rel.Split('/')) SafeSegment(s); Require(names.Add(rel),"Duplicate archive path."); Require((e.ExternalAttributes&0x400)==0 && ((e.ExternalAttributes>>16)&0xf000)!=0xa000,"Archive links refused.");
   // Any one matching component refuses the whole archive.
   foreach(var part in rel.Split('/')) { var leaf=part.ToLowerInvariant(); Require(leaf!=".ssh" && !leaf.StartsWith("servermanager") && !leaf.StartsWith("llhauth") && !leaf.StartsWith("llhhost") && !leaf.StartsWith("release-private") && !leaf.StartsWith("id_ed25519") && !leaf.StartsWith("id_rsa") && !leaf.EndsWith(".llhinvite") && !leaf.EndsWith(".llhhost") && !leaf.EndsWith(".pfx") && !leaf.EndsWith(".p12") && !leaf.EndsWith(".key"),"Administrative or private material is forbidden in a tester update."); }
   // The checked sum throws on overflow; each declared entry size is capped at 2 GiB and the
   // running total at MaxExpanded.
   checked { expanded += e.Length; } Require(e.Length<=2147483648L && expanded<=MaxExpanded,"Expanded archive exceeds limits."); files.Add((e,rel));
  }
  Require(names.Contains(GameExe),"Game executable missing.");
  foreach(var (e,rel) in files)
  {
   // The full destination must lie strictly inside the stage directory.
   var dest=Path.GetFullPath(Path.Combine(stage,rel)); Require(dest.StartsWith(Path.GetFullPath(stage)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase),"Archive escaped staging.");
   if(e.FullName.EndsWith('/')) { Directory.CreateDirectory(dest); continue; }
   Directory.CreateDirectory(Path.GetDirectoryName(dest)!); using var src=e.Open(); using var f=new FileStream(dest,FileMode.CreateNew,FileAccess.Write,FileShare.None);
   // The declared length is enforced while copying and must match exactly at the end.
   var b=new byte[65536]; long wrote=0; int n; while((n=src.Read(b))>0){ wrote+=n; Require(wrote<=e.Length,"Expanded entry exceeded declared length."); f.Write(b,0,n); } Require(wrote==e.Length,"Incomplete archive entry.");
  }
 }
 /// <summary>
 /// Redirects are followed by hand, at most five, each target revalidated as HTTPS and a relative
 /// Location resolved against the current address. A declared length over the limit is refused
 /// before reading, and the body is counted again because the header may be absent. The destination
 /// must not already exist.
 /// </summary>
 public static async Task Download(string url,string destination,long limit,CancellationToken token,Action<string>? status=null,HttpMessageHandler? fixtureTransport=null)
 {
  var transport=fixtureTransport ?? new HttpClientHandler{AllowAutoRedirect=false};
  using var http=new HttpClient(transport){Timeout=TimeSpan.FromMinutes(20)}; var uri=Https(url);
  for(int redirects=0;redirects<=5;redirects++)
  {
   using var r=await http.GetAsync(uri,HttpCompletionOption.ResponseHeadersRead,token);
   if((int)r.StatusCode>=300&&(int)r.StatusCode<400) { uri=Https(new Uri(uri,r.Headers.Location ?? throw new IOException("Missing redirect.")).AbsoluteUri); continue; }
   Require((int)r.StatusCode==200 && (r.Content.Headers.ContentLength is not long length || length<=limit),"Update unavailable or too large.");
   using var input=await r.Content.ReadAsStreamAsync(token); using var output=new FileStream(destination,FileMode.CreateNew,FileAccess.Write,FileShare.None); var buffer=new byte[65536]; long total=0; int count;
   // Progress is in whole megabytes: 5,500,000 bytes reports "5 MB".
   while((count=await input.ReadAsync(buffer,token))>0) { total+=count; Require(total<=limit,"Download exceeded limit."); await output.WriteAsync(buffer.AsMemory(0,count),token); status?.Invoke($"Downloading {total/1048576} MB"); }
   return;
  }
  // Reached after six redirect responses in a row.
  throw new IOException("Too many redirects.");
 }
 }
}
