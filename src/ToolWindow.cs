/*
 * Hosts an HTML page, extracted from the assembly resource "tool.html", in a WebView2 control
 * inside a single-instance WinForms window, and serves it from a virtual host mapped to a folder
 * under local app data. Navigation, new windows, permission requests and downloads are
 * intercepted: only the virtual host loads in place, a short list of https hosts opens in the
 * external browser, and permissions are denied. The page saves backups by posting a "save" web
 * message, which the window writes to disk as UTF-8. When launched with exactly "--smoke" and a
 * report path, the window runs hidden, checks the loaded page, clicks its backup button and writes
 * PASS or FAIL to the report before exiting with a status code.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal class ToolWindow : Form
{
  private WebView2 web;
  /// <summary>
  /// Holds the report path only in test mode and stays null otherwise; every test-only branch
  /// checks it.
  /// </summary>
  private string report;

  public ToolWindow()
  {
    web = new WebView2();
    // GetCommandLineArgs puts the executable at index 0, so a length of 3 means exactly two user
    // arguments.
    report = (Environment.GetCommandLineArgs().Length == 3 && Environment.GetCommandLineArgs()[1] == "--smoke") ? Environment.GetCommandLineArgs()[2] : null;
    Text = "제작재료계산기 · VALNOLIO"; Size = new Size(1160, 820); MinimumSize = new Size(650, 520); StartPosition = FormStartPosition.CenterScreen;
    BackColor = Color.FromArgb(17, 17, 15);
    if (report != null) { Opacity = 0; ShowInTaskbar = false; }
    try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
    web.Dock = DockStyle.Fill;
    web.DefaultBackgroundColor = BackColor;
    Controls.Add(web);
    Shown += async delegate(object o, EventArgs e)
    {
      try
      {
        // Test runs use a separate "_test" folder, so their browser profile and extracted page
        // stay apart from normal use.
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VALNOLIO", "WoWUtilities", "materials" + (report != null ? "_test" : ""));
        Directory.CreateDirectory(root);
        var env = await CoreWebView2Environment.CreateAsync(null, root);
        await web.EnsureCoreWebView2Async(env);
        web.CoreWebView2.Settings.AreHostObjectsAllowed = false;
        web.CoreWebView2.Settings.IsWebMessageEnabled = true;
        web.CoreWebView2.Settings.AreDevToolsEnabled = false;
        string screen = Path.Combine(root, "screen");
        Directory.CreateDirectory(screen);
        // The page is rewritten on every start, overwriting any earlier app.html with the embedded
        // copy.
        using (Stream app = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("tool.html"))
        using (FileStream file = File.Create(Path.Combine(screen, "app.html"))) app.CopyTo(file);
        web.CoreWebView2.SetVirtualHostNameToFolderMapping("valnolio-tool.local", screen, CoreWebView2HostResourceAccessKind.Allow);
        web.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
        web.CoreWebView2.NewWindowRequested += OnNewWindowRequested;
        web.CoreWebView2.NavigationStarting += OnNavigationStarting;
        web.CoreWebView2.PermissionRequested += OnPermissionRequested;
        web.CoreWebView2.DownloadStarting += OnDownloadStarting;
        // Only test runs watch for completion, to check the page and start the export.
        if (report != null) web.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
        web.CoreWebView2.Navigate("https://valnolio-tool.local/app.html");
      }
      catch (Exception ex)
      {
        // Exit codes 2 to 5 tell which stage of a test run failed; 4 marks setup.
        if (report != null) { File.WriteAllText(report, "FAIL " + ex.Message); Environment.Exit(4); }
        MessageBox.Show(this, "화면을 준비하지 못했습니다.\n인터넷에 연결해 Microsoft Edge WebView2 Runtime 설치 상태를 확인하세요.\n함께 제공된 HTML 파일은 브라우저에서 바로 열 수 있습니다.", "실행 안내");
      }
    };
  }

  private void OpenExternal(string url)
  {
    Uri parsed;
    // URLs that are not absolute https links to one of these three hosts are dropped without
    // notice.
    if (Uri.TryCreate(url, UriKind.Absolute, out parsed) && parsed.Scheme == "https" && (parsed.Host == "valnolio.org" || parsed.Host == "belretra.com" || parsed.Host == "welbedor.com"))
    {
      try { Process.Start(parsed.AbsoluteUri); }
      catch { MessageBox.Show(this, "외부 브라우저를 열지 못했습니다."); }
    }
  }


  [STAThread]
  private static void Main()
  {
    Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
    bool created;
    // The Local\ mutex is per session, so a second launch in the same session shows a notice and
    // returns.
    using (Mutex mutex = new Mutex(true, @"Local\VALNOLIO_WoW_Utility_materials", out created)) {
      if (!created) { MessageBox.Show("이 도구가 이미 실행 중입니다."); return; }
      Application.Run(new ToolWindow());
    }
  }

  private void OnDownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e)
  {
    // Handled suppresses WebView2's own download UI; closing the dialog cancels the download.
    e.Handled = true;
    using (SaveFileDialog dialog = new SaveFileDialog { FileName = Path.GetFileName(e.ResultFilePath), Filter = "자료 파일|*.json;*.txt|모든 파일|*.*", OverwritePrompt = true }) {
      if (dialog.ShowDialog(this) == DialogResult.OK) e.ResultFilePath = dialog.FileName; else e.Cancel = true;
    }
  }

  private async void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
  {
    try {
      // The script returns a JSON-encoded string; the check only looks for the substring
      // "content=1" in it.
      string result = await web.CoreWebView2.ExecuteScriptAsync("document.title + ' | content=' + document.getElementById('content').children.length");
      if (!e.IsSuccess || !result.Contains("content=1")) { File.WriteAllText(report, "FAIL " + result); Environment.Exit(2); }
      // This handler never writes PASS; a test run ends with success only in OnWebMessageReceived.
      await web.CoreWebView2.ExecuteScriptAsync("document.getElementById('backup').click()");
    } catch (Exception exception) { File.WriteAllText(report, "FAIL " + exception.Message); Environment.Exit(3); }
  }

  private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs msg)
  {
    if (msg.Source != "https://valnolio-tool.local/app.html") return;
    try
    {
      JavaScriptSerializer serializer = new JavaScriptSerializer();
      // Allows the 5,000,000-character text limit plus the other fields and JSON escaping.
      serializer.MaxJsonLength = 6000000;
      var data = serializer.Deserialize<System.Collections.Generic.Dictionary<string, string>>(msg.WebMessageAsJson);
      // Messages that lack type, text or name, that have another type, or whose text is too long
      // are ignored; values that are not strings make Deserialize throw into the catch.
      if (!data.ContainsKey("type") || data["type"] != "save" || !data.ContainsKey("text") || !data.ContainsKey("name") || data["text"].Length > 5000000) return;
      string path = null;
      if (report != null) path = report + ".json";
      else using (SaveFileDialog dialog = new SaveFileDialog { FileName = Path.GetFileName(data["name"]), Filter = "자료 파일|*.json;*.txt|모든 파일|*.*", OverwritePrompt = true }) if (dialog.ShowDialog(this) == DialogResult.OK) path = dialog.FileName;
      // UTF8Encoding(false) writes no byte order mark; in test mode the backup goes next to the
      // report, then PASS is written and the process exits 0.
      if (path != null) { File.WriteAllText(path, data["text"], new System.Text.UTF8Encoding(false)); if (report != null) { File.WriteAllText(report, "PASS desktop UI and backup export: materials"); Environment.Exit(0); } }
    }
    catch (Exception ex) { if (report != null) { File.WriteAllText(report, "FAIL " + ex.Message); Environment.Exit(5); } else MessageBox.Show(this, "백업 파일을 저장하지 못했습니다."); }
  }

  private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
  {
    e.Handled = true;
    OpenExternal(e.Uri);
  }

  private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
  {
    Uri uri;
    // Anything not on https at the virtual host is cancelled and handed to OpenExternal, which
    // ignores hosts outside its list.
    if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out uri) || uri.Scheme != "https" || uri.Host != "valnolio-tool.local")
    {
      e.Cancel = true;
      OpenExternal(e.Uri);
    }
  }

  private static void OnPermissionRequested(object sender, CoreWebView2PermissionRequestedEventArgs e)
  {
    e.State = CoreWebView2PermissionState.Deny;
  }
}
