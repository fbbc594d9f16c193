/*
 * The local workbench window: the page that the local backend serves on 127.0.0.1:19180, shown in
 * the framework's WebBrowser control. Closing it leaves the client running in the tray.
 */
using System.Drawing;
using System.Windows.Forms;

internal class LocalWorkbench : Form {
    public LocalWorkbench(string root, string username, Icon icon) {
        Text = "PrilevoAI · 本地工作台 · " + username;
        Icon = icon;
        ClientSize = new Size(1100, 720);
        StartPosition = FormStartPosition.CenterScreen;
        var browser = new WebBrowser { Dock = DockStyle.Fill };
        Controls.Add(browser);
        browser.Navigate("http://127.0.0.1:19180/");
    }
}
