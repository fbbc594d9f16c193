/*
 * Wraps HTTP calls to the cloud service and to the local workbench backend, each over a fresh
 * client with no proxy and no redirect following. Post is the cloud path and turns every failure
 * into a ServiceException that carries the status. The local helpers check whether the backend is
 * idle. ShutdownIfIdle confirms the backend's identity and idleness before asking it to stop,
 * using the token the backend published.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

static class ClientTransport {
 static readonly JavaScriptSerializer Json=new JavaScriptSerializer();
 public static async Task<Dictionary<string,object>> Post(string server,string path,object body,string token=null) {
  using(var h=new HttpClientHandler{UseProxy=false,AllowAutoRedirect=false})
  using(var http=new HttpClient(h)){
   http.Timeout=TimeSpan.FromSeconds(25);
   if(token!=null)http.DefaultRequestHeaders.Add("Authorization","Bearer "+token);
   var r=await http.PostAsync(server+path,new StringContent(Json.Serialize(body),Encoding.UTF8,"application/json"));
   var text=await r.Content.ReadAsStringAsync();var data=new Dictionary<string,object>();
   // A body that is not JSON fails here even on a success code, and a null result leaves the empty
   // map in place.
   try{data=Json.Deserialize<Dictionary<string,object>>(text)??data;}catch{throw new ServiceException(r.StatusCode,"服务器返回异常，请稍后再试");}
   if(!r.IsSuccessStatusCode)throw new ServiceException(r.StatusCode,data.ContainsKey("error")?(string)data["error"]:"请求失败");
   return data;
  }
 }
 /// <summary>
 /// A 401 counts as done, and every other failure propagates.
 /// </summary>
 public static async Task Revoke(string server,string token) {try{await Post(server,"/api/agent/revoke",new{},token);}catch(ServiceException e){if(e.Status!=HttpStatusCode.Unauthorized)throw;}}
 public static async Task<bool> HasActiveJobs(string local) {
  using(var h=new HttpClientHandler{UseProxy=false,AllowAutoRedirect=false})
  using(var http=new HttpClient(h)){
   http.Timeout=TimeSpan.FromSeconds(5);
   using(var r=await http.GetAsync(local+"/api/update-status")){
    if(r.IsSuccessStatusCode)return (bool)Json.Deserialize<Dictionary<string,object>>(await r.Content.ReadAsStringAsync())["busy"];
    // Only a 404 triggers the fallback to the job list, and any other error status leaves the
    // state unknown.
    if(r.StatusCode!=HttpStatusCode.NotFound)throw new Exception("暂时无法确认任务状态，请稍后更新。");
   }
   var jobs=Json.Deserialize<Dictionary<string,object>>(await http.GetStringAsync(local+"/api/jobs"));int totalJobs=0;
   foreach(Dictionary<string,object> j in (IEnumerable)jobs["jobs"]){totalJobs++;string s=(string)j["status"];if(s=="queued"||s=="running"||s=="planning")return true;}
   // When 100 or more jobs are listed and none is active, the answer is treated as inconclusive
   // rather than idle.
   if(totalJobs>=100)throw new Exception("本机旧后台无法完整确认任务状态，请完成任务并关闭旧工作台后，再检查更新。");
   return false;
  }
 }
 public static async Task ShutdownIfIdle(string local,string expectedMachine) {
  using(var h=new HttpClientHandler{UseProxy=false,AllowAutoRedirect=false})
  using(var http=new HttpClient(h)){
   http.Timeout=TimeSpan.FromSeconds(5);
   var bootstrap=Json.Deserialize<Dictionary<string,object>>(await http.GetStringAsync(local+"/api/bootstrap"));
   var machine=(Dictionary<string,object>)bootstrap["machine"];if((string)machine["id"]!=expectedMachine)throw new Exception("本机服务身份已变化，保持后台运行");
   if(await HasActiveJobs(local))throw new Exception("还有 AI 任务正在执行，请完成任务后再退出客户端。");
   // The bootstrap token is attached only after the identity and idle checks pass.
   http.DefaultRequestHeaders.Add("X-Workbench-Token",(string)bootstrap["token"]);
   using(var r=await http.PostAsync(local+"/api/shutdown",new StringContent("{}",Encoding.UTF8,"application/json")))if(!r.IsSuccessStatusCode)throw new Exception("后台暂时无法关闭，请等待任务完成后再退出。");
  }
 }
}
