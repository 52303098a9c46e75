/*
 * Changes one notification sound setting in a TOML config file without disturbing any other bytes,
 * and keeps backups so an earlier choice can be put back. Find locates the setting inside the
 * desktop section, Decode and Encode convert between its text and a string or a two-key table, and
 * Rewrite splices in the new line. Apply reads, rewrites, stages and backs up the file, then
 * checks the result by reading it back. ConfigChecks runs all of this against a scratch folder,
 * and CodexAssets finds the folder holding the app's sound files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
static class ConfigSound {
 public static string PathName=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),".codex","config.toml");
 const string Header=@"(?m)^[ \t]*\[desktop\][ \t]*(?:#[^\r\n]*)?\r?$";
 const string Setting=@"(?m)^[ \t]*(?:notifications-sound|""notifications-sound""|'notifications-sound')[ \t]*=[ \t]*(?<value>[^\r\n]*)";
 static Match Find(string text,out Match header){
  // A separate table header for the sound is refused outright rather than being edited.
  if(Regex.IsMatch(text,@"(?m)^\s*\[desktop\.notifications-sound\]"))throw new IOException("Config bunyi guna table berasingan. Apply dihentikan untuk semakan.");
  header=Regex.Match(text,Header);if(!header.Success)return Match.Empty;
  // The section ends at the next line starting with '['; [desktop.colors] ends it too. With no
  // later header, it runs to the end of the text.
  var start=header.Index+header.Length;var next=Regex.Match(text.Substring(start),@"(?m)^[ \t]*\[");
  var sectionLength=next.Success?next.Index:text.Length-start;
  var all=Regex.Matches(text.Substring(start,sectionLength),Setting);
  if(all.Count>1)throw new IOException("Config mengandungi setting bunyi berulang.");
  // The value group stops before '\r', so the original line ending survives a splice. The match is
  // made on the full text so that m.Index can be used directly by Rewrite.
  return all.Count==0?Match.Empty:new Regex(Setting).Match(text,start,sectionLength);}
 static string WithoutComment(string text){bool quoted=false,escaped=false;
  // Only double quotes and backslash escapes inside them are tracked. For example, `"classic" #
  // note` becomes `"classic"`, while a '#' inside quotes is kept.
  for(int i=0;i<text.Length;i++){char ch=text[i];if(escaped){escaped=false;continue;}if(ch=='\\'&&quoted){escaped=true;continue;}if(ch=='"'){quoted=!quoted;continue;}if(ch=='#'&&!quoted)return text.Substring(0,i).Trim();}return text.Trim();}
 static object Decode(string raw){
  raw=WithoutComment(raw);
  if(raw.StartsWith("\"")){var parsed=Store.Json.DeserializeObject(raw);if(!(parsed is string))throw new IOException("Setting bunyi tidak sah.");return parsed;}
  if(raw.StartsWith("{")&&raw.EndsWith("}")){
   // Each entry is fileName or name with a double-quoted value, followed by a comma or the end of
   // the body.
   var body=raw.Substring(1,raw.Length-2);var m=Regex.Matches(body,"\\s*(?<key>fileName|name)\\s*=\\s*(?<value>\"(?:\\\\.|[^\"\\\\])*\")\\s*(?:,|$)");
   var table=new Dictionary<string,object>();int end=0;
   // Each match must start where the previous one ended, so any text that is not recognised
   // between entries is rejected.
   foreach(Match item in m){if(item.Index!=end)throw new IOException("Format custom sound belum disokong.");table[item.Groups["key"].Value]=Store.Json.DeserializeObject(item.Groups["value"].Value);end=item.Index+item.Length;}
   if(end!=body.Length||table.Count!=2)throw new IOException("Format custom sound belum disokong.");
   return table;}
  throw new IOException("Format setting bunyi belum disokong. Tiada perubahan dibuat.");}
 static string Encode(object value){if(value is string s){if(!new[]{"default","classic","none"}.Contains(s))throw new IOException("Pilihan bunyi tidak sah.");return Store.Json.Serialize(s);}
  // A custom entry needs both keys, and its fileName must be the fixed prefix, 64 lowercase hex
  // digits and ".wav".
  var d=value as Dictionary<string,object>;if(d==null||!d.ContainsKey("fileName")||!d.ContainsKey("name")||!Regex.IsMatch(Convert.ToString(d["fileName"]),"^codex-custom-[a-f0-9]{64}\\.wav$"))throw new IOException("Rujukan custom WAV tidak sah.");
  return "{ fileName = "+Store.Json.Serialize(d["fileName"])+", name = "+Store.Json.Serialize(d["name"])+" }";}
 public static SoundBackup Read(string text){Match header;var m=Find(text,out header);return new SoundBackup{Exists=m.Success,Value=m.Success?Decode(m.Groups["value"].Value):null};}
 /// <summary>
 /// The extra Read makes an unsupported existing value throw before anything is rewritten.
 /// </summary>
 public static string Rewrite(string text,object value,SoundBackup restore){Match header;var m=Find(text,out header);Read(text);
  // A restore whose Exists is false yields an empty line, which removes the setting. Otherwise the
  // value written is restore.Value, or value when there is no restore.
  string line=(restore!=null&&!restore.Exists)?"":("notifications-sound = "+Encode(restore==null?value:restore.Value));
  if(m.Success)return text.Substring(0,m.Index)+line+text.Substring(m.Index+m.Length);
  // CRLF is used if the text contains any CRLF. For example, in "[desktop]\r\nother = 1\r\n" the
  // header match ends after '\r', insert moves past '\n' to 11, and the new line goes in before
  // "other".
  if(line.Length==0)return text;string nl=text.Contains("\r\n")?"\r\n":"\n";
  if(header.Success){int insert=header.Index+header.Length;if(insert<text.Length&&text[insert]=='\n')insert++;string prefix=text.Substring(0,insert);return prefix+(prefix.EndsWith("\n")?"":nl)+line+nl+text.Substring(insert);}
  // When there is no desktop header, a new section is appended at the end of the file.
  return text+(text.EndsWith("\n")?"":nl)+"[desktop]"+nl+line+nl;}
 /// <summary>
 /// A missing setting shows as "Default", a preset shows as its own string, and a table shows the
 /// name resolved through SoundNames. Errors are returned as text instead of being thrown.
 /// </summary>
 public static string Current(){try{var restore=Read(File.ReadAllText(PathName));if(!restore.Exists)return "Default";var d=restore.Value as Dictionary<string,object>;return d==null?Convert.ToString(restore.Value):SoundNames.ResolveLabel(Convert.ToString(d["name"]));}catch(Exception e){return "Tak dapat dibaca: "+e.Message;}}
 /// <summary>
 /// The file names begin with a sortable timestamp, so a descending sort by name puts the newest
 /// first.
 /// </summary>
 public static string LatestBackup(){string folder=Path.Combine(Store.Home,"backups");if(!Directory.Exists(folder))return null;return Directory.GetFiles(folder,"config-selection-*.json").OrderByDescending(x=>x).FirstOrDefault();}
 public static void Apply(object value,SoundBackup restore){if(Store.Running())throw new IOException("Codex masih berjalan.");var original=File.ReadAllBytes(PathName);
  // A leading BOM is dropped, and the staged file is written without one.
  string origText=new System.Text.UTF8Encoding(false).GetString(original);if(origText.Length>0&&origText[0]=='\uFEFF')origText=origText.Substring(1);
  // The GUID keeps two backups made in the same tick from overwriting each other.
  var before=Read(origText);var next=Rewrite(origText,value,restore);string stamp=DateTime.Now.ToString("yyyyMMdd-HHmmss-ffff")+"-"+Guid.NewGuid().ToString("N");
  string backups=Path.Combine(Store.Home,"backups");Directory.CreateDirectory(backups);
  // The prior state is saved first so that a later restore can put it back.
  File.WriteAllText(Path.Combine(backups,"config-selection-"+stamp+".json"),Store.Json.Serialize(before));
  string staging=PathName+".noti-"+Guid.NewGuid().ToString("N");File.WriteAllText(staging,next,new System.Text.UTF8Encoding(false));
  // This is checked again just before the swap, so an app launch or an outside edit since the read
  // aborts the change.
  try{if(Store.Running()||Store.Hash(File.ReadAllBytes(PathName))!=Store.Hash(original))throw new IOException("Codex/config berubah; Apply dibatalkan.");
  // File.Replace keeps the replaced config as a timestamped .toml backup.
  File.Replace(staging,PathName,Path.Combine(backups,"config-"+stamp+".toml"));}
  // An abandoned or failed swap deletes the staging file, so none is left beside the config.
  catch{File.Delete(staging);throw;}
  var after=Read(File.ReadAllText(PathName));var expected=restore??new SoundBackup{Exists=true,Value=value};
  // Values are compared through their JSON serialisation, so table contents are compared by value.
  if(after.Exists!=expected.Exists||(after.Exists&&Store.Json.Serialize(after.Value)!=Store.Json.Serialize(expected.Value)))throw new IOException("Config belum dapat disahkan.");}
}
static class ConfigChecks {
static void Check(bool ok,string message){if(!ok)throw new Exception(message);}
/// <summary>
/// Pointing Store.Home and PathName into the output folder keeps the real config untouched.
/// </summary>
public static void Run(string output){Directory.CreateDirectory(output);Store.Home=Path.Combine(output,"local");ConfigSound.PathName=Path.Combine(output,"config.toml");
 var original="# keep comment\r\nmodel = \"example\"\r\n[desktop]\r\nnotifications-sound = \"default\"\r\nother = 123\r\n[desktop.colors]\r\nkeep = \"unchanged\"\r\n";
 File.WriteAllText(ConfigSound.PathName,original);
 // With the process hook returning true, Apply has to refuse and leave the file byte-identical.
 Store.TestProcessCheck=()=>true;bool refused=false;try{ConfigSound.Apply("classic",null);}catch(IOException){refused=true;}
 Check(refused&&File.ReadAllText(ConfigSound.PathName)==original,"Running guard failed");
 Store.TestProcessCheck=()=>false;
 var custom=new Dictionary<string,object>{{"fileName","codex-custom-"+new string('a',64)+".wav"},{"name","Demo Tone 09"}};
 ConfigSound.Apply(custom,null);Check(ConfigSound.Current()=="Demo Tone 09","Custom config did not persist");
 var written=File.ReadAllText(ConfigSound.PathName);
 Check(written==original.Replace("notifications-sound = \"default\"","notifications-sound = { fileName = \"codex-custom-"+new string('a',64)+".wav\", name = \"Demo Tone 09\" }"),"Unrelated bytes changed");
 // The newest selection backup holds the "default" value saved by the custom Apply, so applying it
 // must restore the original text exactly.
 var restore=Store.Json.Deserialize<SoundBackup>(File.ReadAllText(ConfigSound.LatestBackup()));
 ConfigSound.Apply(null,restore);Check(File.ReadAllText(ConfigSound.PathName)==original,"Restore did not restore config");
 var inserted=ConfigSound.Rewrite("[desktop]\r\nother = 1\r\n","classic",null);
 Check(inserted=="[desktop]\r\nnotifications-sound = \"classic\"\r\nother = 1\r\n","CRLF insertion malformed");
 // Text with no desktop header checks the append branch of Rewrite.
 Check(ConfigSound.Read(ConfigSound.Rewrite("model = \"example\"\n","classic",null)).Exists,"Missing desktop insertion failed");
 bool duplicate=false;try{ConfigSound.Read("[desktop]\nnotifications-sound=\"default\"\nnotifications-sound=\"classic\"\n");}catch(IOException){duplicate=true;}
 Check(duplicate,"Duplicate setting accepted");
 File.WriteAllText(Path.Combine(output,"config-check.txt"),"PASS: config.toml desktop.notifications-sound apply/readback; running guard; custom inline table; exact unrelated bytes/CRLF preserved; backup/default restore; missing-key/table insertion; duplicate rejection. Isolated fixture only; live Codex integration still requires user test.");
 Store.TestProcessCheck=null;}}
static class CodexAssets {
 static string resourceFolder;
 /// <summary>
 /// The resource folder is looked up once and cached. An empty string marks a search that found
 /// nothing, so the search is not repeated.
 /// </summary>
 public static string FileFor(string name){
  if(resourceFolder==null){resourceFolder="";
   // Reading MainModule can throw for processes that cannot be inspected; those are skipped, and
   // every Process is disposed.
   foreach(var process in System.Diagnostics.Process.GetProcessesByName("ChatGPT")){try{var candidate=Path.Combine(Path.GetDirectoryName(process.MainModule.FileName),"resources");if(File.Exists(Path.Combine(candidate,"codex-notification.wav"))){resourceFolder=candidate;break;}}catch{}finally{process.Dispose();}}
   if(resourceFolder.Length==0){try{string powershell=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"System32","WindowsPowerShell","v1.0","powershell.exe");
     // As a fallback, PowerShell is asked for the install location of the app's package, and its
     // resources folder is used if it holds the notification WAV.
     using(var process=System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(powershell,"-NoProfile -NonInteractive -Command \"(Get-AppxPackage -Name OpenAI.Codex | Select-Object -First 1 -ExpandProperty InstallLocation)\"")
      {UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true})){string package=process.StandardOutput.ReadToEnd().Trim();process.WaitForExit();
       string candidate=Path.Combine(package,"app","resources");if(File.Exists(Path.Combine(candidate,"codex-notification.wav")))resourceFolder=candidate;}}catch{}}}
  // When no folder was found, names are resolved against the program's own base directory.
  return Path.Combine(resourceFolder.Length>0?resourceFolder:AppDomain.CurrentDomain.BaseDirectory,name);}}
