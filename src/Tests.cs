/*
 * Runs self-checks on the installer engine and writes a single PASS or FAIL line to a report file,
 * setting exit code 1 on failure. RealPackage installs a supplied package into a throwaway folder
 * next to the report. Run builds small synthetic packages and goes through install, update,
 * rejection, rollback, state recovery, URL and HTTP checks in order, since later steps depend on
 * the installation state left by earlier ones. HTTP behaviour is faked by swapping
 * Engine.ClientFactory, and the finally block restores it. A static counter tallies passed checks
 * for the report.
 */
using System;
using L = NeotrieDistribution.Localization;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Windows.Forms;

namespace NeotrieDistribution {
public static class Tests {
    /// <summary>
    /// Incremented only by successful Assert calls. Nothing in the shown code resets it, so
    /// repeated runs in one process accumulate.
    /// </summary>
    private static int passed;
    /// <summary>
    /// The unique GUID folder keeps runs apart. The finally block deletes it whether or not the
    /// install succeeded, passing its parent as the owning root. The game itself is never started.
    /// </summary>
    public static void RealPackage(string manifest, string zip, string report) { var directory=Path.Combine(Path.GetDirectoryName(Path.GetFullPath(report)),"real-test-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(directory);try{var release=Engine.Json.Deserialize<Release>(File.ReadAllText(manifest));var state=Engine.InstallZip(directory,zip,release,System.Threading.CancellationToken.None);if(!File.Exists(Engine.Exe(directory,state.current)))throw new Exception("No existe el ejecutable instalado.");File.WriteAllText(report,"PASS: real Unity package "+release.version+" build "+release.build+". SHA-256, extraction, x64 PE, embedded version, installation state. Game was not launched.\r\n");}catch(Exception exception){File.WriteAllText(report,"FAIL: "+exception);Environment.ExitCode=1;}finally{Engine.DeleteOwned(Path.GetDirectoryName(directory),directory);}}
    private static void Assert(bool ok, string name) { if(!ok) throw new Exception("FAIL: " + name); passed++; }
    /// <summary>
    /// A check passes when the action throws any exception at all, and the exception itself is
    /// discarded.
    /// </summary>
    private static void Reject(Action action, string name) { bool rejected=false; try { action(); } catch { rejected=true; } Assert(rejected, name); }
    /// <summary>
    /// Builds a three-entry test package: a 128-byte stub executable, a 3-byte placeholder and a
    /// version marker. The marker is a 4-byte length prefix followed by the ASCII version, so
    /// "5.0.12" gives 4+6=10 bytes and an unpacked total of 128+3+10=141. A non-null badPath adds
    /// one extra one-byte entry under that name.
    /// </summary>
    private static Release Package(string zip, string version, int build, string badPath) {
        long total=0;
        using(var archive=System.IO.Compression.ZipFile.Open(zip,System.IO.Compression.ZipArchiveMode.Create)){ var pe=new byte[128]; pe[0]=0x4d; pe[1]=0x5a; pe[60]=0x40; pe[0x40]=0x50; pe[0x41]=0x45; pe[0x44]=0x64; pe[0x45]=0x86; var marker=new byte[4+version.Length]; Array.Copy(BitConverter.GetBytes(version.Length),marker,4); Array.Copy(System.Text.Encoding.ASCII.GetBytes(version),0,marker,4,version.Length); var entries=new Dictionary<string,byte[]>{{"Neotrie-test/Neotrie.exe",pe},{"Neotrie-test/UnityPlayer.dll",new byte[]{1,2,3}},{"Neotrie-test/Neotrie_Data/globalgamemanagers",marker}}; if(badPath!=null) entries.Add(badPath,new byte[]{8});
            foreach(var entry in entries){var item=archive.CreateEntry(entry.Key);using(var stream=item.Open())stream.Write(entry.Value,0,entry.Value.Length);total+=entry.Value.Length;}}
        // The hash and size are taken only after the using block has disposed the archive, so they
        // describe the finished file on disk.
        return new Release{schema=1,version=version,build=build,url="https://www2.campus.example/neotrie/downloads/windows/releases/test.zip",sha256=Engine.Hash(zip),size=new FileInfo(zip).Length,unpackedSize=total,entryPoint="Neotrie-test/Neotrie.exe",notes="Prueba",minLauncherVersion="1.0.0"};
    }
    public static void Run(string report) {
        // A fresh GUID-named root beside the report holds every file the run creates, so the
        // finally block can remove everything at once.
        var root = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(report)),"test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try {
            // A length above 1000 characters is the test's evidence that each embedded text is
            // real content and not a stub.
            foreach(string language in new[]{"es","en"}) { Assert(Legal.Read(false,language).Length>1000,"embedded licence "+language); Assert(Legal.Read(true,language).Length>1000,"embedded privacy "+language); }
            var installForm = L.SetupForm();
            // Controls are looked up by name, so renaming them in the setup form makes these casts
            // fail and the whole run report FAIL.
            try { var legalConsent=(CheckBox)installForm.Controls["acceptLicence"]; var installButton=(Button)installForm.Controls["install"]; Assert(!legalConsent.Checked && !installButton.Enabled,"no preselected licence consent"); legalConsent.Checked=true; Assert(installButton.Enabled,"acceptance enables installation"); legalConsent.Checked=false; Assert(!installButton.Enabled,"revoking acceptance disables installation"); }
            finally { if(installForm!=null)installForm.Dispose(); }
            Legal.SaveAcceptance(Path.Combine(root,"legal-test")); Assert(File.Exists(Path.Combine(root,"legal-test","legal","acceptance.json")),"local acceptance receipt");
            // Clearing the synchronization context that creating the form may have installed means
            // continuations of the async Engine calls, blocked on later with GetResult, are not
            // posted to a message loop. The language is restored after the interface checks.
            System.Threading.SynchronizationContext.SetSynchronizationContext(null);Assert(L.Detect("es-ES")=="es"&&L.Detect("es-MX")=="es","Spanish display language variants");Assert(L.Detect("en-GB")=="en"&&L.Detect("fr-FR")=="en","English default for other languages");var originalLanguage=L.Language;L.Language="en";Assert(L.T("Jugar")=="Play","English interface");L.Language="es";Assert(L.T("Jugar")=="Jugar","Spanish interface");L.Language=originalLanguage;var install=Path.Combine(root,"app"); string a=Path.Combine(root,"a.zip"),b=Path.Combine(root,"b.zip");
            // Both packages carry the same version and differ only in build (274 vs 275), which
            // isolates the build comparison.
            var r1=Package(a,"5.0.12",274,null);var r2=Package(b,"5.0.12",275,null); Assert(Engine.Newer(r2,r1),"same version newer build"); Assert(!Engine.Newer(r1,r2),"older build");
            var state=Engine.InstallZip(install,a,r1,System.Threading.CancellationToken.None);Assert(File.Exists(Engine.Exe(install,state.current)),"initial installation");var first=state.current.folder;
            // User documents must be outside the application folder. This preserves a simulated document.
            File.WriteAllText(Path.Combine(root,"user-document.neot"),"keep me");state=Engine.InstallZip(install,b,r2,System.Threading.CancellationToken.None);Assert(state.previous.folder==first&&state.current.release.build==275,"update retains previous");Assert(File.ReadAllText(Path.Combine(root,"user-document.neot"))=="keep me","documents preserved");var second=state.current.folder;
            // Only the expected hash is changed to one that cannot match the file. A rejected
            // install must leave the second installation current.
            var corrupt=Package(Path.Combine(root,"bad-hash.zip"),"5.0.13",276,null);corrupt.sha256=new string('0',64);Reject(()=>Engine.InstallZip(install,Path.Combine(root,"bad-hash.zip"),corrupt,System.Threading.CancellationToken.None),"hash mismatch");Assert(Engine.ReadState(install).current.folder==second,"hash failure preserves current");
            // The six paths cover parent traversal, a rooted path, a drive letter, nested
            // traversal, a colon inside a name and a reserved device name.
            foreach(string bad in new[]{"../escape.exe","/absolute.exe","C:/absolute.exe","folder/../../escape.exe","Neotrie-test/file:stream","Neotrie-test/CON.txt"}) Reject(()=>Engine.SafePath(install,bad),"path protection: "+bad);
            // The only difference from a valid package is the extra "../escape.exe" entry. The
            // versions folder is then checked for a file that landed one level up.
            var attack=Path.Combine(root,"attack.zip");var attackRelease=Package(attack,"5.0.13",276,"../escape.exe");Reject(()=>Engine.InstallZip(install,attack,attackRelease,System.Threading.CancellationToken.None),"zip traversal");Assert(!File.Exists(Path.Combine(install,"versions","escape.exe")),"no file escaped extraction");Assert(Engine.ReadState(install).current.folder==second,"extraction failure preserves current");
            // The token is created already cancelled, so any cancellation check inside InstallZip
            // must throw.
            System.Threading.CancellationToken canceled=new System.Threading.CancellationToken(true);
            Reject(()=>Engine.InstallZip(install,a,r1,canceled),"cancellation");Assert(Engine.ReadState(install).current.folder==second,"cancel preserves current");
            // Only the manifest version is edited after hashing, so the hash still matches and
            // only the embedded-marker comparison can reject it.
            var mismatch=Package(Path.Combine(root,"mismatch.zip"),"5.0.14",277,null);mismatch.version="5.0.15";Reject(()=>Engine.InstallZip(install,Path.Combine(root,"mismatch.zip"),mismatch,System.Threading.CancellationToken.None),"embedded version mismatch");
            // Swapping current and previous by hand and writing the state is how rollback is
            // exercised here.
            var previous=state.current;state.current=state.previous;state.previous=previous;Engine.WriteState(install,state);Assert(Engine.ReadState(install).current.folder==first,"rollback");
            // The assertion expects the state from before the rollback write, with second as
            // current. This requires WriteState to keep the prior contents as a backup that
            // ReadState falls back to.
            File.WriteAllText(Path.Combine(install,"installed.json"),"broken");Assert(Engine.ReadState(install).current.folder==second,"atomic backup recovery");
            Reject(()=>Engine.SafeUrl("http://www2.campus.example/neotrie/downloads/windows/a.zip"),"HTTPS only");Reject(()=>Engine.SafeUrl("https://example.com/a.zip"),"trusted host only");
            // Two folders means only the two successful installs remain. The hash, traversal,
            // cancel and mismatch attempts must each leave no staging folder behind.
            Assert(Directory.GetDirectories(Path.Combine(install,"versions")).Length==2,"failed staging cleaned");
            // Each response delivers 3 bytes and declares 3, matching the expected size passed to
            // Download.
            Engine.ClientFactory=()=>new HttpClient(new ResponseHandler(new byte[]{1,2,3},3,false));
            string downloaded=Path.Combine(root,"download.zip");Engine.Download(r1.url,downloaded,3,null,System.Threading.CancellationToken.None).GetAwaiter().GetResult();Assert(File.ReadAllBytes(downloaded).Length==3,"HTTP download stream");
            // The body now has 2 bytes while the header still declares 3, so Download must detect
            // the short stream.
            Engine.ClientFactory=()=>new HttpClient(new ResponseHandler(new byte[]{1,2},3,false));
            Reject(()=>Engine.Download(r1.url,Path.Combine(root,"truncated.zip"),3,null,System.Threading.CancellationToken.None).GetAwaiter().GetResult(),"truncated HTTP response");
            // The handler throws on every request, so Fetch must fail while the existing local
            // installation stays readable.
            Engine.ClientFactory=()=>new HttpClient(new ResponseHandler(new byte[0],0,true));Reject(()=>Engine.Fetch(System.Threading.CancellationToken.None).GetAwaiter().GetResult(),"server unavailable");Assert(Engine.ReadState(install).current!=null,"offline installation available");
            // The served manifest is r2 serialised, so a successful fetch returns build 275.
            var manifest=System.Text.Encoding.UTF8.GetBytes(Engine.Json.Serialize(r2));Engine.ClientFactory=()=>new HttpClient(new ResponseHandler(manifest,manifest.Length,false));Assert(Engine.Fetch(System.Threading.CancellationToken.None).GetAwaiter().GetResult().build==275,"manifest fetch and validation");
            // A manifest whose package lies on another host fails validation as a whole.
            r2.url="https://example.com/neotrie/downloads/windows/b.zip";var foreign=System.Text.Encoding.UTF8.GetBytes(Engine.Json.Serialize(r2));Engine.ClientFactory=()=>new HttpClient(new ResponseHandler(foreign,foreign.Length,false));Reject(()=>Engine.Fetch(System.Threading.CancellationToken.None).GetAwaiter().GetResult(),"manifest with a foreign package host");
            // A sibling whose name only starts with the root's name is still outside it.
            var outside=Directory.CreateDirectory(install+"-other").FullName;Reject(()=>Engine.DeleteOwned(install,outside),"delete outside root");Assert(Directory.Exists(outside),"folder outside root kept");
            // The count reflects only Assert calls. Reject adds one through its own Assert.
            File.WriteAllText(report,"PASS: "+passed+" checks. Installation, update, rollback, corrupt hash, ZIP traversal, cancellation, state recovery, URL validation.\r\n");
        } catch(Exception exception) { File.WriteAllText(report,"FAIL: "+exception); Environment.ExitCode=1; }
        finally { Engine.ClientFactory=()=>new HttpClient(); Engine.DeleteOwned(Path.GetDirectoryName(root),root); }
    }
    /// <summary>
    /// Checks cancellation first, then the failure flag, and otherwise returns 200 with the given
    /// bytes. The declared ContentLength may deliberately differ from the real body length.
    /// </summary>
    sealed class ResponseHandler : HttpMessageHandler { private readonly byte[] bytes; private readonly long length; private readonly bool fail; public ResponseHandler(byte[] b,long size,bool failure){bytes=b;length=size;fail=failure;} protected override System.Threading.Tasks.Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,System.Threading.CancellationToken token){ token.ThrowIfCancellationRequested(); if(fail) throw new HttpRequestException("Simulated network unavailable"); var response=new HttpResponseMessage(System.Net.HttpStatusCode.OK){RequestMessage=request,Content=new ByteArrayContent(bytes)}; response.Content.Headers.ContentLength=length; return System.Threading.Tasks.Task.FromResult(response);} }
}
}
