/*
 * Exercises the client's update path end to end against a scripted release and backend: the
 * self-test, the start-up check and its status text, downloading a release into a work folder
 * under data/updates, the updater's --apply and --recover modes, and transaction apply and
 * rollback. Download and Interrupted build the shared starting states: a downloaded 1.0.1 release
 * beside an installed 1.0.0, and a 1.0.1 transaction applied but never finished. Most outcomes are
 * read back from data/update-result.json, so these tests check the exact message the updater
 * leaves there as well as exit codes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

// Jobs 2, 10, 11, 16, 18-20: self-test, the client's update check and download, and the updater.
public class UpdateTests {
    static string Result(string root) {
        // Returns the message field of the recorded result; it reads the file directly, so the
        // file must exist by the time this is called.
        return (string)Support.Json(Path.Combine(root, "data", "update-result.json"))["message"];
    }

    /// <summary>
    /// Publishes 1.0.1, checks for it and downloads it by blocking on each task. The returned work
    /// folder is where later code finds download.zip, request.json and the updater executable.
    /// </summary>
    static string Download(string root, out AvailableUpdate update) {
        Support.Release("1.0.1");
        update = ClientUpdate.Check().Result;
        return ClientUpdate.Download(root, update, message => { }, CancellationToken.None).Result;
    }

    // An update to 1.0.1 that stopped half-way, its owner gone.
    static string Interrupted() {
        var root = Support.Install();
        AvailableUpdate update;
        var work = Download(root, out update);
        // Apply is called without any commit or rollback, so the install is left at 1.0.1 with
        // update-pending.json still in place.
        UpdateTransaction.Prepare(root, Path.Combine(work, "transaction"), Path.Combine(work, "download.zip"),
            update.release.Select(ClientVersion.Load(root)), update.release).Apply();
        var path = Path.Combine(root, "data", "update-pending.json");
        var pending = UpdateJson.Read<UpdatePending>(File.ReadAllText(path));
        // The pending record is saved back with started set to 0 before the version is checked, so
        // the tests below start from what looks like a stopped update.
        pending.started = 0;
        UpdateJson.Save(path, pending);
        Assert.Equal("1.0.1", ClientVersion.Load(root).version);
        return root;
    }

    [Fact]
    public void SelfTestReportsDpapiRuntimeAndWorkbench() {
        var root = Support.Install();
        var output = Path.Combine(root, "self-test.json");
        // Exit code 0 and the exact JSON text are both checked, so any change to key order or
        // spacing in the self-test output fails this test.
        Assert.Equal(0, Support.Run(Path.Combine(root, "AI-Workbench-Client.exe"), "--self-test \"" + output + "\""));
        Assert.Equal("{\"dpapi\":true,\"runtime\":true,\"workbench\":true}", File.ReadAllText(output));
    }

    [Fact]
    public void StartChecksForUpdatesAndShowsTheLastResult() {
        Support.Release("1.0.0");
        var root = Support.Install();
        // Three launches cover three statuses: already current while 1.0.0 is published, the saved
        // result message on the next start, and the new version with its notes plus an upgrade
        // button once 1.0.1 is published.
        using (var client = new Client(root)) Assert.True(client.Shows("updateStatus", "已是最新版本。"));
        UpdateJson.Save(Path.Combine(root, "data", "update-result.json"), new { ok = true, message = "已升级到 1.0.0，账号与电脑连接已保留。" });
        using (var client = new Client(root)) Assert.True(client.Shows("updateStatus", "已升级到 1.0.0"));
        Support.Release("1.0.1");
        using (var client = new Client(root)) {
            Assert.True(client.Shows("updateStatus", "发现新版本 1.0.1。稳定性改进。"));
            Assert.Equal("立即升级", client.Text("updateButton"));
        }
    }

    [Fact]
    public void UpdateNowDownloadsWaitsForJobsAndStartsTheUpdater() {
        var root = ClientTests.LoggedIn();
        Support.Release("1.0.1");
        var release = ClientUpdate.Check().Result.release;
        using (var client = new Client(root)) {
            // A job left open on the backend makes the first press stop at waiting for AI tasks,
            // which leaves the prepared download in place for the hash and request checks.
            var job = UpdateJson.Read<System.Collections.Generic.Dictionary<string, object>>(Support.Backend("/api/jobs", "POST"))["id"];
            client.Press("updateButton");
            Assert.True(client.Shows("updateStatus", "更新已准备好，正在等待 AI 任务完成。可取消本次更新。"));
            var work = Directory.GetDirectories(Path.Combine(root, "data", "updates")).Single();
            Assert.Equal(release.app.sha256, UpdateFiles.Hash(Path.Combine(work, "download.zip")));
            Assert.Equal("app", UpdateJson.Read<UpdateRequest>(File.ReadAllText(Path.Combine(work, "request.json"))).kind);
            // Pressing again while waiting cancels the update and leaves the current version
            // unchanged.
            client.Press("updateButton");
            Assert.True(client.Shows("updateStatus", "已取消本次更新，当前版本未改变。"));
            // Once the job is finished, the third press goes on to start the updater.
            Support.Backend("/api/jobs/" + job + "/finish", "POST");
            client.Press("updateButton");
            // The updater starts, and refuses here the parent it can't confirm under Mono (see below).
            Assert.True(client.Shows("updateStatus", "更新未完成：更新准备失败", 90));
            Assert.Equal("更新未完成：正在运行的客户端身份不匹配", Result(root));
        }
    }

    [Fact]
    public void ApplyVerifiesAndStagesTheUpdateAndRollsBackAFailure() {
        var root = Support.Install();
        AvailableUpdate update;
        var work = Download(root, out update);
        var request = Path.Combine(work, "request.json");
        // The request names this test as the client: Mono shows every managed process as mono-sgen,
        // so the updater can't confirm its parent and stops after verifying and staging.
        Assert.Equal(1, Support.Run(Path.Combine(work, "AI-Workbench-Updater.exe"), "--apply \"" + request + "\""));
        Assert.Equal("更新未完成：正在运行的客户端身份不匹配", Result(root));
        Assert.Equal("1.0.1", ClientVersion.Load(Path.Combine(work, "transaction", "stage")).version);
        Assert.Equal("1.0.0", ClientVersion.Load(root).version);

        // Changes the version inside the base64 payload of the signed envelope but keeps its
        // original signature, so the updater must report an invalid signature and keep the current
        // version.
        var tampered = UpdateJson.Read<UpdateRequest>(File.ReadAllText(request));
        var signed = UpdateJson.Read<SignedRelease>(tampered.envelope);
        signed.payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(Convert.FromBase64String(signed.payload)).Replace("1.0.1", "9.0.1")));
        tampered.envelope = UpdateJson.Write(signed);
        UpdateJson.Save(request, tampered);
        Assert.Equal(1, Support.Run(Path.Combine(work, "AI-Workbench-Updater.exe"), "--apply \"" + request + "\""));
        Assert.Equal("更新失败：更新签名无效，已保持当前版本", Result(root));

        // A second transaction is prepared in a separate folder, again, beside the one the refused
        // runs staged. It applies 1.0.1, runs the backend health check, then rolls back to 1.0.0
        // and removes the pending record.
        var txn = UpdateTransaction.Prepare(root, Path.Combine(work, "again"), Path.Combine(work, "download.zip"),
            update.release.Select(ClientVersion.Load(root)), update.release);
        txn.Apply();
        Assert.Equal("1.0.1", ClientVersion.Load(root).version);
        UpdateHealth.CheckBackend(root);
        txn.Rollback();
        Assert.Equal("1.0.0", ClientVersion.Load(root).version);
        Assert.False(File.Exists(Path.Combine(root, "data", "update-pending.json")));
    }

    [Fact]
    public void StartWithAPendingUpdateOfADeadOwnerHandsItToTheUpdater() {
        var root = Interrupted();
        // The client exits 0 on its own; the test then waits for the pending record to disappear,
        // checks for 1.0.0 and stops the client still running.
        Assert.Equal(0, Support.Run(Path.Combine(root, "AI-Workbench-Client.exe"), ""));
        Assert.True(Support.Wait(() => !File.Exists(Path.Combine(root, "data", "update-pending.json"))));
        Assert.Equal("1.0.0", ClientVersion.Load(root).version);
        Support.KillClient(root);
    }

    [Fact]
    public void RecoverRollsBackAnInterruptedUpdateAndStartsTheClient() {
        var root = Interrupted();
        // Starting true and waiting for it gives the id of a process that has already exited,
        // passed as the last argument of --recover.
        var gone = Process.Start("true");
        gone.WaitForExit();
        Assert.Equal(0, Support.Run(Path.Combine(root, "AI-Workbench-Updater.exe"), "--recover \"" + root + "\" " + gone.Id));
        Assert.Equal("1.0.0", ClientVersion.Load(root).version);
        Assert.Equal("已恢复上次未完成的更新，可以重新检查更新。", Result(root));
        Support.KillClient(root);
    }

    [Fact]
    public void UpdaterRefusesBadArguments() {
        var root = Support.Install();
        var updater = Path.Combine(root, "AI-Workbench-Updater.exe");
        // First with no arguments, then with a request path under a fresh temp folder, the updater
        // exits 1 and records a different failure message for each.
        Assert.Equal(1, Support.Run(updater, ""));
        Assert.Equal("更新失败：更新参数无效", Result(root));
        Assert.Equal(1, Support.Run(updater, "--apply " + Path.Combine(Support.Temp(), "request.json")));
        Assert.Equal("更新失败：更新工作目录无效", Result(root));
    }
}
