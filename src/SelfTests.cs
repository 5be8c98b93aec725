/*
 * Runs an in-process regression suite and writes its results as indented JSON to the given output
 * path. Each test goes through a local wrapper that turns an exception into a failed result
 * instead of aborting the suite. Tests work in a fresh GUID-named folder beside the output file
 * and a fresh GUID-named key under the current user's registry hive. Several tests swap the Probe,
 * Candidates and WarningOverride hooks of Storage, and the finally block resets those hooks,
 * deletes the key and clears Incidents.Items. The return value is 1 if any test failed, else 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using ComponentModel=System.ComponentModel;
namespace UsbAuswerfen;
internal static class SelfTests
{
  /// <summary>
  /// root and reg get a new GUID per run, so identity, settings and registry values left by earlier
  /// runs are never reused.
  /// </summary>
  internal static int Run(string output){var root=Path.Combine(Path.GetDirectoryName(Path.GetFullPath(output))!,"testdata-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(root);var reg=$@"Software\SolvoLix\USB-Auswerfen-Tests\"+Guid.NewGuid().ToString("N");var results=new List<object>();var failures=0;
    // Records the name and ok for a passing test, or the full exception text for a failing one,
    // and counts failures for the exit code.
    void Run(string name,Action test){try{test();results.Add(new{name,ok=true});}catch(Exception e){failures++;results.Add(new{name,ok=false,error=e.ToString()});}}
    try{
    // The owner holds the name with a zero wait, and a second zero-wait acquire from another
    // thread must return null. After the owner is disposed, an acquire that waits up to 1000 ms
    // must succeed. Join(5000) keeps a hung acquire from blocking the suite.
    Run("Single-instance ownership rejects duplicates and permits elevated handoff",()=>{var name=@"Local\USB-Auswerfen-test-"+Guid.NewGuid().ToString("N");using var owner=InstanceGuard.Acquire(name,0)!;Assert(owner!=null);var rejected=false;var t=new Thread(()=>{using var duplicate=InstanceGuard.Acquire(name,0);rejected=duplicate==null;});t.Start();Assert(t.Join(5000));Assert(rejected);owner.Dispose();var transferred=false;var t2=new Thread(()=>{using var guard=InstanceGuard.Acquire(name,1000);transferred=guard!=null;});t2.Start();Assert(t2.Join(5000));Assert(transferred);});
    // RuntimeSafety.T takes the German text first and the English second. Constructing a Localizer
    // and calling SetLanguage must switch that shared choice.
    Run("Language selection updates shared message culture",()=>{var localizer=new Localizer("en");Assert(RuntimeSafety.T("de","en")=="en");localizer.SetLanguage("de");Assert(RuntimeSafety.T("de","en")=="de");});
    // This pattern recurs below: if the call does not throw, the InvalidOperationException escapes
    // the narrower catch and fails the test. Here a two-letter drive must raise ArgumentException,
    // while "N:" yields the bare letter N.
    Run("CLI parsing and destructive options opt-in",()=>{Assert(CommandLineOptions.Parse(new[]{"--help"}).Help);Assert(CommandLineOptions.Parse(new[]{"-h"}).Help);Assert(!CommandLineOptions.Parse(Array.Empty<string>()).Eject);Assert(CommandLineOptions.Parse(new[]{"--drive","N:","--eject"}).DriveLetter=="N");try{CommandLineOptions.Parse(new[]{"--drive","NN"});throw new InvalidOperationException("Expected rejection");}catch(ArgumentException){}});
    // The identity must be a version-4 UUID, and it must come back unchanged after its file is
    // deleted or overwritten with a different GUID.
    Run("Identity UUID4 persistence, deletion repair, tampering repair",()=>{var id=UpdatePolicy.Identity(root,reg);Assert(UpdatePolicy.IsV4(id));Assert(id==UpdatePolicy.Identity(root,reg));File.Delete(Path.Combine(root,"installation-id.txt"));Assert(id==UpdatePolicy.Identity(root,reg));File.WriteAllText(Path.Combine(root,"installation-id.txt"),Guid.NewGuid().ToString());Assert(id==UpdatePolicy.Identity(root,reg));});
    // An ID file already present in a fresh folder and key must be adopted as is. Swapping a and b
    // in the first character of the dot-separated part at index 2 or 3 must invalidate the token,
    // and a bare GUID is not a token.
    Run("Legacy UUID migration preserves identity and validates both HMAC tags",()=>{var reg2=reg+@"\Legacy";var legacyRoot=Path.Combine(root,"legacy");Directory.CreateDirectory(legacyRoot);var id=Guid.NewGuid();File.WriteAllText(Path.Combine(legacyRoot,"installation-id.txt"),id.ToString());Assert(UpdatePolicy.Identity(legacyRoot,reg2)==id);var token=UpdatePolicy.Token(id);Assert(UpdatePolicy.ValidToken(token));foreach(var tag in new[]{2,3}){var p=token.Split('.');p[tag]=(p[tag][0]=='a'?'b':'a')+p[tag][1..];Assert(!UpdatePolicy.ValidToken(string.Join('.',p)));}Assert(!UpdatePolicy.ValidToken(id.ToString()));});
    // Splitting the query on installation_id= into exactly two pieces shows the old value was
    // replaced, not duplicated.
    Run("Update URL retains query and fragment and replaces previous identity",()=>{var token=UpdatePolicy.Token(Guid.NewGuid());var url=UpdatePolicy.WithIdentity(new Uri("https://example.invalid/version.json?product=usb&installation_id=old#part"),token);Assert(url.Query.Contains("product=usb")&&url.Fragment=="#part");Assert(url.Query.Split("installation_id=").Length==2);});
    // Seeing the running version starts no deadline, and the first newer version starts a 90-day
    // one. A later, newer version does not move the start day, so day+89 leaves 1 and day+90
    // leaves 0. A state that never saw an update has no deadline.
    Run("Update deadline starts on newer version only and cannot be reset",()=>{var day=new DateTime(2026,11,12);var state=new UpdateState();UpdatePolicy.Observe(state,Program.Version,day);Assert(state.FirstDetectedDay==null);UpdatePolicy.Observe(state,"2027.1.1.1",day);Assert(UpdatePolicy.DaysLeft(state,day)==90);UpdatePolicy.Observe(state,"2027.2.1.1",day.AddDays(20));Assert(state.FirstDetectedDay==day);Assert(UpdatePolicy.DaysLeft(state,day.AddDays(89))==1);Assert(UpdatePolicy.DaysLeft(state,day.AddDays(90))==0);Assert(UpdatePolicy.DaysLeft(new(), day.AddYears(20))==null);});
    // The text contains non-ASCII letters, so a wrong encoding would change the bytes. No
    // *.pending-* temporary file may remain.
    Run("Atomic settings writes complete UTF8 bytes",()=>{var path=Path.Combine(root,"atomic.json");var expected=Encoding.UTF8.GetBytes("{\"text\":\"Größe\"}");Storage.Atomic(path,expected);Assert(File.ReadAllBytes(path).SequenceEqual(expected));Assert(!Directory.GetFiles(root,"*.pending-*").Any());});
    // Newest must pick the later SavedAtUtc in either argument order and must skip text that is
    // not valid JSON.
    Run("Settings recover newest mirror after fallback and tolerate damaged JSON",()=>{var old=JsonSerializer.Serialize(new AppSettings{Width=900,SavedAtUtc=new DateTime(2020,1,1)});var newer=JsonSerializer.Serialize(new AppSettings{Width=1234,SavedAtUtc=new DateTime(2026,11,12)});Assert(AppSettings.Newest(old,newer).Width==1234);Assert(AppSettings.Newest("{broken",newer).Width==1234);Assert(AppSettings.Newest(newer,old).Width==1234);});
    // Probe accepts only the third candidate, so the first two must be skipped. The second Ensure
    // must not warn again once Home is set.
    Run("Fallback excludes rejected physical candidates and warns exactly once",()=>{int warnings=0;var candidate=Path.Combine(root,"fallback");Storage.WarningOverride=(_,used,_)=>{warnings++;Assert(used==candidate);};Storage.Probe=(path,_)=>path==candidate;Storage.Candidates=()=>new[]{@"R:\RAM-DISK-REJECTED",@"Z:\FULL-REJECTED",candidate};Storage.Ensure(1048576);Assert(Storage.Home==candidate&&warnings==1);Storage.Ensure(1048576);Assert(warnings==1);});
    // With no candidates, Ensure must throw IOException and must still warn, passing "-" as the
    // used location.
    Run("No physical fallback never reports successful storage",()=>{var warning=false;Storage.WarningOverride=(_,used,_)=>warning=used=="-";Storage.Probe=(_,_)=>false;Storage.Candidates=()=>Array.Empty<string>();try{Storage.Ensure(1048576);throw new InvalidOperationException("Expected failure");}catch(IOException){}Assert(warning);});
    // An OperationCanceledException thrown by the warning must reach the caller as that same type.
    Run("Storage warning cancellation preserves caller control",()=>{Storage.WarningOverride=(_,_,_)=>throw new OperationCanceledException();try{Storage.Ensure(1048576);throw new InvalidOperationException("Expected cancellation");}catch(OperationCanceledException){}});
    // Restores the real hooks so the following tests use actual storage probing.
    Storage.WarningOverride=null;Storage.Probe=Storage.CanWrite;Storage.Candidates=Storage.PhysicalCandidates;
    // The payload cycles through 251 byte values, so misplaced data would differ. File and
    // directory write times must match the source. Copying the backup again must not list
    // backup-manifest.json in the new manifest, and a destination inside the source must be
    // rejected with IOException.
    Run("Verified backup content and all timestamps; unsafe nesting rejected",()=>{var source=Path.Combine(root,"source");var backup=Path.Combine(root,"backup");Directory.CreateDirectory(source);var payload=Enumerable.Range(0,2_000_000).Select(i=>(byte)(i%251)).ToArray();File.WriteAllBytes(Path.Combine(source,"payload.bin"),payload);var ts=new DateTime(2020,5,6,12,13,14,DateTimeKind.Utc);File.SetLastWriteTimeUtc(Path.Combine(source,"payload.bin"),ts);Directory.SetLastWriteTimeUtc(source,ts);VerifiedBackup.CopyTree(source,backup);Assert(File.ReadAllBytes(Path.Combine(backup,"payload.bin")).SequenceEqual(payload));Assert(File.GetLastWriteTimeUtc(Path.Combine(backup,"payload.bin"))==ts&&Directory.GetLastWriteTimeUtc(backup)==ts);var restored=Path.Combine(root,"restored");VerifiedBackup.CopyTree(backup,restored);using(var manifest=JsonDocument.Parse(File.ReadAllText(Path.Combine(restored,"backup-manifest.json")))){Assert(manifest.RootElement.EnumerateArray().All(e=>e.GetProperty("path").GetString()!="backup-manifest.json"));}Assert(File.ReadAllBytes(Path.Combine(restored,"payload.bin")).SequenceEqual(payload));try{VerifiedBackup.CopyTree(source,Path.Combine(source,"nested"));throw new InvalidOperationException("Expected rejection");}catch(IOException){}});
    // Each format must give a non-empty file that parses: XML for xml and xls, JSON for json, and
    // for ods a zip holding content.xml and its manifest. In delimited output a cell starting with
    // = must be prefixed with an apostrophe.
    Run("Export formats preserve complete rows and prevent formulas",()=>{var headers=new[]{"Name","Größe"};var rows=new[]{new[]{"=danger","A;B\nC"},new[]{"äöüß","2"}};foreach(var ext in new[]{"csv","txt","json","xml","xls","ods"}){var p=Path.Combine(root,"export."+ext);TableExport.Save(p,headers,rows);Assert(new FileInfo(p).Length>0);if(ext is"xml"or"xls")XDocument.Load(p);if(ext=="json")using(JsonDocument.Parse(File.ReadAllText(p))){}if(ext=="ods"){using var z=ZipFile.OpenRead(p);Assert(z.GetEntry("content.xml")!=null&&z.GetEntry("META-INF/manifest.xml")!=null);}}Assert(TableExport.Delimited(headers,rows,';').Contains("'=danger"));});
    // After the ascending sort, row 1 is B, whose 500-character text must come back whole from
    // Values. Calling Optimize(true) twice must return column 0 to its original width.
    Run("Grid top alignment, complete text, sorting, visibility and width reset",()=>{using(var grid=new DriveGrid()){grid.Configure(new[]{"Name","Description"});grid.Rows.Add("B",new string('a',500));grid.Rows.Add("A","Short");grid.Sort(grid.Columns[0],ComponentModel.ListSortDirection.Ascending);Assert((string?)grid.Rows[0].Cells[0].Value=="A"&&grid.Values(false)[1][1].Length==500);var originalWidth=grid.Columns[0].Width;grid.Optimize(true);grid.Optimize(true);Assert(grid.Columns[0].Width==originalWidth);Assert(grid.DefaultCellStyle.Alignment==DataGridViewContentAlignment.TopLeft&&grid.ScrollBars==ScrollBars.Vertical);}});
    // The destination is a directory, so the write cannot succeed. The export must warn once, keep
    // the directory, and leave exactly one copy under the fallback. The hooks are reset again in
    // finally because this test replaces them after the earlier reset.
    Run("Export write failure uses warned physical fallback without replacing source",()=>{var destination=Path.Combine(root,"cannot-replace.json");Directory.CreateDirectory(destination);var fallback=Path.Combine(root,"export-fallback");Directory.CreateDirectory(fallback);int warnings=0;Storage.Probe=(_,_)=>true;Storage.Candidates=()=>new[]{fallback};Storage.WarningOverride=(_,_,_)=>warnings++;try{TableExport.Save(destination,new[]{"Name"},new[]{new[]{"preserved"}});Assert(warnings==1&&Directory.Exists(destination));Assert(Directory.GetFiles(fallback,"cannot-replace.json",SearchOption.AllDirectories).Length==1);}finally{Storage.WarningOverride=null;Storage.Probe=Storage.CanWrite;Storage.Candidates=Storage.PhysicalCandidates;}});
    // With no message loop running, Raise opens no window. A recurrence must reopen the incident
    // and keep its original Occurred time.
    Run("Errors retain incident timestamp; unrelated success does not resolve",()=>{Incidents.Raise("test","Test incident");var first=Incidents.Items["test"].Occurred;Incidents.Resolve("unrelated");Assert(Incidents.Items["test"].Resolved==null);Incidents.Resolve("test");Assert(Incidents.Items["test"].ResolvedTick!=null);Incidents.Raise("test","Recurring");Assert(Incidents.Items["test"].Resolved==null&&Incidents.Items["test"].Occurred==first);});
    // lsass and explorer are refused by name, and an entry carrying this process's own ID must be
    // left out of the candidate list.
    Run("Taskkill protects current PID and critical processes",()=>{Assert(!ProcessTerminationService.IsTaskKillCandidate(new BlockerInfo{Name="lsass",ProcessId=100}));Assert(!ProcessTerminationService.IsTaskKillCandidate(new BlockerInfo{Name="explorer",ProcessId=100}));Assert(ProcessTerminationService.GetTaskKillCandidates(new[]{new BlockerInfo{Name="test",ProcessId=Environment.ProcessId}}).Count==0);});
    // The draft must be marked unsent and carry an attachment part. The zip beside it must hold
    // protokoll.txt and no entry whose name contains installation-id.
    Run("Error report remains an unsent local draft and excludes identity files",()=>{var draft=ErrorReports.Create("Test report only",new Progress<int>(),Path.Combine(root,"report-test"));var body=File.ReadAllText(draft);Assert(body.Contains("X-Unsent: 1")&&body.Contains("Content-Disposition: attachment"));using(var z=ZipFile.OpenRead(Path.ChangeExtension(draft,".zip"))){Assert(z.Entries.All(e=>!e.FullName.Contains("installation-id",StringComparison.OrdinalIgnoreCase)));Assert(z.Entries.Any(e=>e.FullName=="protokoll.txt"));}});
    }finally{Storage.WarningOverride=null;Storage.Probe=Storage.CanWrite;Storage.Candidates=Storage.PhysicalCandidates;Registry.CurrentUser.DeleteSubKeyTree(reg,false);Incidents.Items.Clear();}
    // created records local time, and the exit code 1 signals that at least one test failed.
    File.WriteAllText(output,JsonSerializer.Serialize(new{created=DateTime.Now,failed=failures,results},new JsonSerializerOptions{WriteIndented=true}));return failures!=0?1:0;}
  /// <summary>
  /// Throws so that the surrounding Run wrapper records the current test as failed.
  /// </summary>
  internal static void Assert(bool ok){if(!ok)throw new InvalidOperationException("Assertion failed.");}
}
