/*
 * Stages an update package in a working folder under data/updates, applies it to the install root,
 * and can undo it. Prepare checks the archive's size and hash, extracts it into work/stage,
 * compares the old and new manifests, and builds an ordered change list. Apply backs up existing
 * files and writes transaction.json and the pending marker before changing root. Rollback undoes
 * the changes in reverse and then calls Commit, which clears the marker. After a restart, Recover
 * reloads both files and calls Rollback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;

internal class UpdateTransaction
{
    public List<UpdateChange> Changes = new List<UpdateChange>();
    public string Root, Work;
    /// <summary>
    /// Apply creates this marker and Commit deletes it. While it exists, Apply refuses to run.
    /// </summary>
    string Pending { get { return Path.Combine(Root, "data", "update-pending.json"); } }

    public static void ValidateWork(string root, string work)
    {
        // The trailing separator makes a sibling folder such as "updates2" fail the prefix test.
        string updates = Path.GetFullPath(Path.Combine(root, "data", "updates")) + Path.DirectorySeparatorChar;
        if (!Path.GetFullPath(work).StartsWith(updates, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("更新工作目录无效");
        UpdateFiles.NoLinks(work);
    }

    public static UpdateTransaction Prepare(string root, string work, string zip, UpdatePackage package, UpdateRelease release)
    {
        ValidateWork(root, work);
        UpdateFiles.NoLinks(zip); UpdateFiles.NoLinks(root);
        if (new FileInfo(zip).Length != package.size || UpdateFiles.Hash(zip) != package.sha256) throw new InvalidDataException("更新包校验失败，请重新检查更新");
        if (Directory.Exists(work)) throw new InvalidDataException("更新工作目录已存在");
        Directory.CreateDirectory(work);
        UpdateTransaction tx = new UpdateTransaction { Root = Path.GetFullPath(root), Work = Path.GetFullPath(work) };
        // Only the full package may contain runtime files or remove runtime files. Delta packages
        // leave them alone.
        bool full = ReferenceEquals(package, release.full); HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total = 0;
        using (ZipArchive z = ZipFile.OpenRead(zip))
        {
            if (z.Entries.Count > 12000) throw new InvalidDataException("更新包文件过多");
            foreach (ZipArchiveEntry e in z.Entries)
            {
                // Bits 16 and up of ExternalAttributes hold Unix mode bits, and 0xA000 there marks
                // a symbolic link. Duplicate names are also rejected.
                string n = e.FullName; if (!UpdateFiles.Allowed(n, full) || !names.Add(n) || ((e.ExternalAttributes>>16)&0xF000)==0xA000) throw new InvalidDataException("更新包包含不允许的文件：" + n);
                // The limits are 64 MiB per entry and 500 MiB in total. A running sum catches the
                // total overflow before more is extracted.
                total += e.Length; if (e.Length > 67108864L || total > 524288000L) throw new InvalidDataException("更新包展开大小异常");
                // The first Inside call only checks that the name also stays inside root. Its
                // result is unused.
                UpdateFiles.Inside(root, n); string dest = UpdateFiles.Inside(Path.Combine(work, "stage"), n); Directory.CreateDirectory(Path.GetDirectoryName(dest));
                e.ExtractToFile(dest);
            }
        }
        if (!names.Contains("client-version.json") || !names.Contains("AI-Workbench-Client.exe")) throw new InvalidDataException("更新包不完整");
        ClientVersion loaded = ClientVersion.Load(Path.Combine(work,"stage")), current=ClientVersion.Load(root);
        if (loaded.version != release.version || loaded.runtime != release.runtime || !release.IsNewerThan(current.version)) throw new InvalidDataException("更新包版本不匹配");
        // A delta package cannot change the runtime, so the installed runtime must already match.
        if (!full && current.runtime != release.runtime) throw new InvalidDataException("此更新需要新的运行环境");
        HashSet<string> expected = new HashSet<string>(loaded.files, StringComparer.OrdinalIgnoreCase);
        foreach (string n in names) if (!expected.Contains(n)) throw new InvalidDataException("更新文件未在清单中登记");
        foreach (string n in loaded.files) { if (!UpdateFiles.Allowed(n, true)) throw new InvalidDataException("版本文件清单无效"); if (full || !n.StartsWith("runtime/")) { if(!names.Contains(n)) throw new InvalidDataException("更新缺少文件：" + n);} }
        // Sorting puts client-version.json last and the rest in ordinal order, so {b.dll,
        // client-version.json, a.exe} becomes a.exe, b.dll, client-version.json.
        foreach (string n in names.OrderBy(x=>x=="client-version.json"?1:0).ThenBy(x=>x,StringComparer.Ordinal)) tx.Changes.Add(new UpdateChange{path=n,existed=File.Exists(UpdateFiles.Inside(root,n))});
        // Existing files listed in the old manifest but not the new one are removed. Old runtime
        // files are kept unless the package is full.
        foreach (string n in current.files) { if (!UpdateFiles.Allowed(n, true)) throw new InvalidDataException("旧版本文件清单无效"); if (!expected.Contains(n) && (!n.StartsWith("runtime/") || full) && File.Exists(UpdateFiles.Inside(root,n))) tx.Changes.Add(new UpdateChange{path=n,existed=true,remove=true}); }
        return tx;
    }

    public void Apply()
    {
        if (File.Exists(Pending)) throw new IOException("有尚未恢复的更新，请重新启动客户端");
        // Backups are taken before the marker exists. A failure here leaves root untouched.
        foreach (UpdateChange c in Changes) if (c.existed) { string b=UpdateFiles.Inside(Path.Combine(Work,"backup"),c.path); Directory.CreateDirectory(Path.GetDirectoryName(b)); File.Copy(UpdateFiles.Inside(Root,c.path),b); }
        // The marker records the process id and start time next to the working folder.
        UpdateJson.Save(Path.Combine(Work,"transaction.json"), this); using (Process p=Process.GetCurrentProcess()) UpdateJson.Save(Pending,new UpdatePending{work=Work,pid=p.Id,started=p.StartTime.ToUniversalTime().Ticks});
        foreach (UpdateChange c in Changes) { string d=UpdateFiles.Inside(Root,c.path); if (c.remove) File.Delete(d); else UpdateFiles.AtomicCopy(UpdateFiles.Inside(Path.Combine(Work,"stage"),c.path),d); }
    }

    public void Rollback()
    {
        List<Exception> errors=new List<Exception>();
        // Undoing in reverse order restores client-version.json first.
        foreach (UpdateChange c in Changes.AsEnumerable().Reverse()) try {
            if (!UpdateFiles.Allowed(c.path, true)) throw new InvalidDataException("恢复清单包含无效路径");
            string d=UpdateFiles.Inside(Root,c.path);
            // A file that already matches its backup is not copied again, so repeating this on a
            // retry is harmless.
            if (c.existed) { string b=UpdateFiles.Inside(Path.Combine(Work,"backup"),c.path); if(!File.Exists(d)||UpdateFiles.Hash(d)!=UpdateFiles.Hash(b))UpdateFiles.AtomicCopy(b,d);} else if(File.Exists(d)) File.Delete(d);
        } catch(Exception ex){errors.Add(ex);} 
        // If any change failed, the marker stays, so Recover runs again on the next start.
        if (errors.Count>0) throw new AggregateException("恢复尚未完成，下次启动会重试", errors); Commit();
    }

    public void Commit() { if (File.Exists(Pending)) File.Delete(Pending); }

    public static void Recover(string root)
    {
        UpdatePending pending; using (StreamReader stream=File.OpenText(Path.Combine(root,"data","update-pending.json"))) pending=UpdateJson.Read<UpdatePending>(stream.ReadToEnd()); ValidateWork(root,pending.work);
        UpdateTransaction tx; using (StreamReader stream=File.OpenText(Path.Combine(pending.work,"transaction.json"))) tx=UpdateJson.Read<UpdateTransaction>(stream.ReadToEnd());
        // Root and Work inside transaction.json must match the marker's paths before files are
        // restored.
        if (!string.Equals(Path.GetFullPath(tx.Root),Path.GetFullPath(root),StringComparison.OrdinalIgnoreCase)||!string.Equals(Path.GetFullPath(tx.Work),Path.GetFullPath(pending.work),StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("恢复目录不匹配"); tx.Rollback();
    }
}
