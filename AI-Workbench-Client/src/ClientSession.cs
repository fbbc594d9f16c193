/*
 * Rebuilds a saved cloud login from data/cloud.json under a given root, and any failed check or
 * thrown error yields null. The server must match one fixed address, ignoring trailing slashes.
 * The token must decrypt for the current Windows user to at least 16 bytes, which are wiped right
 * away.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

class ClientSession {
 public string Username,Server,LocalId,Alias;
 /// <summary>
 /// Invokes the callback when Load gives null, but still returns that null.
 /// </summary>
 public static ClientSession Restore(string root,Action invalidated){ClientSession s=Load(root);if(s==null)invalidated();return s;}
 public static ClientSession Load(string root){try{string path=Path.Combine(root,"data","cloud.json");if(!File.Exists(path))return null;var j=UpdateJson.Read<Dictionary<string,object>>(File.ReadAllText(path));string server=(string)j["server"];if(server.TrimEnd('/')!="https://ai.workbench.example")return null;var token=System.Convert.FromBase64String((string)j["protected_token"]);var plain=ProtectedData.Unprotect(token,null,DataProtectionScope.CurrentUser);bool usable=plain.Length>=16;Array.Clear(plain,0,plain.Length);string username=(string)j["username"];string lid=(string)j["local_id"];if(!usable || string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(lid))return null;return new ClientSession{Username=username,Server=server,LocalId=lid,Alias=j.ContainsKey("alias")?(string)j["alias"]:Environment.MachineName};}catch{return null;}}
}
