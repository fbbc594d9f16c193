/*
 * Checks that a new backend can start, then stops a backend recorded earlier. CheckBackend
 * launches the bundled Python server with its own state directory and loopback port. It polls
 * /api/bootstrap until the reply carries the expected app id and a freshly generated machine id,
 * then kills the process whether or not the check succeeded. StopOwnedProbeBackend reads a saved
 * pid record and kills that process only if its start time and executable path still match.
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
        // A random suffix gives each check its own state.db; NoLinks is applied to the path before
        // the directory is created.
        string dir = Path.Combine(root, "data", "updates", "preflight-" + Guid.NewGuid().ToString("N"));
        UpdateFiles.NoLinks(dir);
        Directory.CreateDirectory(dir);
        // Port 0 makes the OS pick a free port; the listener is stopped so the backend can bind
        // that port.
        TcpListener reserve = new TcpListener(IPAddress.Loopback, 0);
        reserve.Start();
        int port = ((IPEndPoint)reserve.LocalEndpoint).Port;
        reserve.Stop();
        // The backend receives this random id through the environment, and the check passes only
        // if bootstrap echoes it back, so another server answering on the port is not accepted.
        string machine = "update-check-" + Guid.NewGuid().ToString("N");
        ProcessStartInfo info = new ProcessStartInfo(Path.Combine(root, "runtime", "python.exe"), "-m workbench.server") {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = root,
            RedirectStandardError = true,
            RedirectStandardOutput = true
        };
        info.EnvironmentVariables["PYTHONDONTWRITEBYTECODE"] = "1";
        info.EnvironmentVariables["AI_WORKBENCH_PORT"] = port.ToString();
        info.EnvironmentVariables["AI_WORKBENCH_STATE_PATH"] = Path.Combine(dir, "state.db");
        info.EnvironmentVariables["AI_WORKBENCH_EXPECTED_MACHINE_ID"] = machine;
        info.EnvironmentVariables["AI_WORKBENCH_UPDATE_CHECK"] = "preflight";
        using (Process backend = Process.Start(info))
        using (HttpClient http = new HttpClient(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false })) {
            // Both pipes are drained in the background; stderr text goes into the exit error
            // message.
            Task<string> error = backend.StandardError.ReadToEndAsync();
            Task<string> output = backend.StandardOutput.ReadToEndAsync();
            http.Timeout = TimeSpan.FromSeconds(2);
            Stopwatch watch = Stopwatch.StartNew();
            try {
                // Polls every 200 ms for up to 30 seconds, with each request capped at 2 seconds.
                while (watch.Elapsed < TimeSpan.FromSeconds(30)) {
                    if (backend.HasExited) throw new Exception("新版后台无法启动：" + error.GetAwaiter().GetResult());
                    try {
                        string json = http.GetStringAsync("http://127.0.0.1:" + port + "/api/bootstrap").GetAwaiter().GetResult();
                        Dictionary<string, object> payload = UpdateJson.Read<Dictionary<string, object>>(json);
                        Dictionary<string, object> machine_payload = (Dictionary<string, object>)payload["machine"];
                        // Connection failures and timeouts just mean the server is not ready yet;
                        // other errors, such as a missing key or bad cast, propagate.
                        if ((string)payload["app_id"] == "local-ai-workbench" && (string)machine_payload["id"] == machine) return;
                    } catch (HttpRequestException) {
                    } catch (TaskCanceledException) {
                    }
                    Thread.Sleep(200);
                }
                throw new Exception("新版后台启动检查超时");
            } finally {
                // Runs on success, failure and timeout alike.
                if (!backend.HasExited) {
                    backend.Kill();
                    backend.WaitForExit(6000);
                }
            }
        }
    }

    public static void StopOwnedProbeBackend(string root, string health) {
        string record = Path.Combine(root, "data", "updates", "health-" + health + "-backend.json");
        if (!File.Exists(record)) return;
        UpdatePending pending = UpdateJson.Read<UpdatePending>(File.ReadAllText(record));
        try {
            using (Process owned = Process.GetProcessById(pending.pid)) {
                if (owned.HasExited) return;
                DateTime actual_started = owned.StartTime;
                // Matching the UTC start ticks keeps a reused pid from being killed.
                if (actual_started.ToUniversalTime().Ticks != pending.started) return;
                // Only the root's pythonw.exe is treated as the recorded backend.
                if (!String.Equals(owned.MainModule.FileName, Path.Combine(root, "runtime", "pythonw.exe"), StringComparison.OrdinalIgnoreCase)) return;
                owned.Kill();
                // GetProcessById throws ArgumentException when no process has that pid, which the
                // catch below treats as already stopped.
                if (!owned.WaitForExit(6000)) throw new Exception("等待新版后台退出超时");
            }
        } catch (ArgumentException) {
        }
    }
}
