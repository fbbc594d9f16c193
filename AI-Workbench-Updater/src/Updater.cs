/*
 * Applies a signed client update to the per-user install folder as a recoverable transaction, or
 * rolls back one that was interrupted. Main takes a session-wide named mutex and checks the
 * request file and the signed release. UpdateTransaction.Prepare then verifies and stages the zip,
 * and Apply writes a pending marker before it backs up and overwrites files. The new client must
 * report a healthy matching version before Commit removes that marker. Any failure after the
 * marker exists is rolled back from the backups, and the --recover path replays the same rollback
 * from the saved transaction.json.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

static class Updater
{
    /// <summary>
    /// Install root under the user's local application data; every path the updater touches is
    /// checked against it.
    /// </summary>
    static string Root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PrilevoAIWorkbench");
    /// <summary>
    /// Returns the RSA public key, as XML, embedded in this executable; ParseSigned uses it to
    /// verify release envelopes.
    /// </summary>
    static string Key()
    {
        using (var reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("update-public-key.xml")))
        {
            return reader.ReadToEnd();
        }
    }
    /// <summary>
    /// Launches the installed client from Root with no window and no shell; the caller owns and
    /// disposes the returned Process.
    /// </summary>
    static Process StartClient(string args)
    {
        return Process.Start(new ProcessStartInfo(Path.Combine(Root, "AI-Workbench-Client.exe"), args)
        {
            WorkingDirectory = Root, UseShellExecute = false, CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        });
    }
    /// <summary>
    /// Writes the outcome atomically to data/update-result.json. The version is reread from
    /// client-version.json, so it shows whatever is installed after an apply or a rollback.
    /// </summary>
    static void Result(bool ok, string message)
    {
        UpdateJson.Save(Path.Combine(Root, "data", "update-result.json"), new {
            ok = ok,
            message = message,
            version = ClientVersion.Load(Root).version,
            timestamp = DateTime.UtcNow.ToString("o")
        });
    }
    static void ValidateRoot(string root)
    {
        // Trailing backslashes are trimmed first, so a root passed with a trailing separator still
        // matches; case is ignored as for Windows paths.
        if (!string.Equals(Path.GetFullPath(root).TrimEnd('\\'), Path.GetFullPath(Root),
            StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("安装目录不匹配");
        }
        // Also rejects a root reached through a junction or symlink in any parent folder.
        UpdateFiles.NoLinks(root);
    }
    static void Preflight()
    {
        // Runs after files are replaced and before the new client starts; a throw here takes the
        // rollback path in Main.
        UpdateHealth.CheckBackend(Root);
    }
    static int Main(string[] args)
    {
        bool owner = false;
        // The named mutex keeps two updaters in the same session from running at once; the outer
        // finally releases it only when it was acquired.
        using (var mutex = new Mutex(false, "Local\\PrilevoAIWorkbenchUpdating"))
        {
            try
            {
                // WaitOne(0) does not block. An abandoned mutex left by a crashed updater counts
                // as acquired, so recovery can still run.
                try { owner = mutex.WaitOne(0); }
                catch (AbandonedMutexException) { owner = true; }
                // Exit code 2 means another updater holds the mutex; 1 is failure and 0 is
                // success.
                if (!owner) return 2;
                // Recovery form is --recover <root> <pid>, where pid is a client process to wait
                // for before files are touched.
                if (args.Length == 3 && args[0] == "--recover")
                {
                    ValidateRoot(args[1]);
                    try
                    {
                        // GetProcessById throws ArgumentException when no process has that id,
                        // which is caught below because an already exited client is fine. A
                        // non-numeric pid makes int.Parse throw into the outer catch.
                        using (var process = Process.GetProcessById(int.Parse(args[2])))
                        {
                            // Only a process running the installed client executable may be waited
                            // on; anything else aborts recovery.
                            if (!string.Equals(process.MainModule.FileName, Path.Combine(Root, "AI-Workbench-Client.exe"),
                                StringComparison.OrdinalIgnoreCase))
                            {
                                throw new Exception("恢复启动进程不匹配");
                            }
                            if (!process.WaitForExit(15000)) throw new Exception("等待客户端退出超时");
                        }
                    }
                    catch (ArgumentException) { }
                    // The marker's work path is the transaction folder inside an apply work
                    // folder, so its parent holds that run's request.json.
                    var recoverPending = UpdateJson.Read<UpdatePending>(File.ReadAllText(
                        Path.Combine(Root, "data", "update-pending.json")));
                    UpdateTransaction.ValidateWork(Root, recoverPending.work);
                    var recoverRequest = UpdateJson.Read<UpdateRequest>(File.ReadAllText(
                        Path.Combine(Path.GetDirectoryName(recoverPending.work), "request.json")));
                    ValidateRoot(recoverRequest.root);
                    // The token must be 32 lowercase hex digits because it becomes part of a file
                    // name and a command-line argument.
                    if (!Regex.IsMatch(recoverRequest.health ?? "", "^[a-f0-9]{32}$"))
                    {
                        throw new Exception("恢复请求无效");
                    }
                    UpdateHealth.StopOwnedProbeBackend(Root, recoverRequest.health);
                    UpdateTransaction.Recover(Root);
                    // Reports failure even though the rollback succeeded, because the update
                    // itself did not complete, then restarts the restored client.
                    Result(false, "已恢复上次未完成的更新，可以重新检查更新。");
                    StartClient("");
                    return 0;
                }
                // Apply form is --apply <request.json>; the request's folder is the work folder
                // and must lie under data/updates.
                if (args.Length != 2 || args[0] != "--apply") throw new ArgumentException("更新参数无效");
                string requestPath = Path.GetFullPath(args[1]);
                string work = Path.GetDirectoryName(requestPath);
                UpdateTransaction.ValidateWork(Root, work);
                var request = UpdateJson.Read<UpdateRequest>(File.ReadAllText(requestPath));
                ValidateRoot(request.root);
                // The archive must be exactly download.zip in that work folder, so the request
                // cannot point Prepare at any other file.
                if (!Regex.IsMatch(request.health ?? "", "^[a-f0-9]{32}$")
                    || !string.Equals(Path.GetFullPath(request.archive),
                    Path.Combine(work, "download.zip"), StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("更新请求无效");
                }
                // The signature is checked against the embedded key before any release field is
                // used.
                var release = UpdateRelease.ParseSigned(request.envelope, Key());
                // A release whose minUpdater exceeds ClientUpdate.Protocol needs a newer updater,
                // so it is refused with a manual-download message.
                if (release.minUpdater > ClientUpdate.Protocol)
                {
                    throw new Exception("本次为重大升级，请从网页下载安装最新版");
                }
                var package = release.Select(ClientVersion.Load(Root));
                // Recomputes app versus full from the installed runtime. For example, installed
                // runtime "a" and release runtime "b" selects full, so a request of kind "app" is
                // rejected as a changed environment.
                string requestedKind = ReferenceEquals(package, release.app) ? "app" : "full";
                if (requestedKind != request.kind)
                {
                    throw new Exception("运行环境发生变化，请重新检查更新");
                }
                // Staging and verification happen before the client is asked to quit, so a bad
                // package fails while the old client keeps running.
                var txn = UpdateTransaction.Prepare(Root, Path.Combine(work, "transaction"),
                    request.archive, package, release);
                bool clientStopped = false;
                Process starter = null;
                try
                {
                    using (var parent = Process.GetProcessById(request.parentId))
                    {
                        // The parent must be the same client instance that made the request: its
                        // UTC start ticks must match, which guards against a reused process id.
                        if (parent.StartTime.ToUniversalTime().Ticks != request.parentStarted ||
                            !string.Equals(parent.MainModule.FileName,
                            Path.Combine(Root, "AI-Workbench-Client.exe"),
                            StringComparison.OrdinalIgnoreCase))
                        {
                            throw new Exception("正在运行的客户端身份不匹配");
                        }
                        // The ready file signals the waiting client that it may exit. The loop
                        // then waits up to 600 × 100 ms = 60 s and aborts as soon as a cancel file
                        // appears.
                        File.WriteAllText(Path.Combine(work, "ready"), "ready");
                        for (int i = 0; i < 600 && !parent.WaitForExit(100); i++)
                        {
                            if (File.Exists(Path.Combine(work, "cancel")))
                            {
                                throw new Exception("客户端取消了更新");
                            }
                        }
                        // Checked again after the loop, since the last wait may have timed out,
                        // and a cancel written at the final moment still wins.
                        if (!parent.HasExited || File.Exists(Path.Combine(work, "cancel")))
                        {
                            throw new Exception("客户端尚未退出，已取消更新");
                        }
                        // From here the client is stopped, so the failure path must restart it.
                        clientStopped = true;
                    }
                    // Apply saves the pending marker before its first file change; from then on
                    // the catch below can roll back.
                    txn.Apply();
                    Preflight();
                    string healthPath = Path.Combine(Root, "data", "updates",
                        "health-" + request.health + ".json");
                    // The new client runs in health mode with the token and is expected to write
                    // health-<token>.json reporting ready and the release version.
                    starter = StartClient("--update-health " + request.health);
                    bool started = false;
                    // Polls up to 180 × 250 ms, about 45 s. It stops early if the probe process
                    // exits, and a report with ready false fails at once with its error text.
                    for (int i = 0; i < 180; i++)
                    {
                        if (starter.HasExited) break;
                        if (File.Exists(healthPath))
                        {
                            var health = UpdateJson.Read<UpdateHealthReport>(File.ReadAllText(healthPath));
                            if (!health.ready) throw new Exception(health.error ?? "新版后台启动失败");
                            if (health.version == release.version) { started = true; break; }
                        }
                        Thread.Sleep(250);
                    }
                    if (!started)
                    {
                        throw new Exception("新版客户端未正常启动");
                    }
                    // Success is recorded before Commit; if Commit throws, the catch still finds
                    // the marker, rolls back and overwrites this result with a failure.
                    Result(true, "已升级到 " + release.version + "，账号与电脑连接已保留。");
                    txn.Commit();
                    // Updating the uninstall entry's DisplayVersion and deleting the health file
                    // are best effort; their errors do not undo the committed update.
                    try
                    {
                        using (var uninstall = Registry.CurrentUser.OpenSubKey(
                            "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\PrilevoAIWorkbench", true))
                        {
                            if (uninstall != null) uninstall.SetValue("DisplayVersion", release.version);
                        }
                        if (File.Exists(healthPath)) File.Delete(healthPath);
                    }
                    catch { }
                    return 0;
                }
                catch (Exception error)
                {
                    // A probe client that is still running is killed and given up to 6 s to exit
                    // before rollback begins.
                    if (starter != null && !starter.HasExited)
                    {
                        starter.Kill();
                        starter.WaitForExit(6000);
                    }
                    UpdateHealth.StopOwnedProbeBackend(Root, request.health);
                    string pendingPath = Path.Combine(Root, "data", "update-pending.json");
                    // Rolls back only when the marker names this transaction's work folder. If
                    // Apply found another transaction's marker, or failed before writing one, this
                    // run changed no installed file.
                    if (File.Exists(pendingPath) && UpdateJson.Read<UpdatePending>(File.ReadAllText(pendingPath)).work == txn.Work)
                    {
                        // If Rollback throws, its marker stays for Recover and the outer catch
                        // records the error.
                        txn.Rollback();
                        Result(false, "更新未完成，已恢复旧版：" + error.Message);
                    }
                    else
                    {
                        Result(false, "更新未完成：" + error.Message);
                    }
                    // Restarts the old client only if this run saw it exit; otherwise it is still
                    // running.
                    if (clientStopped) StartClient("");
                    return 1;
                }
                finally
                {
                    if (starter != null) starter.Dispose();
                }
            }
            catch (Exception error)
            {
                // Writing the result can itself throw, for example on an unreadable
                // client-version.json, so that error is swallowed to keep exit code 1.
                try { Result(false, "更新失败：" + error.Message); } catch { }
                return 1;
            }
            finally { if (owner) mutex.ReleaseMutex(); }
        }
    }
}

/// <summary>
/// Wraps JavaScriptSerializer with a 4 MiB length cap in both directions; Save goes through
/// AtomicWrite's temp-file-and-replace.
/// </summary>
static class UpdateJson
{
    public static string Write(object value)
    {
        var serializer = new JavaScriptSerializer();
        serializer.MaxJsonLength = 4 * 1024 * 1024;
        return serializer.Serialize(value);
    }
    public static T Read<T>(string value)
    {
        var serializer = new JavaScriptSerializer();
        serializer.MaxJsonLength = 4 * 1024 * 1024;
        return serializer.Deserialize<T>(value);
    }
    public static void Save(string path, object value)
    {
        UpdateFiles.AtomicWrite(path, Encoding.UTF8.GetBytes(Write(value)));
    }
}

/// <summary>
/// Loaded from client-version.json. When that file is absent the defaults apply: version 1.0.0, an
/// empty runtime and no files. Because ParseSigned rejects an empty runtime, such an install always
/// gets the full package from Select.
/// </summary>
class ClientVersion
{
    public string version = "1.0.0";
    public string runtime = "";
    public string[] files = new string[0];
    public static ClientVersion Load(string root)
    {
        string path = Path.Combine(root, "client-version.json");
        if (!File.Exists(path)) return new ClientVersion();
        return UpdateJson.Read<ClientVersion>(File.ReadAllText(path));
    }
}

/// <summary>
/// Download descriptor; ValidatePackage enforces its URL shape, size range and lowercase hex
/// SHA-256.
/// </summary>
class UpdatePackage
{
    public string url { get; set; }
    public string sha256 { get; set; }
    public long size { get; set; }
}

/// <summary>
/// payload is base64 of the release JSON; signature is base64 over the decoded payload bytes.
/// </summary>
class SignedRelease
{
    public string payload { get; set; }
    public string signature { get; set; }
}

class UpdateRelease
{
    public int schema { get; set; }
    public int minUpdater { get; set; }
    public string version { get; set; }
    public string runtime { get; set; }
    public string notes { get; set; }
    public UpdatePackage app { get; set; }
    public UpdatePackage full { get; set; }
    public static UpdateRelease ParseSigned(string envelope, string publicKey)
    {
        // Size is capped before any deserializing.
        if (envelope.Length > 131072) throw new InvalidDataException("版本清单过大");
        var signed = UpdateJson.Read<SignedRelease>(envelope);
        byte[] payloadBytes = Convert.FromBase64String(signed.payload);
        using (var rsa = new RSACryptoServiceProvider())
        {
            // Keeps the imported public key from being stored in a key container.
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(publicKey);
            // Verifies an RSA signature with SHA-256 over the exact payload bytes; the JSON is
            // parsed only after this passes.
            if (!rsa.VerifyData(payloadBytes, CryptoConfig.MapNameToOID("SHA256"),
                Convert.FromBase64String(signed.signature)))
            {
                throw new InvalidDataException("更新签名无效，已保持当前版本");
            }
        }
        var release = UpdateJson.Read<UpdateRelease>(
            Encoding.UTF8.GetString(payloadBytes));
        // Requires schema 1, a three-part numeric version such as 2.4.10, and a non-empty runtime.
        if (release.schema != 1 || !Regex.IsMatch(release.version ?? "", @"^\d+\.\d+\.\d+$")
            || string.IsNullOrEmpty(release.runtime)) throw new InvalidDataException("不支持此更新格式，请下载安装最新版");
        // Both packages must be valid even though only one is used.
        ValidatePackage(release.app);
        ValidatePackage(release.full);
        return release;
    }
    /// <summary>
    /// Accepts only an HTTPS URL on one fixed host and the default port, with no user info, query
    /// or fragment. The path must be /downloads/updates/&lt;digits and dots&gt;/app.zip or
    /// full.zip. Size must be 1 byte to 200 MiB, and the hash 64 lowercase hex digits, which is the
    /// form Hash produces.
    /// </summary>
    static void ValidatePackage(UpdatePackage p)
    {
        Uri url;
        if (p == null || !Uri.TryCreate(p.url, UriKind.Absolute, out url) ||
            url.Scheme != "https" || url.Host != "downloads.example" || !url.IsDefaultPort ||
            url.UserInfo.Length > 0 || url.Query.Length > 0 || url.Fragment.Length > 0 ||
            !Regex.IsMatch(url.AbsolutePath, "^/downloads/updates/[0-9.]+/(app|full)\\.zip$") ||
            p.size < 1 || p.size > 200 * 1024 * 1024 || !Regex.IsMatch(p.sha256 ?? "", "^[a-f0-9]{64}$"))
        {
            throw new InvalidDataException("更新下载信息不完整");
        }
    }
    public bool IsNewerThan(string current)
    {
        // System.Version compares parts numerically, so 1.10.0 is newer than 1.9.3, which a string
        // comparison would get wrong. A malformed current version throws.
        return new Version(version) > new Version(current);
    }
    public UpdatePackage Select(ClientVersion current)
    {
        // Same runtime gives app; otherwise full, the only kind whose runtime/ files Prepare
        // accepts.
        return current.runtime == runtime ? app : full;
    }
}
static class UpdateFiles
{
    public static string Hash(string path)
    {
        using (var stream = File.OpenRead(path))
        using (var hasher = SHA256.Create())
        {
            // Lowercase hex with the dashes removed, so it compares directly with manifest hashes
            // and with other Hash results.
            return BitConverter.ToString(hasher.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }
    public static void NoLinks(string path)
    {
        string full = Path.GetFullPath(path);
        // Walks up through each parent until GetDirectoryName returns null at the drive root.
        // Components that do not exist yet are skipped, so this also works on targets about to be
        // created.
        for (string current = full; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || Directory.Exists(current)) &&
                (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException("更新路径包含连接目录，已停止");
            }
        }
    }
    public static string Inside(string root, string relative)
    {
        root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        string target = Path.GetFullPath(Path.Combine(root, relative));
        // Requiring root plus a separator refuses "..\x", absolute paths, the root itself, and a
        // sibling such as C:\AppX for root C:\App.
        if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("更新文件越界");
        }
        NoLinks(target);
        return target;
    }
    public static bool Allowed(string path, bool runtime)
    {
        // Only relative forward-slash paths pass. An empty segment from "a//b" fails the pattern
        // below, and zip directory entries ending in "/" are refused.
        if (string.IsNullOrEmpty(path) || path.Contains("\\") || path.StartsWith("/") || path.EndsWith("/")) return false;
        foreach (var part in path.Split('/'))
        {
            // Rejects "." and ".." segments, names ending in a dot, and Windows device names even
            // with an extension, such as nul.txt.
            if (!Regex.IsMatch(part, @"^[a-zA-Z0-9_.-]+$") || part == "." || part == ".." || part.EndsWith(".") ||
                Regex.IsMatch(part, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\.|$)", RegexOptions.IgnoreCase)) return false;
        }
        // The workbench/ and web/ trees are always allowed and runtime/ only when the runtime flag
        // is set; otherwise only the six listed top-level files pass.
        if (path.StartsWith("workbench/", StringComparison.Ordinal) || path.StartsWith("web/", StringComparison.Ordinal)) return true;
        if (runtime && path.StartsWith("runtime/", StringComparison.Ordinal)) return true;
        return new[] { "AI-Workbench-Client.exe", "AI-Workbench-Client.exe.config",
            "AI-Workbench-Updater.exe", "AI-Workbench-Updater.exe.config", "uninstall.ps1",
            "client-version.json" }.Contains(path);
    }
    public static void AtomicWrite(string path, byte[] bytes)
    {
        NoLinks(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // A unique temp name beside the target keeps the final Replace or Move on the same volume.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                // Flush(true) pushes the bytes to disk before the swap.
                stream.Flush(true);
            }
            // File.Replace swaps in the new content over an existing file; a new file is simply
            // moved into place. The finally removes the temp if any step failed.
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    public static void AtomicCopy(string source, string target)
    {
        AtomicWrite(target, File.ReadAllBytes(source));
    }
}

class UpdateChange
{
    /// <summary>
    /// existed means the file was present before Apply and therefore has a backup; remove marks an
    /// old file to delete.
    /// </summary>
    public string path;
    public bool existed;
    public bool remove;
}
class UpdatePending
{
    /// <summary>
    /// The data/update-pending.json marker; while it exists, files under Root may be partly
    /// updated.
    /// </summary>
    public string work;
    public int pid;
    public long started;
}
class UpdateTransaction
{
    /// <summary>
    /// These public fields are what Apply saves to transaction.json and Recover reads back.
    /// </summary>
    public List<UpdateChange> Changes = new List<UpdateChange>();
    public string Root;
    public string Work;
    string Pending { get { return Path.Combine(Root, "data", "update-pending.json"); } }
    public static void ValidateWork(string root, string work)
    {
        // The trailing separator makes data/updates itself and a sibling such as data/updates2
        // fail.
        string expectedParent = Path.GetFullPath(Path.Combine(root, "data", "updates"))
            + Path.DirectorySeparatorChar;
        if (!Path.GetFullPath(work).StartsWith(expectedParent, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("更新工作目录无效");
        }
        UpdateFiles.NoLinks(work);
    }
    public static UpdateTransaction Prepare(string root, string work, string zip, UpdatePackage package, UpdateRelease release)
    {
        ValidateWork(root, work);
        UpdateFiles.NoLinks(zip);
        UpdateFiles.NoLinks(root);
        // Size and hash are checked before the zip is opened.
        if (new FileInfo(zip).Length != package.size || UpdateFiles.Hash(zip) != package.sha256)
        {
            throw new InvalidDataException("更新包校验失败，请重新检查更新");
        }
        // A fresh folder means stage and backup hold only this run's files; ExtractToFile and
        // File.Copy do not overwrite.
        if (Directory.Exists(work)) throw new InvalidDataException("更新工作目录已存在");
        Directory.CreateDirectory(work);
        var txn = new UpdateTransaction { Root = Path.GetFullPath(root), Work = Path.GetFullPath(work) };
        // Identity with release.full matches how Select returned the package.
        bool full = ReferenceEquals(package, release.full);
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long expanded = 0;
        using (var archive = ZipFile.OpenRead(zip))
        {
            if (archive.Entries.Count > 12000) throw new InvalidDataException("更新包文件过多");
            foreach (var entry in archive.Entries)
            {
                string path = entry.FullName;
                // Each entry must be an allowed path, unique ignoring case, and not a Unix
                // symlink. The upper 16 bits of ExternalAttributes hold the Unix mode, and 0xA000
                // is the symlink type.
                if (!UpdateFiles.Allowed(path, full) || !paths.Add(path) ||
                    ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000)
                {
                    throw new InvalidDataException("更新包包含不允许的文件：" + path);
                }
                // Sums the declared uncompressed lengths; a single entry over 64 MiB or a running
                // total over 500 MiB stops the update.
                expanded += entry.Length;
                if (entry.Length > 64L * 1024 * 1024 || expanded > 500L * 1024 * 1024)
                    throw new InvalidDataException("更新包展开大小异常");
                // The path must resolve inside the install root as well as inside stage.
                UpdateFiles.Inside(root, path);
                string target = UpdateFiles.Inside(Path.Combine(work, "stage"), path);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                entry.ExtractToFile(target);
            }
        }
        if (!paths.Contains("client-version.json") || !paths.Contains("AI-Workbench-Client.exe"))
        {
            throw new InvalidDataException("更新包不完整");
        }
        var staged = ClientVersion.Load(Path.Combine(work, "stage"));
        var current = ClientVersion.Load(root);
        // For example, release 1.4.0 over installed 1.3.9 passes, while reinstalling 1.4.0 fails.
        if (staged.version != release.version || staged.runtime != release.runtime ||
            !release.IsNewerThan(current.version))
        {
            throw new InvalidDataException("更新包版本不匹配");
        }
        if (!full && current.runtime != release.runtime)
        {
            throw new InvalidDataException("此更新需要新的运行环境");
        }
        // Every archive entry must be listed in the staged files, and every listed file must be
        // present, except runtime/ files in an app package.
        var expected = new HashSet<string>(staged.files, StringComparer.OrdinalIgnoreCase);
        foreach (var path in paths)
        {
            if (!expected.Contains(path)) throw new InvalidDataException("更新文件未在清单中登记");
        }
        foreach (var path in staged.files)
        {
            if (!UpdateFiles.Allowed(path, true)) throw new InvalidDataException("版本文件清单无效");
            if (!full && path.StartsWith("runtime/")) continue;
            if (!paths.Contains(path)) throw new InvalidDataException("更新缺少文件：" + path);
        }
        // Writes are sorted ordinally with client-version.json last, so the version file changes
        // only after every other new file is copied; Rollback walks the list in reverse.
        foreach (string path in paths.OrderBy(x => x == "client-version.json" ? 1 : 0).ThenBy(x => x, StringComparer.Ordinal))
        {
            txn.Changes.Add(new UpdateChange
            {
                path = path,
                existed = File.Exists(UpdateFiles.Inside(root, path))
            });
        }
        // Old files absent from the new list are queued for deletion after the writes, except
        // runtime/ files on app updates, and only if they exist now.
        foreach (string path in current.files)
        {
            if (!UpdateFiles.Allowed(path, true)) throw new InvalidDataException("旧版本文件清单无效");
            if (expected.Contains(path) || (path.StartsWith("runtime/") && !full)) continue;
            if (File.Exists(UpdateFiles.Inside(root, path)))
            {
                txn.Changes.Add(new UpdateChange { path = path, existed = true, remove = true });
            }
        }
        return txn;
    }
    public void Apply()
    {
        // Another transaction's marker blocks this one. Main's catch then sees a marker that does
        // not name this work folder and does not roll back.
        if (File.Exists(Pending)) throw new IOException("有尚未恢复的更新，请重新启动客户端");
        foreach (var change in Changes)
        {
            if (!change.existed) continue;
            string backup = UpdateFiles.Inside(Path.Combine(Work, "backup"), change.path);
            Directory.CreateDirectory(Path.GetDirectoryName(backup));
            File.Copy(UpdateFiles.Inside(Root, change.path), backup);
        }
        // The change list and then the marker are saved before any file under Root changes, so a
        // crash in the loop below leaves Recover both the list and the backups.
        UpdateJson.Save(Path.Combine(Work, "transaction.json"), this);
        using (var current = Process.GetCurrentProcess())
        {
            UpdateJson.Save(Pending, new UpdatePending {
                work = Work, pid = current.Id, started = current.StartTime.ToUniversalTime().Ticks
            });
        }
        foreach (var change in Changes)
        {
            string target = UpdateFiles.Inside(Root, change.path);
            if (change.remove) File.Delete(target);
            else UpdateFiles.AtomicCopy(
                UpdateFiles.Inside(Path.Combine(Work, "stage"), change.path), target);
        }
    }
    public void Rollback()
    {
        var failures = new List<Exception>();
        // Reverse order undoes deletions first. Each path is checked again with Allowed because
        // the list may have come from transaction.json on disk.
        foreach (var change in Changes.AsEnumerable().Reverse())
        {
            try
            {
                if (!UpdateFiles.Allowed(change.path, true)) throw new InvalidDataException("恢复清单包含无效路径");
                string target = UpdateFiles.Inside(Root, change.path);
                if (change.existed)
                {
                    string backup = UpdateFiles.Inside(Path.Combine(Work, "backup"), change.path);
                    // A file that is present and byte-identical to its backup is left alone;
                    // changed or missing files are restored.
                    if (!File.Exists(target) || UpdateFiles.Hash(target) != UpdateFiles.Hash(backup))
                    {
                        UpdateFiles.AtomicCopy(backup, target);
                    }
                }
                else if (File.Exists(target)) File.Delete(target);
            }
            catch (Exception error) { failures.Add(error); }
        }
        // On any failure the marker stays; Commit runs only when every change was undone.
        if (failures.Count > 0) throw new AggregateException("恢复尚未完成，下次启动会重试", failures);
        Commit();
    }
    public void Commit()
    {
        // Deleting the marker ends the transaction; the work folder and its backups are not
        // removed here.
        if (File.Exists(Pending)) File.Delete(Pending);
    }
    public static void Recover(string root)
    {
        var state = UpdateJson.Read<UpdatePending>(File.ReadAllText(
            Path.Combine(root, "data", "update-pending.json")));
        ValidateWork(root, state.work);
        string manifestPath = Path.Combine(state.work, "transaction.json");
        var txn = UpdateJson.Read<UpdateTransaction>(File.ReadAllText(manifestPath));
        // The manifest's Root and Work must match the marker and the install root, so a saved
        // manifest cannot redirect the rollback.
        if (!string.Equals(Path.GetFullPath(txn.Root), Path.GetFullPath(root), StringComparison.OrdinalIgnoreCase)
            || !string.Equals(Path.GetFullPath(txn.Work), Path.GetFullPath(state.work), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("恢复目录不匹配");
        }
        txn.Rollback();
    }
}

/// <summary>
/// Fields of request.json: parentStarted is compared with the parent's UTC start ticks, health is
/// the 32-hex token, and kind is "app" or "full".
/// </summary>
class UpdateRequest
{
    public string root;
    public string archive;
    public string envelope;
    public string kind;
    public string health;
    public int parentId;
    public long parentStarted;
}

/// <summary>
/// Pairs a parsed release with the envelope it was parsed from.
/// </summary>
class AvailableUpdate
{
    public UpdateRelease release;
    public string envelope;
}
