/*
 * Helpers shared by the test classes. Support finds the built layout, makes temp install folders,
 * runs processes with a given environment, polls conditions, calls the backend on 19180 and shuts
 * it down. Ui keeps a single STA thread with a message loop. Client builds a ClientForm on that
 * thread and reaches its private fields by reflection. Only one backend can hold port 19180, so
 * logins start after StopBackend, and Client.Dispose calls it again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Builds installs from the layout that the build lays in out/, runs the programs and drives the
// client's window on one UI thread, as Program.Main joins it.
static class Support {
    public static readonly string Repo = FindRepo();
    public static string Layout { get { return Path.Combine(Repo, "out"); } }

    static string FindRepo() {
        var dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "out", "client-version.json"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
        return dir;
    }

    public static string Temp() {
        // Ten hex characters of a GUID keep each folder name distinct across tests and runs.
        var dir = Path.Combine(Path.GetTempPath(), "wb-" + Guid.NewGuid().ToString("N").Substring(0, 10));
        Directory.CreateDirectory(dir);
        return dir;
    }

    // A fresh install folder where the updater looks for it: $XDG_DATA_HOME/PrilevoAIWorkbench.
    public static string Install() {
        var data = Temp();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        var root = Path.Combine(data, "PrilevoAIWorkbench");
        // Copies exactly the files that client-version.json lists, creating each parent folder
        // first.
        foreach (var file in ClientVersion.Load(Layout).files) {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, file)));
            File.Copy(Path.Combine(Layout, file), Path.Combine(root, file));
        }
        return root;
    }

    public static int Run(string file, string arguments, params string[] environment) {
        // The installer is a managed exe, so it runs through mono.
        return Exec("mono", "\"" + file + "\" " + arguments, environment);
    }

    // Runs a program with environment variables given as name, value pairs; returns its exit code.
    public static int Exec(string program, string arguments, params string[] environment) {
        var info = new ProcessStartInfo(program, arguments) { UseShellExecute = false };
        // environment is read as name and value pairs, so it must hold an even number of strings.
        for (var i = 0; i < environment.Length; i += 2) info.EnvironmentVariables[environment[i]] = environment[i + 1];
        using (var process = Process.Start(info)) {
            // A process still running after two minutes fails the test instead of hanging it.
            Assert.True(process.WaitForExit(120000), program + " " + arguments + " did not exit");
            return process.ExitCode;
        }
    }

    public static void Release(string version) {
        // Runs the release script from the repo root to build the given version into out, and
        // fails on a nonzero exit.
        var info = new ProcessStartInfo("python3", "stubs/release.py out " + version) { UseShellExecute = false, WorkingDirectory = Repo };
        using (var process = Process.Start(info)) { process.WaitForExit(); Assert.Equal(0, process.ExitCode); }
    }

    public static bool Wait(Func<bool> condition, int seconds = 40) {
        // Polls every 200 ms, then checks once more after the time is up, so a condition met at
        // the last moment still counts.
        for (var watch = Stopwatch.StartNew(); watch.Elapsed.TotalSeconds < seconds; Thread.Sleep(200))
            if (condition()) return true;
        return condition();
    }

    public static Dictionary<string, object> Json(string path) {
        return UpdateJson.Read<Dictionary<string, object>>(File.ReadAllText(path));
    }

    public static string Backend(string path, string method = "GET", string body = "{}") {
        using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) }) {
            var uri = "http://127.0.0.1:19180" + path;
            // Any HTTP status comes back as body text. Only a refused connection or a 5-second
            // timeout throws, which tests use to detect that no backend is listening.
            var response = method == "GET" ? http.GetAsync(uri).Result : http.PostAsync(uri, new StringContent(body)).Result;
            return response.Content.ReadAsStringAsync().Result;
        }
    }

    // Ends the client that the installer or the updater started in root.
    public static void KillClient(string root) {
        var state = Path.Combine(root, "data", "tray-state.json");
        Assert.True(Wait(() => File.Exists(state)));
        // The tray state file holds the running client's process id.
        Process.GetProcessById(Convert.ToInt32(Json(state)["pid"])).Kill();
    }

    // Shuts down whatever backend answers on 19180 through the client's own quit.
    public static void StopBackend() {
        try {
            // The quit call needs the machine id from bootstrap. Any failure is swallowed,
            // including having no backend at all.
            var machine = (Dictionary<string, object>)UpdateJson.Read<Dictionary<string, object>>(Backend("/api/bootstrap"))["machine"];
            ClientTransport.ShutdownIfIdle("http://127.0.0.1:19180", (string)machine["id"]).Wait();
            // Waits up to 10 seconds for requests to start failing, which shows the port has
            // closed.
            Wait(() => { try { Backend("/api/bootstrap"); return false; } catch { return true; } }, 10);
        } catch { }
    }

    // Clicks a button or menu item as the user does (it raises Click on a hidden window too).
    public static void Click(Component item) {
        // OnClick is protected on both ButtonBase and ToolStripItem, so it is found by its exact
        // EventArgs signature.
        item.GetType().GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(EventArgs) }, null)
            .Invoke(item, new object[] { EventArgs.Empty });
    }
}

// One UI thread with a message loop for every window of the run.
static class Ui {
    /// <summary>
    /// Created on first use and kept for the whole run; every call is marshalled to its thread.
    /// </summary>
    static Control host;

    public static T Run<T>(Func<T> action) {
        if (host == null) {
            var ready = new ManualResetEventSlim();
            // Reading Handle creates the window handle on this thread, which Invoke needs. The
            // thread is a background thread, so it does not keep the test host alive.
            var thread = new Thread(() => { host = new Control(); _ = host.Handle; ready.Set(); Application.Run(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
        }
        // Invoke blocks until the action has run on the UI thread and rethrows any exception it
        // raised.
        return (T)host.Invoke(action);
    }

    public static void Run(Action action) { Run<object>(() => { action(); return null; }); }
}

sealed class Client : IDisposable {
    public readonly ClientForm Form;

    public Client(string root, bool hide = false, string health = null) {
        // Program.Root and Program.Config are static, so each Client points them at its own root
        // before the form is created.
        Program.Root = root;
        Program.Config = Path.Combine(root, "data", "cloud.json");
        Form = Ui.Run(() => {
            var form = new ClientForm(hide, health, false);
            // Forcing the handle lets BeginInvoke queue the async start, so this returns before
            // InitializeClient finishes.
            _ = form.Handle;
            form.BeginInvoke((Action)(async () => { await form.InitializeClient(hide, health, false); }));
            return form;
        });
        // Waits for initializing to clear, except with a health token, where the update test
        // checks busy and initializing itself.
        Assert.True(Support.Wait(() => !Get<bool>("initializing") || health != null));
    }

    public T Get<T>(string field) {
        // Runs on the UI thread; T must match the field's type or the cast throws.
        return Ui.Run(() => (T)typeof(ClientForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form));
    }

    public void Set(string field, object value) {
        Ui.Run(() => typeof(ClientForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Form, value));
    }

    public string Text(string field) { return Ui.Run(() => Get<Control>(field).Text); }

    public bool Shows(string field, string text, int seconds = 40) {
        return Support.Wait(() => Text(field).Contains(text), seconds);
    }

    public void Click(string text) {
        // ButtonBase also matches check boxes; the first direct child control with that text is
        // clicked.
        Ui.Run(() => Support.Click(Form.Controls.OfType<ButtonBase>().First(b => b.Text == text)));
    }

    public void Press(string field) { Ui.Run(() => Support.Click(Get<Component>(field))); }

    public void Menu(string text) {
        Ui.Run(() => Support.Click(Get<NotifyIcon>("tray").ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == text)));
    }

    public bool WorkbenchVisible() {
        // workbench can be null before the window is first opened.
        return Ui.Run(() => { var window = Get<LocalWorkbench>("workbench"); return window != null && window.Visible; });
    }

    public void Login(string user, string password) {
        Ui.Run(() => { Get<TextBox>("username").Text = user; Get<TextBox>("password").Text = password; });
        Press("connect");
    }

    public string Token() {
        var config = Support.Json(Program.Config);
        // Decrypts protected_token with ProtectedData under the current user, matching how
        // RuleTests writes it.
        return System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(
            Convert.FromBase64String((string)config["protected_token"]), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
    }

    public void Dispose() {
        // The agent process is read first, while the form still exists.
        var agent = Get<Process>("agent");
        Ui.Run(() => {
            if (Form.IsDisposed) return;
            // quitting and exitReady are the form's own flags, set before Close so the form
            // actually closes and is disposed.
            Set("quitting", true);
            Set("exitReady", true);
            Form.Close();
            Form.Dispose();
        });
        // The connector is killed directly, ignoring errors if it has already ended. Then the
        // backend is shut down so the next test starts clean.
        try { if (agent != null && !agent.HasExited) agent.Kill(); } catch { }
        Support.StopBackend();
    }
}
