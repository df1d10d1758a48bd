/*
 * Opens a utility window that shows a web page through WebViewEditor, or hands the page to the
 * system browser on editors where IsSupported is false. The window creates its WebViewEditor
 * lazily when first drawn. It loads the URL once, refreshes the view when the docked state
 * changes, and forwards focus and tab events to the editor. A static list of timed actions,
 * checked on every editor update from load time, lets OpenNewDelayed keep a new window off-screen
 * and centre it only after a delay.
 */
using System;
using System.Collections.Generic;
using UnityEditor;
using UnityEditorInternal;
using UnityEngine;
using Debug = UnityEngine.Debug;
namespace BrisaFen.Editor.Web {
  [Obsolete]
  public class WebViewWindow : EditorWindow {
    private static List<KeyValuePair<Action, double>> _delayedActions =
      new List<KeyValuePair<Action, double>>();

    private WebViewEditor _webViewEditor;
    private string _url;
    private bool _reloadFromUrl;
    private bool _isDocked;

    /// <summary>
    /// True only when the editor's major version is below 2020. Otherwise both open methods send
    /// the URL to the system browser and return null.
    /// </summary>
    public static bool IsSupported() =>
      InternalEditorUtility.GetUnityVersion().Major < 2020;

    public static T OpenNew<T>(string url)
      where T : WebViewWindow {
      if (string.IsNullOrEmpty(url))
        throw new ArgumentNullException();
      if (!IsSupported()) {
        Application.OpenURL(url);
        return null;
      }

      var window = CreateInstance<T>();
      window._url = url;
      window._reloadFromUrl = true;
      window.titleContent = GetTitle(url, true);
      window.SetMinMaxSizes();
      window.ShowUtility();
      // Centred after ShowUtility, with the width and height set to 600 by 800.
      window.position = CenterAtDesktop(new Rect(
        window.position.x, 
        window.position.y,
        600f,
        800f));
      return window;
    }

    public static T OpenNewDelayed<T>(string url, double delay)
      where T : WebViewWindow {
      if (string.IsNullOrEmpty(url))
        throw new ArgumentNullException();
      if (!IsSupported()) {
        Application.OpenURL(url);
        return null;
      }

      var window = CreateInstance<T>();
      window._url = url;
      window._reloadFromUrl = true;
      window.titleContent = GetTitle(url, true);
      window.SetMinMaxSizes();
      // Placed far off-screen both before and after showing, so the window stays out of view until
      // the delayed action centres it.
      window.position = new Rect(
        10000f, 
        10000f,
        600f, 
        800f);

      window.ShowUtility();
      window.position = new Rect(
        10000f, 
        10000f,
        600f, 
        800f);

      ExecuteDelayed(() => {
        // Unity's overloaded null check also catches a window that was closed during the delay.
        if (window != null) {
          window.position = CenterAtDesktop(new Rect(
            window.position.x, 
            window.position.y, 
            600f, 
            800f));
          window.position = CenterAtDesktop(new Rect(
            window.position.x, 
            window.position.y, 
            600f, 
            800f));
        }
      }, delay);

      return window;
    }

    /// <summary>
    /// Stores the action with its due time in seconds since editor startup. OnEditorUpdate runs it
    /// on the first update at or after that time.
    /// </summary>
    private static void ExecuteDelayed(Action action, double delay) =>
        _delayedActions.Add(new KeyValuePair<Action, double>(action, 
          EditorApplication.timeSinceStartup + delay));

    [InitializeOnLoadMethod]
    private static void InitializeOnLoad() =>
      EditorApplication.update += OnEditorUpdate;
    
    private static void OnEditorUpdate() {
      // Walking backwards lets RemoveAt drop entries without skipping any. Actions queued while
      // this loop runs land above the current index and wait for a later update.
      for (var idx = _delayedActions.Count - 1; idx > -1; --idx) {
        if (EditorApplication.timeSinceStartup >=
            _delayedActions[idx].Value) {
          try {
            if (_delayedActions[idx].Key != null)
              _delayedActions[idx].Key();
          } catch (Exception ex) {
            Debug.LogException(ex);
          }

          // Removed even when it threw, so each action runs at most once.
          _delayedActions.RemoveAt(idx);
        }
      }
    }
    
    private static GUIContent GetTitle(string url, bool stripParameters) {
      if (stripParameters) {
        // With stripping, "a/b?c=1" becomes the title "a/b".
        var index = url.IndexOf('?');
        if (index > -1)
          url = url.Substring(0, index);
      }
      return new GUIContent(url);
    }
    
    private static Rect CenterAtDesktop(Rect position) {
      try {
        // Centres on the desktop containing the point (1, 1). An ArgumentException falls back to a
        // fixed centre, and any other exception leaves the position unchanged.
        position.center = InternalEditorUtility
          .GetBoundsOfDesktopAtPoint(Vector2.one).center;
      } catch (ArgumentException) {
        position.center = new Vector2(960f, 540f);
      } catch (Exception) {
        // ignored
      }
      return position;
    }

    protected virtual void SetMinMaxSizes() {
      minSize = new Vector2(400, 100);
      maxSize = new Vector2(2048, 2048);
    }

    protected void OnEnable() => SetMinMaxSizes();

    /// <summary>
    /// Disabling also tears down the web view. After that the destroyed editor compares equal to
    /// null, so OnDestroy skips it and the next DrawWebView creates a fresh one.
    /// </summary>
    protected void OnDisable() => OnDestroy();

    public void OnAddedAsTab() {
      if (_webViewEditor != null)
        _webViewEditor.OnAddedAsTab();
    }
    
    protected void OnBeforeRemovedAsTab() {
      if (_webViewEditor != null)
        _webViewEditor.OnBeforeRemovedAsTab();
    }

    protected void OnFocus() {
      if (_webViewEditor != null)
        _webViewEditor.OnFocus();
    }

    protected void OnLostFocus() {
      if (_webViewEditor != null)
        _webViewEditor.OnLostFocus();
    }

    protected void OnBecameInvisible() {
      if (_webViewEditor != null)
        _webViewEditor.OnBecameInvisible();
    }

    protected virtual void OnGUI() {
      var rect = new Rect(0, 0, position.width, position.height);
      DrawWebView(rect);
    }

    protected void DrawWebView(Rect rect) {
      if (_webViewEditor == null) {
        _webViewEditor = WebViewEditor.Create(this, rect);
      }

      // The flag is cleared before loading, so the URL is loaded once per open, on the first draw.
      if (_reloadFromUrl) {
        _reloadFromUrl = false;
        _webViewEditor.LoadUrl(_url);
      }

      // The docked state is compared on every draw, and any change triggers a hide-and-show
      // refresh.
      if (_isDocked != _webViewEditor.IsDocked) {
        _isDocked = _webViewEditor.IsDocked;
        _webViewEditor.Refresh();
      }

      _webViewEditor.DrawGui(this, rect);
    }

    protected virtual void OnDestroy() {
      if (_webViewEditor != null)
        _webViewEditor.Destroy();
    }
  }
}
