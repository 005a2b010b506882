// Stand-in for Microsoft Edge WebView2 (Windows only): draws nothing; runs the page in AngleSharp.Js.
using System;
using System.IO;
using System.Threading.Tasks;
using AngleSharp;
using AngleSharp.Scripting;
using Jint;
using Jint.Native;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
  public class WebView2 : System.Windows.Forms.Control
  {
    public System.Drawing.Color DefaultBackgroundColor;
    public CoreWebView2 CoreWebView2;
    /// <summary>
    /// Unlike WebView2, which takes a null environment and uses its default one, this stub
    /// dereferences env, so a null argument throws.
    /// </summary>
    public Task EnsureCoreWebView2Async(CoreWebView2Environment env) { CoreWebView2 = new CoreWebView2 { folder = env.folder }; return Task.FromResult(0); }
  }
}

namespace Microsoft.Web.WebView2.Core
{
  public enum CoreWebView2HostResourceAccessKind { Allow }
  public enum CoreWebView2PermissionState { Deny }
  /// <summary>
  /// Only IsWebMessageEnabled is ever read here; in WebView2, host objects and DevTools are also
  /// allowed by default.
  /// </summary>
  public class CoreWebView2Settings { public bool AreHostObjectsAllowed, IsWebMessageEnabled = true, AreDevToolsEnabled; }

  public class CoreWebView2Environment
  {
    internal string folder;
    public static Task<CoreWebView2Environment> CreateAsync(string browserFolder, string userDataFolder) => Task.FromResult(new CoreWebView2Environment { folder = userDataFolder });
  }

  public class CoreWebView2
  {
    internal string folder, source, host, root;
    private Engine engine;
    public CoreWebView2Settings Settings = new CoreWebView2Settings();
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
#pragma warning disable 67
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
    public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;

    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) { host = hostName; root = folderPath; }

    public async void Navigate(string uri)
    {
      var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
      NavigationStarting?.Invoke(this, starting);
      if (starting.Cancel) return;
      // Only URIs on the mapped host that name an existing file load here; WebView2 also navigates
      // to other addresses, but here they give IsSuccess false and no page.
      Uri parsed = new Uri(uri); string file = root + parsed.AbsolutePath;
      bool found = parsed.Host == host && File.Exists(file);
      if (found)
      {
        var service = new JsScriptingService(); service.External["chrome"] = service.External["localStorage"] = new Bridge { view = this };
        engine = service.GetOrCreateJint(await BrowsingContext.New(Configuration.Default.With(service)).OpenAsync(r => r.Content(File.ReadAllText(file)).Address(source = uri)));
      }
      NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = found });
    }

    public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult(Json(engine.Evaluate(javaScript)));

    private string Json(JsValue value) { JsValue json = new Jint.Native.Json.JsonSerializer(engine).Serialize(value); return json.IsUndefined() ? "null" : json.AsString(); }

    // The page's chrome.webview, and its localStorage: a file a key in the profile folder.
    public class Bridge
    {
      internal CoreWebView2 view;
      public Bridge webview => this;
      public void postMessage(JsValue message) { if (view.Settings.IsWebMessageEnabled) view.WebMessageReceived?.Invoke(view, new CoreWebView2WebMessageReceivedEventArgs { Source = view.source, WebMessageAsJson = view.Json(message) }); }
      /// <summary>
      /// This localStorage has only getItem and setItem, unlike the browser's, which also has
      /// removeItem, clear, key and length.
      /// </summary>
      public string getItem(string key) => File.Exists(Item(key)) ? File.ReadAllText(Item(key)) : null;
      public void setItem(string key, string value) => File.WriteAllText(Item(key), value);
      private string Item(string key) => Path.Combine(view.folder, "localStorage." + key);
    }
  }

  public class CoreWebView2WebMessageReceivedEventArgs : EventArgs { public string Source, WebMessageAsJson; }
  public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri; public bool Cancel; }
  public class CoreWebView2NavigationCompletedEventArgs : EventArgs { public bool IsSuccess; }
  public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public string Uri; public bool Handled; }
  public class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State; }
  public class CoreWebView2DownloadStartingEventArgs : EventArgs { public string ResultFilePath; public bool Handled, Cancel; }
}
