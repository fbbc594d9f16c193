/*
 * Restores a saved cloud login from data\cloud.json under root. Load returns a session only when
 * the server matches, the DPAPI token decrypts for this Windows user, and the username and local
 * id are set; otherwise Restore calls the callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

class ClientSession {
    public string Username;
    public string Server;
    public string LocalId;
    public string Alias;

    public static ClientSession Restore(string root, Action invalidated) {
        ClientSession session = Load(root);
        if (session == null) invalidated();
        return session;
    }

    public static ClientSession Load(string root) {
        // Any missing key, bad Base64, non-string value or token protected by another user returns
        // null from the catch.
        try {
            string path = Path.Combine(root, "data", "cloud.json");
            if (!File.Exists(path)) return null;
            Dictionary<string, object> values = UpdateJson.Read<Dictionary<string, object>>(File.ReadAllText(path));
            string serverValue = (string)values["server"];
            // Only one server is accepted; a trailing slash is ignored.
            if (serverValue.TrimEnd('/') != "https://ai.workbench.example") return null;
            byte[] protectedToken = Convert.FromBase64String((string)values["protected_token"]);
            byte[] token = ProtectedData.Unprotect(protectedToken, null, DataProtectionScope.CurrentUser);
            bool valid = token.Length >= 16;
            // The token is only length-checked and then zeroed, so the session never holds it.
            Array.Clear(token, 0, token.Length);
            string username = (string)values["username"];
            string localId = (string)values["local_id"];
            if (!valid || string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(localId)) return null;
            // Alias falls back to the machine name.
            return new ClientSession {
                Username = username, Server = serverValue, LocalId = localId,
                Alias = values.ContainsKey("alias") ? (string)values["alias"] : Environment.MachineName
            };
        } catch { return null; }
    }
}
