/*
 * A tray-resident Windows form that signs a computer in to a remote service, keeps a local Python
 * backend on loopback port 19180 and a cloud connector process running, and installs client
 * updates. The constructor builds the window and tray menu and starts a 1.5-second timer;
 * InitializeClient then restores any saved session, starts the processes and decides whether to
 * open the workbench. Each timer tick polls two named events that other processes set, re-reads
 * the session and status files, and re-checks the backend every 8 seconds. The flags busy,
 * initializing, quitting and exitReady are shared by login, logout, update and close so these
 * actions refuse to overlap.
 */
using System;
using System.Drawing;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Security.Cryptography;

internal class ClientForm : Form {
    private readonly TextBox username = new TextBox();
    private readonly TextBox password = new TextBox();
    private readonly TextBox alias = new TextBox();
    private readonly Label status = new Label();
    private readonly Label account = new Label();
    private readonly Label updateStatus = new Label();
    private readonly Button connect = new Button();
    private readonly Button logout = new Button();
    private readonly Button updateButton = new Button();
    private readonly CheckBox startup = new CheckBox();
    private readonly NotifyIcon tray = new NotifyIcon();
    private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
    /// <summary>
    /// Both events are named, so another process in the same session can set them, and they are
    /// auto-reset, so one Set is consumed by exactly one WaitOne(0) poll in the timer tick.
    /// </summary>
    private readonly EventWaitHandle showEvent = new EventWaitHandle(false,
        EventResetMode.AutoReset, @"Local\PrilevoAIWorkbenchShow");
    private readonly EventWaitHandle updateEvent = new EventWaitHandle(false,
        EventResetMode.AutoReset, @"Local\PrilevoAIWorkbenchUpdate");
    /// <summary>
    /// Non-null only while UpdateNow is running, which lets a second UpdateNow call cancel the
    /// running one instead of starting another.
    /// </summary>
    private CancellationTokenSource updateCancellation;
    /// <summary>
    /// Non-null when the process was launched to verify a freshly installed version; StartPython
    /// then flags the backend and records its process id.
    /// </summary>
    private readonly string healthToken;
    private readonly ToolStripMenuItem startupMenu = new ToolStripMenuItem("开机自动启动");
    private ClientSession session;
    private LocalWorkbench workbench;
    /// <summary>
    /// Guards OpenWorkbench against re-entry while it awaits EnsureBackend.
    /// </summary>
    private bool openingWorkbench;
    private bool backendCheckBusy;
    private bool initializing = true;
    /// <summary>
    /// Set when a request to open the workbench arrives during initialization, so InitializeClient
    /// opens it instead of staying in the tray.
    /// </summary>
    private bool openAfterInitialize;
    /// <summary>
    /// MinValue makes the first eligible timer tick pass the 8-second backend check at once.
    /// </summary>
    private DateTime lastBackendCheck = DateTime.MinValue;
    /// <summary>
    /// The last JSON written to tray-state.json; WriteTrayState skips the file write when nothing
    /// changed.
    /// </summary>
    private string lastTrayState;
    private Process agent;
    private Process backend;
    /// <summary>
    /// Recorded only when this process started the backend; StopOwnedBackend refuses to shut the
    /// backend down without it.
    /// </summary>
    private string backendMachine;
    private bool quitting;
    private bool busy;
    private bool exitReady;
    /// <summary>
    /// Replaced by the saved "server" value whenever LoadConfig runs.
    /// </summary>
    private string Server = "https://service.example";
    private readonly bool background;

    public ClientForm(bool hide, string health = null, bool updateNow = false) {
        healthToken = health;
        background = hide;
        Text = "PrilevoAI · 账号与连接";
        Icon = Program.AppIcon();
        ClientSize = new Size(470, 625);
        Font = new Font("Microsoft YaHei UI", 9F);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(247, 244, 251);

        Controls.Add(new PictureBox { Image = Icon.ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom,
            Location = new Point(32, 22), Size = new Size(48, 48) });
        Controls.Add(new Label { Text = "PrilevoAI", Font = new Font(Font.FontFamily, 23), AutoSize = true,
            Location = new Point(94, 25), ForeColor = Color.FromArgb(86, 44, 145) });
        Controls.Add(new Label { Text = "登录一次，连接你的电脑与 AI。关闭窗口后保持后台运行。",
            AutoSize = true, Location = new Point(32, 80), ForeColor = Color.DimGray });
        AddField("用户名", username, 110);
        AddField("密码", password, 179);
        password.UseSystemPasswordChar = true;
        AddField("电脑显示名称", alias, 248);
        alias.Text = Environment.MachineName;
        alias.MaxLength = 60;
        username.MaxLength = 64;
        startup.Text = "开机自动启动（仅驻留托盘）";
        startup.SetBounds(32, 322, 300, 25);
        // The initial Checked value is set before the CheckedChanged handler is attached, so
        // loading the saved preference does not call SetStartup.
        startup.Checked = ClientPreferences.StartupEnabled(Program.Root);
        Controls.Add(startup);
        startup.CheckedChanged += (s, e) => SetStartup();

        connect.Text = "登录并连接";
        connect.SetBounds(32, 360, 260, 38);
        connect.Click += async (s, e) => await Login();
        Controls.Add(connect);
        // Pressing Enter in any field triggers the login button.
        AcceptButton = connect;
        var open = new Button { Text = "打开本地工作台" };
        open.SetBounds(304, 360, 132, 38);
        open.Click += async (s, e) => await OpenWorkbench();
        Controls.Add(open);

        status.SetBounds(32, 417, 404, 45);
        status.ForeColor = Color.FromArgb(100, 59, 149);
        Controls.Add(status);
        account.SetBounds(32, 470, 260, 24);
        account.ForeColor = Color.DimGray;
        Controls.Add(account);
        logout.Text = "退出此账号";
        logout.SetBounds(322, 466, 114, 29);
        logout.Click += async (s, e) => await Logout();
        Controls.Add(logout);

        Controls.Add(new Label { Text = "客户端版本 " + ClientVersion.Load(Program.Root).version, Location = new Point(32, 523),
            AutoSize = true, ForeColor = Color.DimGray });
        updateButton.Text = "检查并更新";
        updateButton.SetBounds(322, 513, 114, 32);
        updateButton.Click += async (s, e) => await UpdateNow();
        Controls.Add(updateButton);
        updateStatus.SetBounds(32, 555, 404, 58);
        updateStatus.ForeColor = Color.FromArgb(100, 59, 149);
        updateStatus.Text = "正在检查新版本…";
        Controls.Add(updateStatus);

        tray.Icon = Program.AppIcon();
        tray.Text = "PrilevoAI";
        tray.Visible = true;
        tray.DoubleClick += async (s, e) => await OpenWorkbench();
        var menu = new ContextMenuStrip();
        menu.Items.Add("打开本地工作台", null, async (s, e) => await OpenWorkbench());
        menu.Items.Add("账号与连接", null, (s, e) => Reveal());
        menu.Items.Add("打开云端网页", null, (s, e) => OpenWeb());
        menu.Items.Add(new ToolStripSeparator());
        // The tray item only mirrors the checkbox; clicking it flips the checkbox, whose
        // CheckedChanged handler runs SetStartup, which copies the state back to this item.
        startupMenu.Checked = startup.Checked;
        startupMenu.Click += (s, e) => startup.Checked = !startup.Checked;
        menu.Items.Add(startupMenu);
        menu.Items.Add("检查并更新", null, async (s, e) => { Reveal(); await UpdateNow(); });
        menu.Items.Add(new ToolStripSeparator());
        // Setting quitting first is what makes FormClosing really exit instead of just hiding the
        // window.
        menu.Items.Add("退出 PrilevoAI", null, (s, e) => { quitting = true; Close(); });
        tray.ContextMenuStrip = menu;
        // Closing works as a small state machine. A Windows shutdown exits at once. A normal close
        // only hides the window. A quit while busy or initializing is refused. Otherwise the first
        // pass cancels the close, stops the processes, sets exitReady and posts a second Close,
        // which reaches the final disposal branch.
        FormClosing += async (s, e) => {
            if (e.CloseReason == CloseReason.WindowsShutDown) { quitting = true; exitReady = true; }
            if (!quitting) {
                // Cancel has to be set before the first await, because the caller reads it as soon
                // as the async handler returns at that await.
                e.Cancel = true;
                Hide();
            } else if ((busy || initializing) && !exitReady) {
                e.Cancel = true;
                quitting = false;
                Reveal();
            } else if (!exitReady) {
                // The close is cancelled here and retried through BeginInvoke after the awaits,
                // because this close has already been refused by the time the stops finish.
                e.Cancel = true;
                try {
                    await StopOwnedBackend();
                    StopAgent();
                    CloseWorkbench();
                    exitReady = true;
                    BeginInvoke(new Action(Close));
                } catch (Exception x) {
                    quitting = false;
                    status.Text = x.Message;
                    Reveal();
                }
            } else {
                CloseWorkbench();
                timer.Stop();
                tray.Visible = false;
                tray.Dispose();
                showEvent.Dispose();
                updateEvent.Dispose();
            }
        };
        timer.Interval = 1500;
        // The async handler can still be awaiting when the next tick fires, so the steps below use
        // the busy flags rather than relying on the timer to serialize them.
        timer.Tick += async (s, e) => {
            if (showEvent.WaitOne(0)) {
                await OpenWorkbench();
            }
            CheckSession();
            ReadStatus();
            WriteTrayState();
            if (updateEvent.WaitOne(0)) {
                Reveal();
                await UpdateNow();
            }
            // Runs only with a session and no other operation active; backendCheckBusy keeps
            // overlapping ticks from starting a second check while one is still awaiting.
            if (session != null && !busy && !initializing && !backendCheckBusy
                    && (DateTime.UtcNow - lastBackendCheck).TotalSeconds >= 8) {
                lastBackendCheck = DateTime.UtcNow;
                backendCheckBusy = true;
                try {
                    await EnsureBackend();
                } catch (Exception x) {
                    status.Text = "本地工作台正在恢复：" + x.Message;
                } finally {
                    backendCheckBusy = false;
                }
            }
        };
        timer.Start();
    }

    public async Task InitializeClient(bool hide, string health, bool updateNow) {
        try {
            ClientPreferences.ApplyStartup(Program.Root, startup.Checked);
            // The marker holds the version that last created the shortcuts. For example, a marker
            // of "1.2.0" with a current version of "1.3.0" recreates the shortcuts and rewrites
            // the marker, so this happens once per version.
            var marker = Path.Combine(Program.Root, "data", "branding-version.txt");
            var version = ClientVersion.Load(Program.Root).version;
            if (!File.Exists(marker) || File.ReadAllText(marker) != version) {
                ClientPreferences.EnsureShortcuts(Program.Root);
                File.WriteAllText(marker, version);
            }
        } catch (Exception x) {
            status.Text = "快捷方式或自启设置未完成：" + x.Message;
        }
        if (health != null) {
            // The token is used in file names below. Anything other than exactly 32 lowercase hex
            // characters makes the process exit immediately without writing a report.
            if (!Regex.IsMatch(health, "^[a-f0-9]{32}$")) {
                quitting = true;
                exitReady = true;
                Close();
                return;
            }
            busy = true;
            connect.Enabled = false;
            logout.Enabled = false;
            updateButton.Enabled = false;
            // The report is ready when no config exists, or when the backend answers within 30
            // seconds; it is saved as health-<token>.json in either case.
            var report = new UpdateHealthReport { version = ClientVersion.Load(Program.Root).version };
            try {
                if (File.Exists(Program.Config)) {
                    LoadConfig();
                    using (var probe = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                        await EnsureBackend(probe.Token);
                }
                report.ready = true;
            } catch (Exception x) {
                report.error = "新版后台未能连接：" + x.Message;
            }
            UpdateJson.Save(Path.Combine(Program.Root, "data", "updates",
                "health-" + health + ".json"), report);
            // A failed health check leaves the window busy with the buttons disabled and shows the
            // error.
            if (!report.ready) { status.Text = report.error; return; }
            // Waits up to 240 × 250 ms = 60 seconds for update-pending.json to disappear. If it is
            // still there, this process exits and leaves the update in progress.
            for (var i = 0; i < 240 && File.Exists(Path.Combine(Program.Root, "data", "update-pending.json")); ++i)
                await Task.Delay(250);
            if (File.Exists(Path.Combine(Program.Root, "data", "update-pending.json"))) {
                quitting = true;
                exitReady = true;
                Close();
                return;
            }
            busy = false;
            connect.Enabled = true;
            logout.Enabled = true;
            updateButton.Enabled = true;
        }
        // Normal startup path, also reached after a passed health check once the pending update
        // file is gone.
        session = ClientSession.Load(Program.Root);
        if (session != null) {
            try {
                LoadConfig();
                await EnsureBackend();
                StartAgent();
            } catch (Exception x) {
                status.Text = "连接暂未就绪：" + x.Message;
            }
        } else {
            status.Text = "首次使用请登录。登录状态将保存在本机。";
        }
        // initializing must be cleared before OpenWorkbench and UpdateNow, because both return
        // early while it is set.
        initializing = false;
        WriteTrayState();
        if (updateNow) { Reveal(); await UpdateNow(); }
        else {
            // A hidden start stays in the tray only if no open request arrived during
            // initialization; otherwise ClientShellPolicy decides whether to open the workbench.
            if (ClientShellPolicy.Action(hide && !openAfterInitialize, session != null) != "tray") await OpenWorkbench();
            await CheckUpdates();
        }
    }

    private void AddField(string text, TextBox box, int top) {
        Controls.Add(new Label { Text = text, Location = new Point(32, top), AutoSize = true });
        box.SetBounds(32, top + 23, 404, 29);
        Controls.Add(box);
    }

    private void Reveal() { Show(); WindowState = FormWindowState.Normal; Activate(); }

    private async Task OpenWorkbench() {
        // Requests made during initialization are only remembered and are handled at the end of
        // InitializeClient.
        if (initializing) { openAfterInitialize = true; return; }
        if (openingWorkbench || busy) return;
        // The session is re-read before and after EnsureBackend, because the session file can
        // change or vanish while the backend check is awaited.
        RefreshSession();
        if (session == null) {
            status.Text = "请先登录 PrilevoAI，登录后将直接打开本地工作台。";
            Reveal();
            username.Focus();
            return;
        }
        openingWorkbench = true;
        try {
            await EnsureBackend();
            if (busy || quitting || IsDisposed) return;
            RefreshSession();
            if (session == null) { Reveal(); return; }
            StartAgent();
            if (workbench == null || workbench.IsDisposed) {
                var window = new LocalWorkbench(Program.Root, session.Username, Program.AppIcon());
                workbench = window;
                // The reference is cleared only if it still points at this window, so closing an
                // old window cannot clear a newer one.
                window.FormClosed += (s, e) => { if (workbench == window) workbench = null; WriteTrayState(); };
            }
            Hide();
            workbench.Show();
            workbench.WindowState = FormWindowState.Normal;
            workbench.Activate();
            WriteTrayState();
        } catch (Exception x) {
            status.Text = "打开工作台失败：" + x.Message;
            Reveal();
        }
        finally { openingWorkbench = false; }
    }

    private void CloseWorkbench() {
        if (workbench == null) return;
        var window = workbench;
        // The field is cleared before Close, so the window's FormClosed handler sees a different
        // reference and leaves the field alone.
        workbench = null;
        window.Close();
        window.Dispose();
    }

    private void ResetSession() {
        // Computed before anything is cleared, so the status message appears only when a session,
        // agent or window was actually active.
        var lostSession = session != null || agent != null || workbench != null;
        session = null;
        StopAgent();
        CloseWorkbench();
        account.Text = "尚未登录";
        connect.Text = "登录并打开工作台";
        if (lostSession)
            status.Text = "本地登录配置已删除或失效，双击托盘后重新登录。";
    }

    private void RefreshSession() {
        // A restored session for a different user or local id than the current one tears down the
        // old agent and workbench before the new session is adopted.
        var restored = ClientSession.Restore(Program.Root, ResetSession);
        if (session != null && restored != null &&
                (session.Username != restored.Username || session.LocalId != restored.LocalId))
            ResetSession();
        session = restored;
    }

    private void CheckSession() {
        if (initializing || busy) return;
        RefreshSession();
        // The tooltip is recomputed on every tick, so it follows logins and logouts made
        // elsewhere.
        tray.Text = ClientShellPolicy.Tooltip(session == null ? null : session.Username);
    }

    private void WriteTrayState() {
        try {
            // A snapshot of process id, version, login and window visibility; comparing the
            // serialized string with the last one avoids rewriting the file on every tick.
            var state = UpdateJson.Write(new {
                pid = Process.GetCurrentProcess().Id,
                version = ClientVersion.Load(Program.Root).version,
                authenticated = session != null,
                startup = startup.Checked,
                fallback_visible = Visible,
                workbench_visible = workbench != null && !workbench.IsDisposed && workbench.Visible,
                tray_visible = tray.Visible
            });
            if (state != lastTrayState) {
                UpdateFiles.AtomicWrite(Path.Combine(Program.Root, "data", "tray-state.json"),
                    Encoding.UTF8.GetBytes(state));
                lastTrayState = state;
            }
        } catch { }
    }

    private async Task CheckUpdates() {
        try {
            var update = await ClientUpdate.Check();
            if (busy || IsDisposed) return;
            if (update.release.IsNewerThan(ClientVersion.Load(Program.Root).version)) {
                updateButton.Text = "立即升级";
                updateStatus.Text = "发现新版本 " + update.release.version + "。" + update.release.notes;
            } else {
                updateStatus.Text = "已是最新版本。";
                // When no newer release exists, a saved update-result.json message replaces the
                // generic "up to date" text.
                var result = Path.Combine(Program.Root, "data", "update-result.json");
                if (File.Exists(result)) {
                    var saved = Program.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(result));
                    updateStatus.Text = (string)saved["message"];
                }
            }
        } catch { if (!busy && !IsDisposed) updateStatus.Text = "暂时无法检查更新，可稍后点击重试。"; }
    }

    private async Task UpdateNow() {
        // The same button and menu item both start and cancel, so a second call cancels the
        // running update.
        if (updateCancellation != null) { updateCancellation.Cancel(); return; }
        if (busy || initializing) return;
        busy = true;
        connect.Enabled = false;
        logout.Enabled = false;
        updateCancellation = new CancellationTokenSource();
        updateButton.Text = "取消更新";
        var stoppedForUpdate = false;
        string updateWork = null;

        try {
            try {
                updateStatus.Text = "正在检查新版本…";
                var cancellation = updateCancellation.Token;
                var update = await ClientUpdate.Check(cancellation);
                if (!update.release.IsNewerThan(ClientVersion.Load(Program.Root).version)) {
                    updateStatus.Text = "已是最新版本，无需更新。";
                    return;
                }
                // A release that needs a newer updater protocol than this client has cannot be
                // installed in place, so the user is sent to download it.
                if (update.release.minUpdater > ClientUpdate.Protocol) {
                    updateStatus.Text = "本次为重大升级，请打开网页下载安装最新版。";
                    return;
                }
                updateWork = await ClientUpdate.Download(Program.Root, update,
                    message => updateStatus.Text = message, cancellation);

                // The loop waits while the local backend reports running AI jobs, polling every 3
                // seconds, and can be cancelled during the delay.
                if (File.Exists(Program.Config)) {
                    while (await ClientTransport.HasActiveJobs("http://127.0.0.1:19180")) {
                        updateStatus.Text = "更新已准备好，正在等待 AI 任务完成。可取消本次更新。";
                        await Task.Delay(3000, cancellation);
                    }
                }
                // This check is needed when the loop above was skipped because no config exists.
                cancellation.ThrowIfCancellationRequested();
                // Once the updater has been started, cancelling is no longer offered.
                updateButton.Enabled = false;
                updateStatus.Text = "正在验证并准备更新，稍后自动重新连接…";
                // The order is start the updater, stop the agent, stop the owned backend, then
                // close with exitReady set so FormClosing goes straight to disposal.
                await ClientUpdate.StartUpdater(updateWork);
                StopAgent();
                stoppedForUpdate = true;
                await StopOwnedBackend();
                quitting = true;
                exitReady = true;
                Close();
            } catch (OperationCanceledException) {
                updateStatus.Text = "已取消本次更新，当前版本未改变。";
            } catch (Exception x) {
                updateStatus.Text = updateCancellation.IsCancellationRequested
                    ? "已取消本次更新，当前版本未改变。" : "更新未完成：" + x.Message;
                // A downloaded work directory gets a "cancel" file so it is not applied after the
                // failure.
                if (updateWork != null) {
                    try { File.WriteAllText(Path.Combine(updateWork, "cancel"), "cancel"); }
                    catch { }
                }
            }
            // If the agent was stopped but the exit was not reached, for example because
            // StopOwnedBackend threw, the backend and agent are started again.
            if (stoppedForUpdate && !exitReady && File.Exists(Program.Config)) {
                try { await EnsureBackend(); StartAgent(); }
                catch (Exception x) { status.Text = "重新连接失败：" + x.Message; }
            }
        }
        finally {
            // The form may have been disposed by the Close above, so the controls are only touched
            // when it still exists.
            if (updateCancellation != null) updateCancellation.Dispose();
            updateCancellation = null;
            if (!IsDisposed) {
                busy = false;
                connect.Enabled = true;
                logout.Enabled = true;
                updateButton.Enabled = true;
                updateButton.Text = "检查并更新";
            }
        }
    }

    private void OpenWeb() {
        try { Process.Start(new ProcessStartInfo(Server) { UseShellExecute = true }); }
        // Mono opens no URL by shell execute: the desktop's default browser through xdg-open.
        catch (System.ComponentModel.Win32Exception) { Process.Start("xdg-open", Server); }
    }

    private async Task<Dictionary<string, object>> EnsureBackend(CancellationToken cancellation = default(CancellationToken)) {
        // Proxy use and redirects are disabled, so the request goes straight to the loopback port
        // and a redirect is not followed.
        using (var http = new HttpClient(new HttpClientHandler { UseProxy = false,
                AllowAutoRedirect = false })) {
            http.Timeout = TimeSpan.FromSeconds(3);
            // Up to 35 attempts, 500 ms apart, each with a 3-second timeout. A refused connection
            // on the first attempt starts the backend; timeouts and later refusals just retry.
            for (var attempt = 0; attempt < 35; ++attempt) {
                cancellation.ThrowIfCancellationRequested();
                try {
                    var body = await http.GetStringAsync("http://127.0.0.1:19180/api/bootstrap");
                    var bootstrap = Program.Json.Deserialize<Dictionary<string, object>>(body);
                    // An answer without the expected app_id means another program holds the port.
                    // This generic exception is not caught by the handlers below, so it ends the
                    // loop at once.
                    if (bootstrap == null || !bootstrap.ContainsKey("app_id") || (string)bootstrap["app_id"] != "local-ai-workbench")
                        throw new Exception("端口 19180 被其他应用占用");
                    // The machine id is recorded only while this process's own backend child is
                    // alive, which is what allows StopOwnedBackend to shut it down later.
                    if (backend != null && !backend.HasExited)
                        backendMachine = (string)((Dictionary<string, object>)bootstrap["machine"])["id"];
                    return bootstrap;
                } catch (HttpRequestException) {
                    if (attempt == 0) backend = StartPython("-m workbench.desktop_backend");
                } catch (TaskCanceledException) {}
                await Task.Delay(500, cancellation);
            }
            throw new Exception("本机服务启动失败，请查看 data/service-error.log");
        }
    }

    private Process StartPython(string arguments) {
        // Runs the bundled pythonw.exe hidden from the install root, so no console window appears.
        var startInfo = new ProcessStartInfo(Path.Combine(Program.Root, "runtime", "pythonw.exe"), arguments) {
            WorkingDirectory = Program.Root, UseShellExecute = false,
            CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden
        };
        if (File.Exists(Program.Config)) {
            // Passes the saved local id to the child process so it can check it against its own
            // machine id.
            var config = ReadConfig();
            if (config.ContainsKey("local_id")) startInfo.EnvironmentVariables[
                "AI_WORKBENCH_EXPECTED_MACHINE_ID"] = (string)config["local_id"];
        }
        if (healthToken != null) startInfo.EnvironmentVariables["AI_WORKBENCH_UPDATE_CHECK"] = "1";
        var process = Process.Start(startInfo);
        // In health-check mode the backend's process id and start time in UTC ticks are saved next
        // to the health report.
        if (healthToken != null && arguments == "-m workbench.desktop_backend")
            UpdateJson.Save(Path.Combine(Program.Root, "data", "updates",
                "health-" + healthToken + "-backend.json"),
                new UpdatePending { pid = process.Id,
                    started = process.StartTime.ToUniversalTime().Ticks });
        return process;
    }

    private void StartAgent() {
        // An agent that is still running is kept, which makes repeated calls harmless.
        if (agent != null && !agent.HasExited) return;
        agent = StartPython("-m workbench.cloud_connector");
        status.Text = "正在连接服务器…";
    }

    private void StopAgent() {
        if (agent != null) {
            // The process can exit between the check and Kill, so errors are ignored; the wait is
            // capped at 4 seconds.
            try { if (!agent.HasExited) { agent.Kill(); agent.WaitForExit(4000); } }
            catch { }
            agent.Dispose();
            agent = null;
        }
    }

    private async Task StopOwnedBackend() {
        // Only a backend started by this process is stopped; a backend that was already running is
        // left alone.
        if (backend == null || backend.HasExited) return;
        if (string.IsNullOrEmpty(backendMachine))
            throw new Exception("本机后台仍在启动，请稍后再退出。");
        // The shutdown request carries the recorded machine id, and the wait runs on a pool thread
        // so the UI stays responsive for up to 6 seconds.
        await ClientTransport.ShutdownIfIdle("http://127.0.0.1:19180", backendMachine);
        await Task.Run(() => backend.WaitForExit(6000));
        // Throwing here makes FormClosing abandon the exit, so the process does not leave a
        // half-stopped backend behind.
        if (!backend.HasExited)
            throw new Exception("后台正在关闭，请稍后再次退出。");
        backend.Dispose();
        backend = null;
    }

    private void SetStartup() {
        try {
            ClientPreferences.ApplyStartup(Program.Root, startup.Checked);
            startupMenu.Checked = startup.Checked;
            WriteTrayState();
        } catch (Exception x) { status.Text = "开机启动设置失败：" + x.Message; }
    }

    private async Task Login() {
        if (busy || initializing) return;
        busy = true;
        connect.Enabled = false;
        logout.Enabled = false;
        var connected = false;
        try {
            if (string.IsNullOrWhiteSpace(username.Text) || string.IsNullOrEmpty(password.Text)
                    || string.IsNullOrWhiteSpace(alias.Text))
                throw new Exception("请填写用户名、密码和电脑名称");
            status.Text = "正在登录并连接…";
            // The backend must be up first, because enrollment needs the machine id it reports.
            var bootstrap = await EnsureBackend();
            var machine = (Dictionary<string, object>)bootstrap["machine"];
            if (File.Exists(Program.Config)) {
                var existing = ReadConfig();
                // When the saved account belongs to a different user, the new credentials are
                // checked with /api/login before the old token is revoked, so a wrong password
                // leaves the old enrollment in place.
                if ((string)existing["username"] != username.Text.Trim()) {
                    await Post("/api/login", new { username = username.Text.Trim(),
                        password = password.Text });
                    var old = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                        Convert.FromBase64String((string)existing["protected_token"]), null,
                        DataProtectionScope.CurrentUser));
                    await ClientTransport.Revoke(Server, old);
                }
            }
            var account = await Post("/api/agent/enroll", new { username = username.Text.Trim(),
                password = password.Text, machine_id = (string)machine["id"],
                alias = alias.Text.Trim(), hostname = Environment.MachineName });
            // The token is encrypted with DPAPI for the current Windows user, and the plaintext is
            // removed before the account is written to disk.
            account["protected_token"] = Convert.ToBase64String(ProtectedData.Protect(
                Encoding.UTF8.GetBytes((string)account["token"]), null,
                DataProtectionScope.CurrentUser));
            account.Remove("token");
            account["local_id"] = machine["id"];
            account["alias"] = alias.Text.Trim();
            Directory.CreateDirectory(Path.GetDirectoryName(Program.Config));
            // UTF-8 without a byte-order mark.
            File.WriteAllText(Program.Config, Program.Json.Serialize(account),
                new UTF8Encoding(false));
            password.Clear();
            // The workbench and agent are restarted, so the new agent starts after the new config
            // has been written.
            CloseWorkbench();
            StopAgent();
            StartAgent();
            session = ClientSession.Load(Program.Root);
            LoadConfig();
            connected = true;
        } catch (Exception x) { status.Text = x.Message; }
        finally { busy = false; connect.Enabled = true; logout.Enabled = true; }
        if (connected) await OpenWorkbench();
    }

    private void LoadConfig() {
        var config = ReadConfig();
        // Reading a missing "server" or "username" key throws, which callers report as a
        // connection error.
        Server = (string)config["server"]; username.Text = (string)config["username"];
        if (config.ContainsKey("alias")) alias.Text = (string)config["alias"];
        account.Text = "当前账号：" + username.Text; password.Clear();
        connect.Text = "重新登录并连接";
    }

    private Dictionary<string, object> ReadConfig() {
        return Program.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Program.Config, Encoding.UTF8));
    }

    private Task<Dictionary<string, object>> Post(string path, object body, string token = null) {
        return ClientTransport.Post(Server, path, body, token);
    }

    private async Task Logout() {
        if (busy || initializing) return;
        busy = true;
        logout.Enabled = false;
        try {
            var result = "已退出，网页无法再访问这台电脑。";
            // If the token cannot be decrypted, the outer catch reports the failure and the config
            // is kept. If the server cannot be reached, the config is still deleted and the
            // message says so.
            if (File.Exists(Program.Config)) {
                var config = ReadConfig();
                var token = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                    Convert.FromBase64String((string)config["protected_token"]), null,
                    DataProtectionScope.CurrentUser));
                try { await ClientTransport.Revoke(Server, token); }
                catch { result = "已在本机断开。服务器暂不可达，可稍后在网页移除设备。"; }
                StopAgent();
                File.Delete(Program.Config);
            }
            session = null;
            CloseWorkbench();
            account.Text = "尚未登录";
            status.Text = result;
            connect.Text = "登录并打开工作台";
            WriteTrayState();
        } catch (Exception x) {
            status.Text = "退出失败：" + x.Message;
        }
        finally { busy = false; logout.Enabled = true; }
    }

    private void ReadStatus() {
        // Skipped during login, logout and update, so their own status messages are not
        // overwritten.
        if (busy || agent == null) return;
        try {
            if (agent.HasExited) {
                status.Text = "云端连接已停止，本地工作台仍可打开。可在账号设置中重新连接。";
                return;
            }
            var path = Path.Combine(Program.Root, "data", "cloud-status.json");
            if (File.Exists(path)) {
                // Shows whatever message the connector last wrote. Read or parse errors are
                // ignored and the previous text stays.
                var values = Program.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path, Encoding.UTF8));
                status.Text = (string)values["message"];
            }
        } catch { }
    }
}
