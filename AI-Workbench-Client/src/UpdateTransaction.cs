/*
 * Stages and installs a client update package as a recoverable file transaction. Prepare checks
 * the zip's size and SHA-256 and the archive's entries, extracts them under work/stage, checks
 * both version manifests and builds the Changes list of writes and removals. Apply backs up each
 * file that already exists into work/backup, saves the transaction to work/transaction.json and
 * writes the root-level pending marker before touching any installed file. Rollback, also reached
 * through Recover after a restart, restores backups in reverse order and deletes the pending
 * marker only when every item succeeded.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO.Compression;

internal class UpdateTransaction {
    public List<UpdateChange> Changes = new List<UpdateChange>();
    public string Root;
    public string Work;
    string Pending { get { return Path.Combine(Root, "data", "update-pending.json"); } }

    public static void ValidateWork(string root, string work) {
        // The trailing separator stops a sibling such as data/updates-x from passing the prefix
        // test for data/updates.
        string parent = Path.GetFullPath(Path.Combine(root, "data", "updates")) + Path.DirectorySeparatorChar;
        if (!Path.GetFullPath(work).StartsWith(parent, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("更新工作目录无效");
        UpdateFiles.NoLinks(work);
    }

    public static UpdateTransaction Prepare(string root, string work, string zip, UpdatePackage package, UpdateRelease release) {
        ValidateWork(root, work);
        UpdateFiles.NoLinks(zip);
        UpdateFiles.NoLinks(root);
        if (new FileInfo(zip).Length != package.size || UpdateFiles.Hash(zip) != package.sha256) throw new InvalidDataException("更新包校验失败，请重新检查更新");
        if (Directory.Exists(work)) throw new InvalidDataException("更新工作目录已存在");
        Directory.CreateDirectory(work);
        var tx = new UpdateTransaction { Root = Path.GetFullPath(root), Work = Path.GetFullPath(work) };
        // The package counts as full only when it is the same object as release.full, not merely
        // an equal one.
        bool full = object.ReferenceEquals(package, release.full);
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        using (var archive = ZipFile.OpenRead(zip)) {
            if (archive.Entries.Count > 12000) throw new InvalidDataException("更新包文件过多");
            foreach (var entry in archive.Entries) {
                string rel = entry.FullName;
                // The high 16 bits of ExternalAttributes hold a Unix file mode, and 0xA000 in its
                // type bits marks a symbolic link; duplicate names, compared ignoring case, are
                // rejected by names.Add.
                if (!UpdateFiles.Allowed(rel, full) || !names.Add(rel) || (((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000)) throw new InvalidDataException("更新包包含不允许的文件：" + rel);
                total += entry.Length;
                // Caps are 64 MiB for any single entry and 500 MiB summed over the entries checked
                // so far.
                if (entry.Length > 64L * 1024 * 1024 || total > 500L * 1024 * 1024) throw new InvalidDataException("更新包展开大小异常");
                // This call's result is discarded; the same relative path is checked against the
                // install root before extraction.
                UpdateFiles.Inside(root, rel);
                string dest = UpdateFiles.Inside(Path.Combine(work, "stage"), rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                entry.ExtractToFile(dest);
            }
        }
        if (!names.Contains("client-version.json") || !names.Contains("AI-Workbench-Client.exe")) throw new InvalidDataException("更新包不完整");
        ClientVersion incoming;
        ClientVersion current;
        incoming = ClientVersion.Load(Path.Combine(work, "stage"));
        current = ClientVersion.Load(root);
        if (incoming.version != release.version || incoming.runtime != release.runtime || !release.IsNewerThan(current.version)) throw new InvalidDataException("更新包版本不匹配");
        // A partial package carries no runtime, so the installed runtime must already match.
        if (!full && current.runtime != release.runtime) throw new InvalidDataException("此更新需要新的运行环境");
        var declared = new HashSet<string>(incoming.files, StringComparer.OrdinalIgnoreCase);
        foreach (string name in names) if (!declared.Contains(name)) throw new InvalidDataException("更新文件未在清单中登记");
        foreach (string name in incoming.files) {
            if (!UpdateFiles.Allowed(name, true)) throw new InvalidDataException("版本文件清单无效");
            // Partial packages may omit runtime/ files that the manifest lists.
            if (!full && name.StartsWith("runtime/")) continue;
            if (!names.Contains(name)) throw new InvalidDataException("更新缺少文件：" + name);
        }
        // client-version.json sorts last and the rest sort ordinally, so for a.dll,
        // client-version.json, B.exe the order is B.exe, a.dll, client-version.json.
        foreach (string rel in names.OrderBy(x => x == "client-version.json" ? 1 : 0).ThenBy(x => x, StringComparer.Ordinal)) tx.Changes.Add(new UpdateChange { path = rel, existed = File.Exists(UpdateFiles.Inside(root, rel)) });
        // Files listed only in the old manifest become removals, except runtime files during a
        // partial update.
        foreach (string rel in current.files) {
            if (!UpdateFiles.Allowed(rel, true)) throw new InvalidDataException("旧版本文件清单无效");
            if (declared.Contains(rel)) continue;
            if (rel.StartsWith("runtime/") && !full) continue;
            if (File.Exists(UpdateFiles.Inside(root, rel))) tx.Changes.Add(new UpdateChange { path = rel, existed = true, remove = true });
        }
        return tx;
    }

    public void Apply() {
        // An unresolved earlier transaction must be rolled back before another may start.
        if (File.Exists(Pending)) throw new IOException("有尚未恢复的更新，请重新启动客户端");
        foreach (var item in Changes) if (item.existed) {
            string dest = UpdateFiles.Inside(Path.Combine(Work, "backup"), item.path);
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            File.Copy(UpdateFiles.Inside(Root, item.path), dest);
        }
        UpdateJson.Save(Path.Combine(Work, "transaction.json"), this);
        using (var p = Process.GetCurrentProcess()) {
            // The process id plus its UTC start ticks are recorded with the pending marker.
            UpdateJson.Save(Pending, new UpdatePending { work = Work, pid = p.Id, started = p.StartTime.ToUniversalTime().Ticks });
        }
        // Changes run in the order built by Prepare, so the version manifest is written after
        // every other file.
        foreach (var item in Changes) {
            string target = UpdateFiles.Inside(Root, item.path);
            if (item.remove) File.Delete(target);
            else UpdateFiles.AtomicCopy(UpdateFiles.Inside(Path.Combine(Work, "stage"), item.path), target);
        }
    }

    public void Rollback() {
        var failures = new List<Exception>();
        // Reverse order undoes the last changes first, so the version manifest is restored before
        // the other files.
        foreach (var item in Changes.AsEnumerable().Reverse()) {
            try {
                if (!UpdateFiles.Allowed(item.path, true)) throw new InvalidDataException("恢复清单包含无效路径");
                string target = UpdateFiles.Inside(Root, item.path);
                if (item.existed) {
                    string old = UpdateFiles.Inside(Path.Combine(Work, "backup"), item.path);
                    // The copy is skipped when the target already matches the backup, so running
                    // Rollback again repeats no finished restore.
                    if (!File.Exists(target) || UpdateFiles.Hash(target) != UpdateFiles.Hash(old)) UpdateFiles.AtomicCopy(old, target);
                } else if (File.Exists(target)) File.Delete(target);
            } catch (Exception e) { failures.Add(e); }
        }
        // The pending marker stays in place, so the next start can run Recover again.
        if (failures.Count > 0) throw new AggregateException("恢复尚未完成，下次启动会重试", failures);
        Commit();
    }

    public void Commit() { if (File.Exists(Pending)) File.Delete(Pending); }

    public static void Recover(string root) {
        string pending = File.ReadAllText(Path.Combine(root, "data", "update-pending.json"));
        var item = UpdateJson.Read<UpdatePending>(pending);
        ValidateWork(root, item.work);
        string path = Path.Combine(item.work, "transaction.json");
        var tx = UpdateJson.Read<UpdateTransaction>(File.ReadAllText(path));
        // Both stored directories must equal the ones being recovered, ignoring case, before any
        // file is restored.
        if (!string.Equals(Path.GetFullPath(tx.Root), Path.GetFullPath(root), StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Path.GetFullPath(tx.Work), Path.GetFullPath(item.work), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("恢复目录不匹配");
        tx.Rollback();
    }
}

internal class UpdateRequest {
    public string root;
    public string archive;
    public string envelope;
    public string kind;
    public string health;
    public int parentId;
    public long parentStarted;
}

internal class AvailableUpdate {
    public UpdateRelease release;
    public string envelope;
}
