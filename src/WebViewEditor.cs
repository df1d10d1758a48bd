/*
 * Hosts a web view inside an editor window's internal parent view, which it reaches through
 * reflection on EditorWindow's non-public members. Create, or the first DrawGui, calls Init, which
 * builds the WebViewWrapper, attaches it to that view and subscribes a per-update focus check. The
 * owning window forwards its tab, focus and visibility events here. Gaining focus re-attaches and
 * shows the view, losing visibility detaches it, and each repaint re-attaches it and applies the
 * current rectangle. Destroy is the only place that removes the update callback and releases the
 * web view.
 */
using System;
using System.Reflection;
using UnityEditor;
using UnityEngine;
namespace BrisaFen.Editor.Web {
  [Obsolete]
  internal class WebViewEditor : ScriptableObject {
    private const BindingFlags _fullBindingFlags =
      BindingFlags.Public | 
      BindingFlags.NonPublic |
      BindingFlags.Instance;

    private bool _isOffline;
    private bool _isSyncingFocus;
    private int _repeatedShow;
    private bool _hasFocus;
    protected WebViewWrapper WebView { get; private set; }
    protected EditorWindow Window { get; set; }
    /// <summary>
    /// Read through reflection on every access, with the non-public member looked up by name each
    /// time.
    /// </summary>
    public bool HasFocus => (bool) typeof(EditorWindow)
      .GetProperty("hasFocus", _fullBindingFlags)!
      .GetValue(Window, null);

    public bool IsDocked => (bool) typeof(EditorWindow)
      .GetProperty("docked", _fullBindingFlags)!
      .GetValue(Window, null);

    public EditorWindow FocusedWindow => 
      EditorWindow.focusedWindow;
    
    protected object View => typeof(EditorWindow)
      .GetField("m_Parent", _fullBindingFlags)!
      .GetValue(Window);

    public static WebViewEditor Create(EditorWindow window, Rect rect) {
      var instance = CreateInstance<WebViewEditor>();
      // Kept out of scenes and saved assets; Destroy removes it explicitly.
      instance.hideFlags = HideFlags.HideAndDontSave;
      instance.Window = window;
      instance.Init(rect);
      return instance;
    }

    public void OnAddedAsTab() => SetFocus(true);

    public void OnBeforeRemovedAsTab() => OnBecameInvisible();

    public void OnFocus() => SetFocus(true);
    
    public void OnLostFocus() => SetFocus(false);
    
    /// <summary>
    /// Detaches the web view from any host view; the next focus gain or repaint attaches it again.
    /// </summary>
    public void OnBecameInvisible() => WebView?.SetHostView(null);

    public void Refresh() {
      WebView.Hide();
      WebView.Show();
    }
    
    public void SetSizeAndPosition(EditorWindow window, Rect webViewRect) {
      Window = window;

      if (WebView != null) {
        WebView.SetHostView(View);
        WebView.SetSizeAndPosition(
          (int) webViewRect.x, 
          (int) webViewRect.y, 
          (int) webViewRect.width, 
          (int) webViewRect.height);
      }
    }
    
    public void DrawGui(EditorWindow window, Rect webViewRect) {
      Window = window;
      if (WebView == null)
        Init(webViewRect);

      // This is a post-decrement. After SetFocus sets the counter to 5 on macOS, the next five
      // calls refresh the view, and later calls leave the counter at zero or below.
      if (_repeatedShow-- > 0)
        Refresh();

      // Host view and size are applied only on Repaint events, with the rectangle truncated to
      // whole pixels.
      if (Event.current.type == EventType.Repaint) {
        if (WebView != null) {
          WebView.SetHostView(View);
          WebView.SetSizeAndPosition(
            (int) webViewRect.x,
            (int) webViewRect.y,
            (int) webViewRect.width,
            (int) webViewRect.height);
        }
      }
    }

    public void LoadUrl(string url) => WebView.LoadUrl(url);
    
    public void OnLoadError(string url) {
      if (WebView == null) return;
      
      if (_isOffline) {
        // Do not display errors when already offline
      } else {
        _isOffline = true;
      }
    }

    public void OnOpenExternalLink(string url) {
      if (url.StartsWith("http://") || url.StartsWith("https://"))
        Application.OpenURL(url);
    }
    
    public void Destroy() {
      // Unsubscribes first so no update callback stays registered for a destroyed instance.
      EditorApplication.update -= TrackFocusState;
      WebView?.Destroy();
      DestroyImmediate(this, true);
    }

    private void Init(Rect rect) {
      _isOffline = false;

      WebView = new WebViewWrapper();
      WebView.InitWebView(View, (int) rect.x, (int) rect.y, (int) rect.width, (int) rect.height,
        false);
      WebView.AllowRightClickMenu(false);

      if (HasFocus)
        SetFocus(true);

      WebView.SetDelegateObject(this);
      // Subscribed here and removed only in Destroy, so every Init has to be matched by a Destroy.
      EditorApplication.update += TrackFocusState;
    }
    
    private void TrackFocusState() {
      // Once another window has taken the focus that SetFocus recorded, the owning window is
      // repainted once.
      if (_hasFocus && 
          FocusedWindow != Window) {
        _hasFocus = false;
        Window.Repaint();
      }
    }
    
    private void SetFocus(bool value) {
      // Guards against re-entry: a call made while focus is still being applied returns without
      // acting.
      if (_isSyncingFocus)
        return;
      _isSyncingFocus = true;
      if (WebView != null) {
        if (value) {
          _hasFocus = true;
          WebView.SetHostView(View);
          WebView.Show();
          // On the macOS editor, gaining focus also schedules five extra hide-and-show refreshes
          // through DrawGui.
          if (Application.platform == RuntimePlatform.OSXEditor)
            _repeatedShow = 5;
        }

        WebView.SetFocus(value);
      }

      _isSyncingFocus = false;
    }
  }
}
