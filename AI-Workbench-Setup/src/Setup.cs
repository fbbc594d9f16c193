/*
 * Installs the client for the current user. The form runs extraction and registration on a worker
 * thread, then launches the client with "--background" and closes, which ends the setup process.
 * Extraction stops if the installed client is running. It then unpacks the embedded zip, hands
 * shortcuts and sign-in startup to ClientPreferences, and writes an uninstall entry whose version
 * comes from the extracted client-version.json. In quiet mode the window stays hidden, and a
 * failure is written to a temp file with exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Drawing;
using System.Web.Script.Serialization;

class Setup : Form {
    readonly string destination = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrilevoAIWorkbench");
    readonly Label message = new Label();
    readonly Button install = new Button();
    readonly bool quiet;

    [STAThread]
    static void Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Quiet mode needs "/quiet" as the first argument, compared case-sensitively; anything
        // else opens the normal window.
        Application.Run(new Setup(args.Length > 0 && args[0] == "/quiet"));
    }

    Setup(bool silent) {
        quiet = silent;
        Text = "安装 PrilevoAI";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        ClientSize = new Size(480, 300);
        Font = new Font("Microsoft YaHei UI", 10);
        BackColor = Color.FromArgb(247, 244, 251);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Controls.Add(new PictureBox { Image = Icon.ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom, Location = new Point(28, 24), Size = new Size(48, 48) });
        Controls.Add(new Label { Text = "PrilevoAI · AI 工作台", Font = new Font(Font.FontFamily, 18), ForeColor = Color.FromArgb(86, 44, 145), AutoSize = true, Location = new Point(88, 32) });
        message.SetBounds(30, 90, 420, 125);
        message.Text = "连接 Codex、Hermes、DeepSeek Harness、豆包与元宝。\r\n\r\n安装后默认开机启动，平时仅驻留托盘。\r\n双击托盘登录并打开本地工作台；登录一次即可。\r\n可在托盘右键菜单关闭自启或退出。";
        Controls.Add(message);
        install.Text = "安装并启动"; install.SetBounds(280, 235, 165, 38); install.Click += async (s, e) => await Install(); Controls.Add(install);
        // Shown fires once the form exists, so the window is hidden and the install starts without
        // a click.
        if (quiet) Shown += async (s, e) => { Hide(); await Install(); };
    }

    async Task Install() {
        // Disabling the button and the close box stops a second install, or closing the form,
        // while extraction runs.
        install.Enabled = false; ControlBox = false; message.Text = "正在安装运行环境与客户端，请稍候…";
        try {
            // The work runs on the thread pool so the window stays responsive; the rest of this
            // method resumes on the UI thread, where the controls are updated.
            await Task.Run(() => ExtractAndRegister());
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(destination, "AI-Workbench-Client.exe"), "--background");
            info.WorkingDirectory = destination; info.UseShellExecute = false; info.CreateNoWindow = true; info.WindowStyle = ProcessWindowStyle.Hidden;
            Process.Start(info);
            Close();
        } catch (Exception ex) {
            message.Text = "安装失败：" + ex.Message;
            install.Enabled = true; ControlBox = true;
            // Exiting skips the message loop, so a quiet install reports failure only through the
            // exit code and the error file.
            if (quiet) { File.WriteAllText(Path.Combine(Path.GetTempPath(), "prilevo-ai-install-error.txt"), ex.ToString()); Environment.Exit(1); }
        }
    }

    void ExtractAndRegister() {
        // A running copy from the install folder aborts the install, and Install shows the
        // message; processes whose module can't be read throw Win32Exception and are skipped.
        foreach (Process process in Process.GetProcessesByName("AI-Workbench-Client"))
            try { if (string.Equals(process.MainModule.FileName, Path.Combine(destination, "AI-Workbench-Client.exe"), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("请先从系统托盘退出 AI 工作台客户端，再安装更新。"); } catch (System.ComponentModel.Win32Exception) {}
        Directory.CreateDirectory(destination);
        using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
        using (ZipArchive archive = new ZipArchive(resource, ZipArchiveMode.Read))
            foreach (ZipArchiveEntry entry in archive.Entries) {
                string target = Path.GetFullPath(Path.Combine(destination, entry.FullName));
                // The trailing separator makes a sibling such as "PrilevoAIWorkbenchX\a.dll" fail
                // the test, and an entry "../a.dll" resolves outside the folder and also aborts
                // the install.
                if (!target.StartsWith(destination + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("安装文件路径无效");
                // Zip entries ending in "/" are folders; files get their parent folder created
                // first.
                if (entry.FullName.EndsWith("/")) Directory.CreateDirectory(target);
                else { Directory.CreateDirectory(Path.GetDirectoryName(target)); entry.ExtractToFile(target, true); }
            }
        string exe = Path.Combine(destination, "AI-Workbench-Client.exe");
        ClientPreferences.EnsureShortcuts(destination);
        ClientPreferences.ApplyStartup(destination, ClientPreferences.StartupEnabled(destination, null));
        // A missing file or "version" key throws here, before the registry is touched, so that
        // failure leaves no uninstall entry.
        Dictionary<string,object> manifest = new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(Path.Combine(destination, "client-version.json")));
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\PrilevoAIWorkbench")) {
            key.SetValue("DisplayName", "PrilevoAI");
            key.SetValue("DisplayIcon", exe + ",0");
            key.SetValue("DisplayVersion", (string)manifest["version"]);
            key.SetValue("Publisher", "Prilevo");
            key.SetValue("InstallLocation", destination);
            key.SetValue("UninstallString", "powershell.exe -NoProfile -ExecutionPolicy Bypass -File \"" + Path.Combine(destination, "uninstall.ps1") + "\"");
            key.SetValue("NoModify", 1); key.SetValue("NoRepair", 1);
        }
    }
}
