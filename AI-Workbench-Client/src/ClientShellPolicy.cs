/*
 * Decides whether a start stays in the tray, and the tray text. NotifyIcon.Text holds at most 63
 * characters, so a long user name is cut to fit.
 */
internal static class ClientShellPolicy {
    public static string Action(bool hide, bool authenticated) {
        if (hide) return "tray";
        return authenticated ? "workbench" : "login";
    }

    public static string Tooltip(string username) {
        if (username == null) return "PrilevoAI · 未登录";
        var text = "PrilevoAI · " + username;
        return text.Length <= 63 ? text : text.Substring(0, 62) + "…";
    }
}
