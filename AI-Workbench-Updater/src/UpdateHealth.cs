/*
 * Starts a candidate backend from the bundled Python runtime with a throwaway state folder and a
 * free loopback port, then polls its bootstrap endpoint until it answers with the expected app id
 * and a machine id unique to this run. It fails if the child exits first or if 30 seconds pass,
 * and the finally block kills any child still running. Separately, it stops a backend listed in a
 * health marker file only when that process's pid, start time and executable all match.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

internal static class UpdateHealth {
    public static void CheckBackend(string root) {
        // A fresh GUID-named folder gives the child an empty state.db, separate from the real data
        // folder.
        string workspace = Path.Combine(root, "data", "updates", "preflight-" + Guid.NewGuid().ToString("N"));
        UpdateFiles.NoLinks(workspace);
        Directory.CreateDirectory(workspace);
        // Binding to port 0 lets the OS pick a free loopback port; the listener is then stopped so
        // the child can bind that port itself.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // A random id per run proves the answer came from this child and not from some other
        // server on that port.
        string machineId = "update-check-" + Guid.NewGuid().ToString("N");
        ProcessStartInfo info = new ProcessStartInfo(Path.Combine(root, "runtime", "python.exe"), "-m workbench.server") {
            UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = root, RedirectStandardError = true, RedirectStandardOutput = true
        };
        info.EnvironmentVariables["PYTHONDONTWRITEBYTECODE"] = "1";
        info.EnvironmentVariables["AI_WORKBENCH_PORT"] = port.ToString();
        info.EnvironmentVariables["AI_WORKBENCH_STATE_PATH"] = Path.Combine(workspace, "state.db");
        info.EnvironmentVariables["AI_WORKBENCH_EXPECTED_MACHINE_ID"] = machineId;
        info.EnvironmentVariables["AI_WORKBENCH_UPDATE_CHECK"] = "preflight";
        using (Process process = Process.Start(info)) {
            using (HttpClient http = new HttpClient(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false })) {
                // Both redirected streams are drained in the background so the child cannot block
                // on a full pipe; stderr is kept for the error message.
                Task<string> stderr = process.StandardError.ReadToEndAsync();
                process.StandardOutput.ReadToEndAsync();
                // With a 2-second request timeout plus a 200 ms sleep, each poll takes at most
                // about 2.2 s of the 30 s budget.
                http.Timeout = TimeSpan.FromSeconds(2);
                Stopwatch timer = Stopwatch.StartNew();
                try {
                    while (timer.Elapsed < TimeSpan.FromSeconds(30)) {
                        if (process.HasExited) {
                            throw new Exception("新版后台无法启动：" + stderr.GetAwaiter().GetResult());
                        }
                        try {
                            string json = http.GetStringAsync("http://127.0.0.1:" + port + "/api/bootstrap").GetAwaiter().GetResult();
                            Dictionary<string, object> data = UpdateJson.Read<Dictionary<string, object>>(json);
                            Dictionary<string, object> machine = (Dictionary<string, object>)data["machine"];
                            // Only HTTP errors and timeouts are retried; a missing key or wrong
                            // type throws straight out of the loop.
                            if ((string)data["app_id"] == "local-ai-workbench" && (string)machine["id"] == machineId) {
                                return;
                            }
                        } catch (HttpRequestException) {
                        } catch (TaskCanceledException) {
                        }
                        Thread.Sleep(200);
                    }
                    throw new Exception("新版后台启动检查超时");
                } finally {
                    if (!process.HasExited) {
                        process.Kill();
                        process.WaitForExit(6000);
                    }
                }
            }
        }
    }

    /// <summary>仅终止自动 Check 登记的归属后台。绝不终止同一主窗口拉出的后台。</summary>
    public static void StopOwnedProbeBackend(string root, string health) {
        string marker = Path.Combine(root, "data", "updates", "health-" + health + "-backend.json");
        if (!File.Exists(marker)) return;
        UpdatePending record = UpdateJson.Read<UpdatePending>(File.ReadAllText(marker));
        try {
            // If no process has this pid, GetProcessById throws ArgumentException, which the catch
            // below swallows, so the method returns quietly.
            using (Process process = Process.GetProcessById(record.pid)) {
                if (process.HasExited) return;
                // The start-time ticks and the pythonw.exe path guard against a reused pid; on any
                // mismatch the process is left running.
                if (process.StartTime.ToUniversalTime().Ticks != record.started || !String.Equals(process.MainModule.FileName, Path.Combine(root, "runtime", "pythonw.exe"), StringComparison.OrdinalIgnoreCase)) {
                    return;
                }
                process.Kill();
                if (!process.WaitForExit(6000)) {
                    throw new Exception("等待新版后台退出超时");
                }
            }
        } catch (ArgumentException) {
        }
    }
}
