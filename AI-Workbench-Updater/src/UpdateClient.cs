/*
 * Checks a signed release manifest, downloads and verifies the matching package into a fresh work
 * folder, and hands it to a copy of the updater. Check returns the parsed release together with
 * the raw signed text. Download passes that raw text into the request.json it writes and returns
 * the work path. StartUpdater then launches the copied updater on that request and waits for a
 * "ready" marker file. On startup, RecoverIfNeeded reads data/update-pending.json and, if the
 * recorded owner process is gone, starts the updater in recover mode.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

static class ClientUpdate {
 public const int Protocol=1;
 const string Latest="https://updates.example/downloads/updates/latest.json";
 /// <summary>
 /// Reads the embedded public key used by ParseSigned; the manifest cannot be verified unless this
 /// resource is present.
 /// </summary>
 public static string PublicKey(){using(var r=new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("update-public-key.xml"))) return r.ReadToEnd();}
 /// <summary>
 /// Each call builds its own client with no proxy and no redirect following, so a redirect status
 /// makes EnsureSuccessStatusCode throw.
 /// </summary>
 static HttpClient Http(){return new HttpClient(new HttpClientHandler{UseProxy=false,AllowAutoRedirect=false}){Timeout=TimeSpan.FromMinutes(10)};}
 /// <summary>获取签名发布清单，远端错误报告为检查失败，失败状态绝不当作无更新。</summary>
 public static async Task<AvailableUpdate> Check(CancellationToken cancellation=default(CancellationToken)){
  using(var http=Http()){using(var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellation)){
  timeout.CancelAfter(TimeSpan.FromSeconds(20));
  // UTC ticks make every request URL differ. The registration disposes the response when the
  // 20-second token fires, which aborts a read that is stuck.
  using(var response=await http.GetAsync(Latest+"?t="+DateTime.UtcNow.Ticks,HttpCompletionOption.ResponseHeadersRead,timeout.Token)){response.EnsureSuccessStatusCode();using(timeout.Token.Register(response.Dispose))using(var body=await response.Content.ReadAsStreamAsync()){
   // The cap is 131072 bytes and is checked before each write: a body of exactly 131072 bytes
   // passes, one byte more throws.
   using(var buffer=new MemoryStream()){byte[] chunk=new byte[8192];int count;while((count=await body.ReadAsync(chunk,0,chunk.Length,timeout.Token))>0){if(buffer.Length+count>131072)throw new InvalidDataException("版本清单过大");
     buffer.Write(chunk,0,count);}
     // The raw envelope is kept alongside the parsed release so the same signed text reaches the
     // updater.
     string data=Encoding.UTF8.GetString(buffer.ToArray());return new AvailableUpdate{release=UpdateRelease.ParseSigned(data,PublicKey()),envelope=data};
   }}
  }}}
 }
 /// <summary>下载并校验更新；失败或取消都会删除半更新包。</summary>
 public static async Task<string> Download(string root,AvailableUpdate update,Action<string> progress,CancellationToken cancellation){
  UpdatePackage package=update.release.Select(ClientVersion.Load(root));
  // The random 32-hex-digit folder name keeps each download separate, and NoLinks checks the path
  // before it is created.
  string work=Path.Combine(root,"data","updates",Guid.NewGuid().ToString("N"));UpdateFiles.NoLinks(work);Directory.CreateDirectory(work);string archive=Path.Combine(work,"download.zip");
  try{
   using(var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellation)){timeout.CancelAfter(TimeSpan.FromMinutes(10));var token=timeout.Token;using(var http=Http())using(var response=await http.GetAsync(package.url,HttpCompletionOption.ResponseHeadersRead,token))using(token.Register(response.Dispose)){
   // Content-Length is only compared when the server sends it; otherwise the read loop enforces
   // the size.
   response.EnsureSuccessStatusCode();if(response.Content.Headers.ContentLength.HasValue&&response.Content.Headers.ContentLength.Value!=package.size)throw new InvalidDataException("更新包大小不匹配");
    using(var stream=await response.Content.ReadAsStreamAsync())using(var disk=new FileStream(archive,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,true)){byte[] buffer=new byte[65536];long done=0;int count,lastPercent=-1;
     // Progress fires once per whole-percent change. For a 20 MB package that is at most 101
     // calls, and done*100 stays a long.
     while((count=await stream.ReadAsync(buffer,0,buffer.Length,token))>0){done+=count;if(done>package.size)throw new InvalidDataException("更新包大小异常");await disk.WriteAsync(buffer,0,count,token);int percent=(int)(done*100/package.size);if(percent!=lastPercent){lastPercent=percent;progress("正在下载更新 "+percent+"%（"+(package.size/1048576.0).ToString("0.0")+" MB）");}}
    }}}
    // The caller's own cancellation is raised here even if the read loop ended normally.
    cancellation.ThrowIfCancellationRequested();
    // Length is checked first, then the SHA-256 text is compared exactly, with hashing moved to
    // the thread pool.
    if(new FileInfo(archive).Length!=package.size||await Task.Run(()=>UpdateFiles.Hash(archive))!=package.sha256)throw new InvalidDataException("更新包校验失败，当前版本未改变");
    // The updater and its config are copied into the work folder, so the updater that runs is the
    // copy, not the file in root.
    string updater=Path.Combine(work,"AI-Workbench-Updater.exe");File.Copy(Path.Combine(root,"AI-Workbench-Updater.exe"),updater);File.Copy(Path.Combine(root,"AI-Workbench-Updater.exe.config"),updater+".config");
    // Process id plus UTC start ticks identify this process even if the id is later reused;
    // OwnerAlive compares the same pair.
    using(var parent=Process.GetCurrentProcess()){var request=new UpdateRequest{root=root,archive=archive,envelope=update.envelope,kind=ReferenceEquals(package,update.release.app)?"app":"full",parentId=parent.Id,parentStarted=parent.StartTime.ToUniversalTime().Ticks,health=Guid.NewGuid().ToString("N")};
     UpdateJson.Save(Path.Combine(work,"request.json"),request);}
    return work;
  }catch{if(File.Exists(archive))File.Delete(archive);cancellation.ThrowIfCancellationRequested();throw;}
 }
 public static async Task StartUpdater(string work){using(Process process=Process.Start(new ProcessStartInfo(Path.Combine(work,"AI-Workbench-Updater.exe"),"--apply \""+Path.Combine(work,"request.json")+"\""){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden,WorkingDirectory=work})){
   // Polls 240 times at 250 ms, about 60 seconds, for the ready file.
   for(int i=0;i<240;i++){if(File.Exists(Path.Combine(work,"ready")))return;if(process.HasExited)throw new Exception("更新准备失败，请稍后重试（详情见 data/update-result.json）");await Task.Delay(250);}
   if(!process.HasExited){process.Kill();process.WaitForExit(3000);}throw new Exception("准备更新超时，已保持当前版本");}
 }
 /// <summary>
 /// Any lookup failure, such as no process with that id, counts as not alive.
 /// </summary>
 public static bool OwnerAlive(UpdatePending pending){try{using(Process p=Process.GetProcessById(pending.pid))return !p.HasExited&&p.StartTime.ToUniversalTime().Ticks==pending.started;}catch{return false;}}
 public static bool RecoverIfNeeded(string root,bool healthLaunch){
  string pendingPath=Path.Combine(root,"data","update-pending.json");if(!File.Exists(pendingPath))return false;UpdatePending pending=UpdateJson.Read<UpdatePending>(File.ReadAllText(pendingPath));UpdateTransaction.ValidateWork(root,pending.work);
  // With a live owner, a normal launch gets true and a health launch gets false.
  if(OwnerAlive(pending))return !healthLaunch;
  // The updater is taken from the parent of the work folder and receives root and this process id.
  string updater=Path.Combine(Path.GetDirectoryName(pending.work),"AI-Workbench-Updater.exe");UpdateFiles.NoLinks(updater);Process.Start(new ProcessStartInfo(updater,"--recover \""+root+"\" "+Process.GetCurrentProcess().Id){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden,WorkingDirectory=Path.GetDirectoryName(updater)});return true;
 }
}
class UpdateHealthReport{public string version{get;set;} public bool ready{get;set;} public string error{get;set;}}
