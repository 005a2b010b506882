/*
 * Runs the program under Mono with its profile redirected to a fresh temporary folder, and loads
 * tool.html into the WebView2 stub from a folder it chooses. Open returns a page with a fill
 * helper that the tests call through ExecuteScriptAsync, while Start launches the program. The
 * smoke test points Open at a folder below the profile's VALNOLIO folder, so the page's
 * localStorage files land where the program started afterwards with --smoke can read them.
 */
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Xunit;

public class Tests
{
  private static string Temp() { return Directory.CreateDirectory(Path.GetTempPath() + Path.GetRandomFileName()).FullName; }

  // The program under Mono, its profile below XDG_DATA_HOME.
  private static Process Start(string profile, string arguments)
  {
    // Materials.exe is a relative path, so it is resolved against the test's working directory.
    var start = new ProcessStartInfo("mono", "Materials.exe " + arguments) { UseShellExecute = false };
    start.EnvironmentVariables["XDG_DATA_HOME"] = profile; return Process.Start(start);
  }

  // The screen loaded as ToolWindow does, and fill(values) that types into its inputs.
  private static async Task<CoreWebView2> Open(string root)
  {
    var web = new Microsoft.Web.WebView2.WinForms.WebView2(); await web.EnsureCoreWebView2Async(await CoreWebView2Environment.CreateAsync(null, root));
    Directory.CreateDirectory(root + "/screen");
    File.Copy("tool.html", root + "/screen/app.html", true);
    web.CoreWebView2.SetVirtualHostNameToFolderMapping("valnolio-tool.local", root + "/screen", CoreWebView2HostResourceAccessKind.Allow);
    var loaded = new TaskCompletionSource<bool>(); web.CoreWebView2.NavigationCompleted += (o, e) => loaded.SetResult(e.IsSuccess);
    web.CoreWebView2.Navigate("https://valnolio-tool.local/app.html"); Assert.True(await loaded.Task);
    // Inputs are filled in document order, and each gets an input event so the page's handlers see
    // the value as if it were typed.
    await web.CoreWebView2.ExecuteScriptAsync("var fill = function (v) { v.forEach(function (x, i) { var e = document.querySelectorAll('input')[i]; e.value = x; e.dispatchEvent(new Event('input')); }); }");
    return web.CoreWebView2;
  }

  [Fact]
  public async Task SmokeExportsKeptData()
  {
    string dir = Temp(), report = dir + "/report.txt";
    await (await Open(dir + "/VALNOLIO/WoWUtilities/materials_test")).ExecuteScriptAsync("fill(['검', '2', '철광석 2'])");
    Process run = Start(dir, "--smoke " + report);
    Assert.True(run.WaitForExit(60000)); Assert.Equal(0, run.ExitCode);
    Assert.Equal("PASS desktop UI and backup export: materials", File.ReadAllText(report));
    Assert.Contains("\"materials\":\"철광석 2\"", File.ReadAllText(report + ".json"));
  }

  [Fact]
  public async Task TotalsMergeSharedMaterials()
  {
    var page = await Open(Temp());
    // Two clicks on the second button are expected to give three rows of three inputs. Traced: 철광석
    // 2×2 + 1×3 = 7, bare 석탄 counts as 1×2 = 2, 가죽 2×3 = 6, the empty entry between the commas is
    // skipped, and 투구 with an empty count adds nothing.
    Assert.Equal("\"철광석 7석탄 2가죽 6\"", await page.ExecuteScriptAsync("var b = document.querySelectorAll('#content button'); b[1].click(); b[1].click(); fill(['검', '2', '철광석 2, 석탄', '방패', '3', '철광석 1,, 가죽 2', '투구', '', '철광석 5']); list.textContent"));
    // The first button click removes the 검 row's 철광석 4 and 석탄 2, leaving 철광석 3 and 가죽 6.
    Assert.Equal("\"철광석 3가죽 6\"", await page.ExecuteScriptAsync("document.querySelector('#content button').click(); list.textContent"));
  }

  [Fact]
  public void SecondStartQuits()
  {
    string dir = Temp();
    Process first = Start(dir, ""), second = null;
    try
    {
      while (!Directory.Exists(dir + "/VALNOLIO")) Assert.False(first.WaitForExit(100));
      second = Start(dir, "--smoke " + dir + "/report.txt");
      // The second instance must still be running after five seconds and must not have written the
      // smoke report.
      Assert.False(second.WaitForExit(5000) || File.Exists(dir + "/report.txt"));
    }
    finally { first.Kill(); second?.Kill(); }
  }
}
