/*
 * Starts a Windows Forms client. A self-test mode writes a JSON report and exits. Otherwise the
 * client finishes any interrupted update, keeps to one instance per session through a named mutex,
 * and runs ClientForm. A later launch signals the running instance and exits.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class Program {
  public static string Root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
  public static string Config = Path.Combine(Root,"data","cloud.json");
  public static JavaScriptSerializer Json = new JavaScriptSerializer();
  public static Icon AppIcon() {
    return Icon.ExtractAssociatedIcon(Application.ExecutablePath);
  }
  [STAThread]
  static void Main(string[] args) {
    ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
    // The report goes to the path in args[1]. It shows whether a current-user DPAPI round trip
    // returns "self-test", and whether runtime/python.exe and workbench/cloud_connector.py exist.
    if(args.Length>0 && args[0]=="--self-test") { var e=Encoding.UTF8.GetBytes("self-test");var p=ProtectedData.Protect(e,null,DataProtectionScope.CurrentUser);File.WriteAllText(args[1],Json.Serialize(new {dpapi=Encoding.UTF8.GetString(ProtectedData.Unprotect(p,null,DataProtectionScope.CurrentUser))=="self-test",runtime=File.Exists(Path.Combine(Root,"runtime","python.exe")),workbench=File.Exists(Path.Combine(Root,"workbench","cloud_connector.py"))})); return; }
    // Health is set only when there are exactly two arguments, "--update-health" and a value, and
    // it also forces background mode.
    var health=args.Length==2&&args[0]=="--update-health" ? args[1] : null;
    // When recovery returns true, or when it throws, the process exits before the mutex is taken.
    try { if(ClientUpdate.RecoverIfNeeded(Root,health!=null)) return; } catch(Exception x) { MessageBox.Show("更新恢复失败："+x.Message,"AI 工作台"); return; }
    bool owner; using(var mutex=new System.Threading.Mutex(true,@"Local\PrilevoAIWorkbenchCloudClient",out owner)) {
      var background=health!=null||(args.Length>0&&args[0]=="--background");
      // A second instance signals the update event for "--update-now" and the show event
      // otherwise. It ignores a failure to open the event.
      if(!owner) { try{ System.Threading.EventWaitHandle.OpenExisting(args.Length>0&&args[0]=="--update-now"?@"Local\PrilevoAIWorkbenchUpdate":@"Local\PrilevoAIWorkbenchShow").Set();}catch{} return; }
      Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
      using(var context=new ApplicationContext()) {
      using(var form=new ClientForm(background,health,false)) {
        // Reading Handle creates the window, so BeginInvoke can queue InitializeClient to run once
        // the message loop starts. Closing the form ends the loop.
        form.FormClosed+=(s,e)=>context.ExitThread();_=form.Handle;form.BeginInvoke((Action)(async()=>{await form.InitializeClient(background,health,args.Length>0&&args[0]=="--update-now");}));
        Application.Run(context);}} } }
}
