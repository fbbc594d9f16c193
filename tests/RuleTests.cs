/*
 * Calls UpdateFiles.Allowed and ClientSession.Load directly, with no window or backend, and checks
 * each rule case by case.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

// The rules that the jobs rest on: which files an update may hold, and which saved login counts.
public class RuleTests {
    [Fact]
    public void UpdateFilesAllowOnlyTheLayoutAndRuntimeOnlyInAFullPackage() {
        // The second argument marks a full package; runtime paths pass only when it is true.
        Assert.True(UpdateFiles.Allowed("workbench/server.py", false));
        Assert.True(UpdateFiles.Allowed("runtime/python.exe", true));
        Assert.False(UpdateFiles.Allowed("runtime/python.exe", false));
        // Each rejected path must fail even in a full package: an unknown top-level file, parent
        // segments, a backslash, a reserved device name, a leading slash and a bare folder.
        foreach (var path in new[] { "other.exe", "../AI-Workbench-Client.exe", "workbench/../x.py", "workbench\\x.py", "workbench/CON.py", "/client-version.json", "workbench/" })
            Assert.False(UpdateFiles.Allowed(path, true), path);
    }

    [Fact]
    public void SavedLoginCountsOnlyForTheServerWithAProtectedTokenOfThisUser() {
        var root = Support.Temp();
        Directory.CreateDirectory(Path.Combine(root, "data"));
        // Writes a cloud.json for alice with the token protected under the current user, then
        // loads it back.
        Func<string, string, ClientSession> load = (server, token) => {
            File.WriteAllText(Path.Combine(root, "data", "cloud.json"), UpdateJson.Write(new {
                server, username = "alice", local_id = "m1",
                protected_token = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser))
            }));
            return ClientSession.Load(root);
        };
        // A trailing slash on the server still matches, and since the file holds no alias, the
        // loaded alias must be the machine name.
        Assert.Equal(Environment.MachineName, load("https://ai.workbench.example/", new string('t', 16)).Alias);
        // A different server, or a token shorter than 16 characters, must give null.
        Assert.Null(load("https://service.example", new string('t', 16)));
        Assert.Null(load("https://ai.workbench.example", "short"));
    }
}
