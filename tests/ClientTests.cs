/*
 * Drives the client end to end against real installs. Each test makes a fresh install folder with
 * Support.Install and opens a ClientForm through the Client wrapper on the shared UI thread. It
 * then checks the form's controls, the tray menu, the files under data and the local backend on
 * port 19180. Private fields of ClientForm are read and set by name through reflection, so
 * renaming a field such as agent, workbench, busy or Server breaks these tests without a compile
 * error. Tests that need a signed-in user start from LoggedIn.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// Jobs 1, 3-9, 12-15 and 17 of the client, through its window and tray menu.
public class ClientTests {
    /// <summary>
    /// Returns a fresh install where user has signed in. Any backend left by an earlier test is
    /// shut down first, so this client starts its own. The login must then open the workbench. The
    /// saved session stays in the root's data folder after the client is disposed, so a later
    /// Client on that root starts signed in. Each password is the user name followed by -password.
    /// </summary>
    internal static string LoggedIn(string user = "alice") {
        var root = Support.Install();
        Support.StopBackend();
        using (var client = new Client(root)) {
            client.Login(user, user + "-password");
            Assert.True(Support.Wait(client.WorkbenchVisible));
        }
        return root;
    }

    [Fact]
    public void StartOpensTheLoginOrTheWorkbenchAndBackgroundStaysInTheTray() {
        var root = Support.Install();
        // Without a saved session, a normal start shows the form itself, which is the login
        // window.
        using (var client = new Client(root)) Assert.True(Ui.Run(() => client.Form.Visible));
        root = LoggedIn();
        // With the session that LoggedIn saved, a normal start opens the workbench instead.
        using (var client = new Client(root)) Assert.True(Support.Wait(client.WorkbenchVisible));
        // hide: true is the background start. After two seconds neither window may be visible, yet
        // the tray state file must still report the saved session as authenticated.
        using (var client = new Client(root, hide: true)) {
            Thread.Sleep(2000);
            Assert.False(client.WorkbenchVisible() || Ui.Run(() => client.Form.Visible));
            Assert.True(Support.Wait(() => (bool)Support.Json(Path.Combine(root, "data", "tray-state.json"))["authenticated"]));
            // Signing out of Windows closes the tray client instead of being refused.
            var sessionEnd = new FormClosingEventArgs(CloseReason.WindowsShutDown, false);
            // OnFormClosing is protected, so it is invoked through reflection with a
            // WindowsShutDown reason, and the client must leave Cancel false.
            Ui.Run(() => typeof(Form).GetMethod("OnFormClosing", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(client.Form, new object[] { sessionEnd }));
            Assert.False(sessionEnd.Cancel);
        }
    }

    [Fact]
    public void LoginSavesTheProtectedTokenStartsTheConnectorAndOpensTheWorkbench() {
        var root = Support.Install();
        Support.StopBackend();
        using (var client = new Client(root)) {
            // An empty user name must be rejected with the message asking for every field, and a
            // wrong password with the bad-credentials message.
            client.Login("", "x");
            Assert.True(client.Shows("status", "请填写用户名、密码和电脑名称"));
            client.Login("alice", "wrong");
            Assert.True(client.Shows("status", "用户名或密码错误"));
            // A server that fails with an empty body is a failed request.
            var gateway = new System.Net.HttpListener();
            gateway.Prefixes.Add("http://127.0.0.1:19181/");
            gateway.Start();
            gateway.BeginGetContext(r => { var context = gateway.EndGetContext(r); context.Response.StatusCode = 502; context.Response.Close(); }, null);
            // Server is a private field of the form, and pointing it at the listener sends the
            // next login there.
            client.Set("Server", "http://127.0.0.1:19181");
            client.Login("alice", "alice-password");
            Assert.True(client.Shows("status", "请求失败"));
            gateway.Stop();
            // Back on the normal server the login succeeds. The assertions then check the server
            // saved in cloud.json, that no plain token key is kept, and that the protected token
            // decrypts to at least 16 characters, the length RuleTests requires.
            client.Set("Server", "https://service.example");
            client.Login("alice", "alice-password");
            Assert.True(Support.Wait(client.WorkbenchVisible));
            var config = Support.Json(Path.Combine(root, "data", "cloud.json"));
            Assert.Equal("https://ai.workbench.example", config["server"]);
            Assert.False(config.ContainsKey("token"));
            Assert.True(client.Token().Length >= 16);
            // agent holds the connector process, which must still be running, and the backend must
            // answer /api/bootstrap.
            Assert.False(client.Get<Process>("agent").HasExited);
            Assert.Contains("local-ai-workbench", Support.Backend("/api/bootstrap"));
        }
    }

    [Fact]
    public void SwitchingAccountChecksThePasswordAndRevokesTheOldToken() {
        var root = LoggedIn("alice");
        using (var client = new Client(root)) {
            var old = client.Token();
            // A failed switch must leave alice saved, while a successful one rewrites cloud.json
            // with bob.
            client.Login("bob", "wrong");
            Assert.True(client.Shows("status", "用户名或密码错误"));
            Assert.Equal("alice", Support.Json(Program.Config)["username"]);
            client.Login("bob", "bob-password");
            Assert.True(Support.Wait(() => (string)Support.Json(Program.Config)["username"] == "bob"));
            // The old token must then be refused with 401. Task.Wait wraps the ServiceException in
            // an AggregateException, hence the InnerException cast.
            var error = Assert.Throws<AggregateException>(() => ClientTransport.Post("https://ai.workbench.example", "/api/agent/revoke", new { }, old).Wait());
            Assert.Equal(System.Net.HttpStatusCode.Unauthorized, ((ServiceException)error.InnerException).Status);
        }
    }

    [Fact]
    public void LogoutRevokesTheTokenAndDeletesTheConfigEvenWhenTheServerIsDown() {
        var root = LoggedIn();
        using (var client = new Client(root)) {
            var token = client.Token();
            // After logout the config file is gone and the old token no longer works.
            client.Press("logout");
            Assert.True(client.Shows("status", "已退出，网页无法再访问这台电脑。"));
            Assert.False(File.Exists(Program.Config));
            Assert.Throws<AggregateException>(() => ClientTransport.Post("https://ai.workbench.example", "/api/agent/revoke", new { }, token).Wait());
        }
        // In the second case Server points at loopback port 9, where no service is expected.
        // Revocation fails, yet the config must still be deleted and the account label reset.
        root = LoggedIn();
        using (var client = new Client(root)) {
            client.Set("Server", "https://127.0.0.1:9");
            client.Press("logout");
            Assert.True(client.Shows("status", "服务器暂不可达"));
            Assert.False(File.Exists(Program.Config));
            Assert.Equal("尚未登录", client.Text("account"));
        }
    }

    [Fact]
    public void OpenWorkbenchAsksForTheLoginWithoutASessionAndReopensAfterClose() {
        using (var client = new Client(Support.Install())) {
            // Without a session, the window button only asks for a login.
            client.Click("打开本地工作台");
            Assert.True(client.Shows("status", "请先登录 PrilevoAI"));
        }
        using (var client = new Client(LoggedIn())) {
            Assert.True(Support.Wait(client.WorkbenchVisible));
            // Closing the workbench window must hide it without disposing the client form. The
            // tray item then opens it again, with the user name in its title as LocalWorkbench
            // sets it.
            Ui.Run(() => client.Get<LocalWorkbench>("workbench").Close());
            Assert.True(Support.Wait(() => !client.WorkbenchVisible()));
            Assert.False(Ui.Run(() => client.Form.IsDisposed));
            client.Menu("打开本地工作台");
            Assert.True(Support.Wait(client.WorkbenchVisible));
            Assert.Contains("alice", Ui.Run(() => client.Get<LocalWorkbench>("workbench").Text));
        }
    }

    [Fact]
    public void OpenWebStartsTheDefaultBrowserAtTheServer() {
        var dir = Support.Temp();
        var browser = Path.Combine(dir, "browser");
        // The BROWSER variable names a script that writes its first argument to the file named
        // opened. This shows which address the tray item asked the system to open. chmod makes the
        // script executable on the Unix host these tests run on.
        File.WriteAllText(browser, "#!/bin/sh\necho \"$1\" > \"" + dir + "/opened\"\n");
        Process.Start("chmod", "+x " + browser).WaitForExit();
        Environment.SetEnvironmentVariable("BROWSER", browser);
        using (var client = new Client(Support.Install())) {
            client.Menu("打开云端网页");
            Assert.True(Support.Wait(() => File.Exists(Path.Combine(dir, "opened"))));
            // The browser must receive the server address, not the local workbench address.
            Assert.Equal("https://service.example", File.ReadAllText(Path.Combine(dir, "opened")).Trim());
        }
    }

    [Fact]
    public void StartupCheckBoxAndTrayItemSetTheRunValueAndTheChoiceHolds() {
        var root = Support.Install();
        // Reads the per-user Run value that ClientPreferences.ApplyStartup writes; null means that
        // start at sign-in is off.
        Func<object> run = () => Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run").GetValue("PrilevoAIWorkbench");
        using (var client = new Client(root)) {
            // A fresh install has no startup.txt, which counts as on, so the first start writes
            // the value.
            Assert.Equal("\"" + Path.Combine(root, "AI-Workbench-Client.exe") + "\" --background", run());
            // Unticking the check box must delete the value and also untick the tray item, and
            // each tray click then flips the setting.
            Ui.Run(() => client.Get<CheckBox>("startup").Checked = false);
            Assert.Null(run());
            Assert.False(client.Get<ToolStripMenuItem>("startupMenu").Checked);
            client.Menu("开机自动启动");
            Assert.NotNull(run());
            client.Menu("开机自动启动");
            Assert.Null(run());
        }
        // A new client on the same root reads off from data/startup.txt, so the choice survives a
        // restart.
        using (var client = new Client(root)) {
            Assert.False(Ui.Run(() => client.Get<CheckBox>("startup").Checked));
            Assert.Null(run());
        }
    }

    [Fact]
    public void ShortcutsAreRewrittenWhenTheVersionChanges() {
        var root = Support.Install();
        var shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "PrilevoAI.url");
        // The desktop shortcut is deleted and an older branding version is recorded. Starting the
        // client must write the shortcut again and store the current version.
        File.Delete(shortcut);
        Directory.CreateDirectory(Path.Combine(root, "data"));
        File.WriteAllText(Path.Combine(root, "data", "branding-version.txt"), "0.9.0");
        using (new Client(root)) {
            Assert.Contains(Path.Combine(root, "AI-Workbench-Client.exe"), File.ReadAllText(shortcut));
            Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(root, "data", "branding-version.txt")));
        }
    }

    [Fact]
    public void StatusFollowsTheConnectorAndTheSavedSession() {
        var root = LoggedIn();
        using (var client = new Client(root, hide: true)) {
            // In the tray, the status names the server and the user, and the tooltip takes the
            // form that ClientShellPolicy.Tooltip gives.
            Assert.True(client.Shows("status", "已连接 https://ai.workbench.example：账号 alice"));
            Assert.True(Support.Wait(() => Ui.Run(() => client.Get<NotifyIcon>("tray").Text) == "PrilevoAI · alice"));
            Assert.True((bool)Support.Json(Path.Combine(root, "data", "tray-state.json"))["authenticated"]);
            // Killing the connector must change the status to stopped. Corrupting cloud.json must
            // make the client drop the session and write authenticated false to the tray state.
            client.Get<Process>("agent").Kill();
            Assert.True(client.Shows("status", "云端连接已停止"));
            File.WriteAllText(Program.Config, "{broken");
            Assert.True(client.Shows("status", "本地登录配置已删除或失效"));
            Assert.True(Support.Wait(() => !(bool)Support.Json(Path.Combine(root, "data", "tray-state.json"))["authenticated"]));
        }
        // A 64-character name pushes the tooltip past 63 characters, so it must be cut. A hidden
        // start always goes to the tray, and a visible start without a login must not.
        Assert.True(ClientShellPolicy.Tooltip(new string('a', 64)).Length <= 63);
        Assert.Equal("tray", ClientShellPolicy.Action(true, true));
        Assert.NotEqual("tray", ClientShellPolicy.Action(false, false));
    }

    [Fact]
    public void WatchdogRestartsAKilledBackend() {
        using (var client = new Client(LoggedIn())) {
            var token = Support.Backend("/api/bootstrap");
            client.Get<Process>("backend").Kill();
            // The test relies on each backend process answering bootstrap differently, so a
            // changed answer shows the killed one was replaced. While the port is closed the
            // request throws, which counts as not yet.
            Assert.True(Support.Wait(() => { try { return Support.Backend("/api/bootstrap") != token; } catch { return false; } }));
        }
    }

    [Fact]
    public void QuitIsRefusedWhileAJobRunsAndElseShutsTheBackendDown() {
        using (var client = new Client(LoggedIn())) {
            // backendMachine is filled once the client knows the backend's machine id; quitting
            // before that would test nothing.
            Assert.True(Support.Wait(() => client.Get<string>("backendMachine") != null));
            var job = UpdateJson.Read<System.Collections.Generic.Dictionary<string, object>>(Support.Backend("/api/jobs", "POST"))["id"];
            // An open job must block quit with the unfinished-task message and keep the form. Once
            // the job is finished, quit closes the form and the backend stops answering.
            client.Menu("退出 PrilevoAI");
            Assert.True(client.Shows("status", "还有 AI 任务正在执行，请完成任务后再退出客户端。"));
            Assert.False(Ui.Run(() => client.Form.IsDisposed));
            Support.Backend("/api/jobs/" + job + "/finish", "POST");
            client.Menu("退出 PrilevoAI");
            Assert.True(Support.Wait(() => Ui.Run(() => client.Form.IsDisposed)));
            Assert.ThrowsAny<Exception>(() => Support.Backend("/api/bootstrap"));
        }
    }

    [Fact]
    public void UpdateHealthLaunchReportsTheNewBackendAndWaitsForTheCommit() {
        var root = LoggedIn();
        // A random health token keeps the report file names of this run unique.
        var token = Guid.NewGuid().ToString("N");
        // While update-pending.json exists, the client must write a ready report with the version
        // plus a -backend file, and stay busy. Deleting the file lets busy and initializing clear.
        File.WriteAllText(Path.Combine(root, "data", "update-pending.json"), "{}");
        using (var client = new Client(root, hide: true, health: token)) {
            var report = Path.Combine(root, "data", "updates", "health-" + token + ".json");
            Assert.True(Support.Wait(() => File.Exists(report)));
            Assert.True((bool)Support.Json(report)["ready"]);
            Assert.Equal("1.0.0", Support.Json(report)["version"]);
            Assert.True(File.Exists(Path.Combine(root, "data", "updates", "health-" + token + "-backend.json")));
            Assert.True(client.Get<bool>("busy"));
            File.Delete(Path.Combine(root, "data", "update-pending.json"));
            Assert.True(Support.Wait(() => !client.Get<bool>("busy") && !client.Get<bool>("initializing")));
        }
    }

    [Fact]
    public void SecondStartSignalShowsTheFirst() {
        using (var client = new Client(Support.Install(), hide: true)) {
            Assert.False(Ui.Run(() => client.Form.Visible));
            // Setting the named event from outside, as a second start does, must show the hidden
            // form with the login prompt.
            EventWaitHandle.OpenExisting(@"Local\PrilevoAIWorkbenchShow").Set();
            Assert.True(Support.Wait(() => Ui.Run(() => client.Form.Visible)));
            Assert.Contains("请先登录 PrilevoAI", client.Text("status"));
        }
    }
}
