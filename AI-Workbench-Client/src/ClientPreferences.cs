/*
 * Start at sign-in and shortcuts for the client installed in root. The user's choice is kept in
 * data\startup.txt (on when nothing is saved) and applied as the per-user Run value. Shortcuts are
 * plain .url files, which need no COM; a folder the system doesn't have is skipped.
 */
using System;
using System.IO;
using Microsoft.Win32;

internal static class ClientPreferences {
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string RunName = "PrilevoAIWorkbench";

    public static bool StartupEnabled(string root, bool? fallback = null) {
        var path = Path.Combine(root, "data", "startup.txt");
        if (File.Exists(path)) return File.ReadAllText(path).Trim() == "on";
        return fallback ?? true;
    }

    public static void ApplyStartup(string root, bool enabled) {
        Directory.CreateDirectory(Path.Combine(root, "data"));
        File.WriteAllText(Path.Combine(root, "data", "startup.txt"), enabled ? "on" : "off");
        using (var key = Registry.CurrentUser.CreateSubKey(RunKey)) {
            if (enabled) key.SetValue(RunName, "\"" + Path.Combine(root, "AI-Workbench-Client.exe") + "\" --background");
            else key.DeleteValue(RunName, false);
        }
    }

    public static void EnsureShortcuts(string root) {
        var exe = Path.Combine(root, "AI-Workbench-Client.exe");
        foreach (var folder in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs }) {
            var path = Environment.GetFolderPath(folder);
            if (string.IsNullOrEmpty(path)) continue;
            Directory.CreateDirectory(path);
            File.WriteAllText(Path.Combine(path, "PrilevoAI.url"), "[InternetShortcut]\r\nURL=" + new Uri(exe).AbsoluteUri
                + "\r\nIconFile=" + exe + "\r\nIconIndex=0\r\n");
        }
    }
}
