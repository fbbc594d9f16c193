/*
 * Runs the built installer from out/setup in two ways. One loads it into this process and drives
 * its window. The other starts it as a separate Mono process with /quiet and its own HOME and
 * XDG_DATA_HOME. Each test then checks the files laid out, the registry values, the shortcut and
 * the startup choice. Because Setup starts the client in the background, each test ends by killing
 * that client.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// Jobs 21 to 23: the installer, from its window and quiet, and the uninstall script.
public class SetupTests {
    static readonly string Setup = Path.Combine(Support.Layout, "setup", "AI-Workbench-Setup.exe");

    [Fact]
    public void InstallFromTheWindowLaysTheClientOutRegistersItAndStartsItInTheTray() {
        var data = Support.Temp();
        // Setup computes its destination in a field initializer, so XDG_DATA_HOME must be set
        // before the instance exists; on Mono the local application data folder follows it.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        var root = Path.Combine(data, "PrilevoAIWorkbench");
        var type = Assembly.LoadFrom(Setup).GetType("Setup");
        var form = Ui.Run(() => {
            // The constructor is private and takes the quiet flag, hence the NonPublic lookup;
            // false gives the normal window.
            var window = (Form)Activator.CreateInstance(type, BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { false }, null);
            window.Show();
            return window;
        });
        Ui.Run(() => Support.Click(form.Controls.OfType<Button>().Single(b => b.Text == "安装并启动")));
        // Setup closes the form only after a successful launch, so disposal is the signal to check
        // the results.
        Assert.True(Support.Wait(() => Ui.Run(() => form.IsDisposed)));
        foreach (var file in ClientVersion.Load(Support.Layout).files) Assert.True(File.Exists(Path.Combine(root, file)), file);
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\PrilevoAIWorkbench")) {
            Assert.Equal("1.0.0", key.GetValue("DisplayVersion"));
            Assert.Contains(Path.Combine(root, "uninstall.ps1"), (string)key.GetValue("UninstallString"));
        }
        Assert.Equal("\"" + Path.Combine(root, "AI-Workbench-Client.exe") + "\" --background",
            Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run").GetValue("PrilevoAIWorkbench"));
        Assert.Contains(root, File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "PrilevoAI.url")));
        Assert.True(Support.Wait(() => File.Exists(Path.Combine(root, "data", "tray-state.json"))));
        // The tray state must report fallback_visible as false for the client that the installer
        // started with --background.
        Assert.False((bool)Support.Json(Path.Combine(root, "data", "tray-state.json"))["fallback_visible"]);
        Support.KillClient(root);
    }

    [Fact]
    public void QuietInstallShowsNoWindowAndReportsAFailure() {
        var home = Support.Temp();
        Assert.Equal(0, Support.Run(Setup, "/quiet", "HOME", home, "XDG_DATA_HOME", Path.Combine(home, "data")));
        var root = Path.Combine(home, "data", "PrilevoAIWorkbench");
        Assert.Equal("1.0.0", ClientVersion.Load(root).version);
        Assert.Equal("on", File.ReadAllText(Path.Combine(root, "data", "startup.txt")));
        Assert.True(File.Exists(Path.Combine(home, "Desktop", "PrilevoAI.url")));
        Support.KillClient(root);

        Directory.CreateDirectory(Path.Combine(home, "blocked"));
        // A plain file sits at the install folder's path, so creating the folder fails. The quiet
        // run must then exit 1 and write its error file into TMPDIR, which is home here.
        File.WriteAllText(Path.Combine(home, "blocked", "PrilevoAIWorkbench"), "");
        Assert.Equal(1, Support.Run(Setup, "/quiet", "HOME", home, "XDG_DATA_HOME", Path.Combine(home, "blocked"), "TMPDIR", home));
        Assert.True(File.Exists(Path.Combine(home, "prilevo-ai-install-error.txt")));
    }

    [Fact]
    public void UninstallScriptRemovesTheInstallFolderAndTheShortcut() {
        var home = Support.Temp();
        Assert.Equal(0, Support.Run(Setup, "/quiet", "HOME", home, "XDG_DATA_HOME", Path.Combine(home, "data")));
        var root = Path.Combine(home, "data", "PrilevoAIWorkbench");
        Support.KillClient(root);
        // Runs the UninstallString's command line, with pwsh in place of powershell.exe.
        Assert.Equal(0, Support.Exec("pwsh", "-NoProfile -ExecutionPolicy Bypass -File \"" + Path.Combine(root, "uninstall.ps1") + "\"", "HOME", home, "TEMP", home));
        Assert.False(Directory.Exists(root));
        Assert.False(File.Exists(Path.Combine(home, "Desktop", "PrilevoAI.url")));
    }
}
