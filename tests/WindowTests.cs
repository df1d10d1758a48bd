/*
 * Tests of the web view window (jobs 5 to 8), driven as the editor host drives it: messages sent
 * by name, draws as Repaint events, and page callbacks sent by the stand-in web view. Each test
 * closes its window, so no focus check stays on the update loop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using BrisaFen.Editor.Web.Example;
using UnityEditor;
using UnityEngine;
using Xunit;
namespace BrisaFen.Editor.Web.Tests {
  /// <summary>
  /// Each test stores at most one window in _window, and Dispose closes it unless it already
  /// compares equal to null after being destroyed. The Open helper opens a window and draws it once
  /// so that WebView.Current is its view, and Capture collects what a step prints so tests can
  /// count calls such as LoadURL or Hide. One test starts the example as a child process with a
  /// startup hook; another sets UNITY_VERSION for a 2020 editor and clears it afterwards so the
  /// default version applies again.
  /// </summary>
  public class WindowTests : IDisposable {
    private const string _url = "https://example.org/docs?x=1";
    private WebViewWindow _window;

    public WindowTests() => EditorHost.Load();

    public void Dispose() {
      // A window that a test has already closed is destroyed and compares equal to null, so it is
      // not closed twice.
      if (_window != null)
        EditorHost.Close(_window);
    }

    [Fact]
    public void OpenNew_ShowsThePageOnTheFirstDraw() {
      _window = WebViewWindow.OpenNew<WebViewWindow>(_url);
      Assert.Equal("https://example.org/docs", _window.titleContent.text);
      // A 600 by 800 window centred on the 2560 by 1440 desktop: x is 1280 − 300 = 980 and y is
      // 720 − 400 = 320.
      Assert.Equal(new Rect(980, 320, 600, 800), _window.position);
      Assert.Equal(new Vector2(400, 100), _window.minSize);
      Assert.Equal(new Vector2(2048, 2048), _window.maxSize);

      var output = Capture(() => EditorHost.Draw(_window));
      var view = WebView.Current;
      Assert.NotNull(view.HostView);
      Assert.False(view.AllowsRightClickMenu);
      Assert.NotNull(view.DelegateObject);
      Assert.Equal(_url, view.Url);

      // Clearing the host view checks that the next draw attaches it again.
      view.SetHostView(null);
      _window.position = new Rect(0, 0, 700, 500);
      output += Capture(() => EditorHost.Draw(_window));
      // The second draw keeps the same view and, per the LoadURL count below, loads the page only
      // once, while the view takes the window's new size.
      Assert.Same(view, WebView.Current);
      Assert.NotNull(view.HostView);
      Assert.Equal(new Rect(0, 0, 700, 500), view.Rect);
      Assert.Single(Regex.Matches(output, "LoadURL"));
    }

    [Fact]
    public void Open_AnAssemblyWhoseTypesCannotAllLoadDoesNotStopTheWindow() {
      // The example runs with a startup hook, loaded before the editor's types, that holds a type
      // whose base type's assembly is missing.
      var coreLibrary = typeof(object).Assembly;
      // Missing is only built in memory and never saved, so the saved Hook assembly's Derived type
      // has a base type whose assembly cannot be found at run time.
      var missing = new PersistedAssemblyBuilder(new AssemblyName("Missing"), coreLibrary);
      var gone = missing.DefineDynamicModule("Missing").DefineType("Gone", TypeAttributes.Public);
      gone.CreateType();
      var hook = new PersistedAssemblyBuilder(new AssemblyName("Hook"), coreLibrary);
      var module = hook.DefineDynamicModule("Hook");
      module.DefineType("Derived", TypeAttributes.Public, gone).CreateType();
      var startup = module.DefineType("StartupHook", TypeAttributes.Public);
      // A public static Initialize method on a StartupHook type is what the runtime calls for an
      // assembly named in DOTNET_STARTUP_HOOKS.
      startup.DefineMethod("Initialize", MethodAttributes.Public | MethodAttributes.Static)
        .GetILGenerator().Emit(OpCodes.Ret);
      startup.CreateType();
      var path = Path.Combine(Path.GetTempPath(), $"Hook{Guid.NewGuid():N}.dll");
      hook.Save(path);

      var example = typeof(EditorHost).Assembly.Location;
      var start = new ProcessStartInfo("dotnet", [example, "open", _url]) {
        RedirectStandardInput = true,
        RedirectStandardOutput = true,
        Environment = { ["DOTNET_STARTUP_HOOKS"] = path }
      };
      using var process = Process.Start(start);
      // Closing input at once gives the example end of input after its first draw, so it returns
      // and the process exits.
      process.StandardInput.Close();
      var output = process.StandardOutput.ReadToEnd();
      process.WaitForExit();
      File.Delete(path);
      // LoadURL in the output means the window was opened and drawn despite the type that cannot
      // load.
      Assert.Contains("LoadURL", output);
    }

    [Fact]
    public void Open_OnA2020EditorGoesToTheBrowserAndAnEmptyUrlThrows() {
      // A 2020 version makes both open calls return null and hand the URL to Application.OpenURL
      // instead.
      Environment.SetEnvironmentVariable("UNITY_VERSION", "2020.3.0");
      try {
        Assert.Null(WebViewWindow.OpenNew<WebViewWindow>(_url));
        Assert.Equal(_url, Application.openedURL);
        Assert.Null(WebViewWindow.OpenNewDelayed<WebViewWindow>("https://a.b", 1));
        Assert.Equal("https://a.b", Application.openedURL);
      } finally {
        // Cleared in finally so a failed assert does not leave the 2020 version set for other
        // tests.
        Environment.SetEnvironmentVariable("UNITY_VERSION", null);
      }
      // These run with the default version, where an empty or null URL throws
      // ArgumentNullException.
      Assert.Throws<ArgumentNullException>(() => WebViewWindow.OpenNew<WebViewWindow>(""));
      Assert.Throws<ArgumentNullException>(() => WebViewWindow.OpenNewDelayed<WebViewWindow>(null, 1));
    }

    [Fact]
    public void OpenNewDelayed_CentresAfterTheDelayUnlessClosed() {
      _window = WebViewWindow.OpenNewDelayed<WebViewWindow>(_url, 0.2);
      var closed = WebViewWindow.OpenNewDelayed<WebViewWindow>(_url, 0.2);
      // The second window is destroyed before its delay runs, so its position must stay as it was.
      UnityEngine.Object.DestroyImmediate(closed, true);
      // Until the delay has passed the window is kept at 10000, 10000, and an update right away
      // does not move it.
      Assert.Equal(new Rect(10000, 10000, 600, 800), _window.position);
      EditorHost.Update();
      Assert.Equal(new Rect(10000, 10000, 600, 800), _window.position);

      var due = EditorApplication.timeSinceStartup + 0.2;
      EditorHost.RunUntil(() => EditorApplication.timeSinceStartup >= due);
      // One update after the due time runs the delayed centring, giving the same 980, 320 as
      // OpenNew.
      EditorHost.Update();
      Assert.Equal(new Rect(980, 320, 600, 800), _window.position);
      Assert.Equal(new Rect(10000, 10000, 600, 800), closed.position);
    }

    [Fact]
    public void WindowEvents_AttachFocusAndDetachTheView() {
      _window = Open();
      var view = WebView.Current;
      // Losing focus unfocuses the view, and becoming invisible detaches it from its host view.
      EditorHost.Send(_window, "OnLostFocus");
      Assert.False(view.Focused);
      EditorHost.Send(_window, "OnBecameInvisible");
      Assert.Null(view.HostView);

      // The view is hidden first so the test can see that OnFocus shows it again, besides focusing
      // and reattaching it.
      view.Hide();
      EditorHost.Send(_window, "OnFocus");
      Assert.True(view.Focused && view.Shown);
      Assert.NotNull(view.HostView);
      EditorHost.Send(_window, "OnBeforeRemovedAsTab");
      Assert.Null(view.HostView);
    }

    [Fact]
    public void DockChange_RefreshesAndOnlyRepaintResizes() {
      _window = Open();
      var view = WebView.Current;
      EditorHost.SetDocked(_window, true);
      // A Layout event, not Repaint, so the draw must not resize the view to the new position.
      Event.current = new Event { type = EventType.Layout };
      _window.position = new Rect(0, 0, 700, 500);
      var output = Capture(() => EditorHost.Send(_window, "OnGUI"));
      // The dock change refreshes the view by hiding and showing it, yet the rect stays at its
      // first 600 by 800 size.
      Assert.Contains("Hide()", output);
      Assert.True(view.Shown);
      Assert.Equal(new Rect(0, 0, 600, 800), view.Rect);
      // A second OnGUI prints nothing, so the refresh happens once per dock change.
      Assert.Equal("", Capture(() => EditorHost.Send(_window, "OnGUI")));
    }

    [Fact]
    public void Focus_OnMacOSRefreshesOnTheNextFiveDraws() {
      _window = Open();
      var platform = Application.platform;
      // The platform is restored in finally so other tests keep the real one.
      Application.platform = RuntimePlatform.OSXEditor;
      try {
        EditorHost.Send(_window, "OnFocus");
      } finally {
        Application.platform = platform;
      }
      var output = Capture(() => {
        for (var draw = 0; draw < 7; ++draw)
          EditorHost.Draw(_window);
      });
      // Seven draws after the focus give five Hide lines: one refresh on each of the next five
      // draws and none after.
      Assert.Equal(5, Regex.Matches(output, "Hide").Count);
    }

    [Fact]
    public void FocusCheck_RepaintsOnceWhenAnotherWindowTakesFocus() {
      _window = Open();
      EditorHost.Send(_window, "OnFocus");
      // While the window keeps focus, an update prints nothing.
      Assert.Equal("", Capture(EditorHost.Update));
      EditorWindow.focusedWindow = null;
      // Once another window takes focus the check repaints once, and the next update stays silent.
      Assert.Contains("EditorWindow.Repaint", Capture(EditorHost.Update));
      Assert.Equal("", Capture(EditorHost.Update));
    }

    [Fact]
    public void Disable_DestroysTheViewAndTheNextDrawMakesAFreshOne() {
      _window = Open();
      var view = WebView.Current;
      var editor = view.DelegateObject;
      EditorHost.Send(_window, "OnDisable");
      // OnDisable destroys the view, and the next draw creates a new view with a new delegate
      // object.
      Assert.True(view.Destroyed);
      EditorHost.Draw(_window);
      Assert.NotSame(view, WebView.Current);
      Assert.NotSame(editor, WebView.Current.DelegateObject);
      Assert.False(WebView.Current.Destroyed);
    }

    [Fact]
    public void PageCallbacks_OpenWebLinksAndMarkLoadErrorsOffline() {
      _window = Open();
      var view = WebView.Current;
      view.SendToDelegate("OnOpenExternalLink", "http://example.org/a");
      Assert.Equal("http://example.org/a", Application.openedURL);
      // A mailto link is not handed to the browser, so openedURL keeps the earlier link.
      view.SendToDelegate("OnOpenExternalLink", "mailto:a@b.c");
      Assert.Equal("http://example.org/a", Application.openedURL);

      view.SendToDelegate("OnLoadError", view.Url);
      // The offline flag is private, so it is read by reflection after the load error.
      var offline = view.DelegateObject.GetType().GetField("_isOffline",
        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
      Assert.True((bool) offline.GetValue(view.DelegateObject));
    }

    private static WebViewWindow Open() {
      var window = WebViewWindow.OpenNew<WebViewWindow>(_url);
      // The draw creates the window's view, so WebView.Current is that view afterwards.
      EditorHost.Draw(window);
      return window;
    }

    private static string Capture(Action action) {
      var output = Console.Out;
      var writer = new StringWriter();
      Console.SetOut(writer);
      try {
        action();
      } finally {
        // Output is restored in finally, so a throwing action does not leave Console.Out
        // redirected.
        Console.SetOut(output);
      }
      return writer.ToString();
    }
  }
}
