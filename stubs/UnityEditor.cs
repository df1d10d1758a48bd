/*
 * Stand-in for the Unity editor's API: the update loop, editor windows and the editor's internal
 * web view, with only the members that src/ calls. The host invokes EditorApplication.update once
 * per editor update and may set the non-public window state that src/ reads by reflection. The
 * web view renders nothing: it keeps its state, prints one line per call and, for the host, sends
 * its delegate object the calls that a page would send.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using UnityEngine;
namespace UnityEditor {
  public static class EditorApplication {
    public delegate void CallbackFunction();

    private static readonly Stopwatch _clock = Stopwatch.StartNew();

    /// <summary>
    /// Invoked by the host once per editor update.
    /// </summary>
    public static CallbackFunction update;

    public static double timeSinceStartup => _clock.Elapsed.TotalSeconds;
  }

  [AttributeUsage(AttributeTargets.Method)]
  public class InitializeOnLoadMethodAttribute : Attribute {
  }

  /// <summary>
  /// The view that hosts a shown window's content.
  /// </summary>
  public class HostView {
    private readonly EditorWindow _window;

    internal HostView(EditorWindow window) => _window = window;

    public override string ToString() => "HostView(" + _window.titleContent?.text + ")";
  }

  public class EditorWindow : ScriptableObject {
    public static EditorWindow focusedWindow { get; set; }

    internal object m_Parent;

    public Rect position { get; set; }
    public GUIContent titleContent { get; set; }
    public Vector2 minSize { get; set; }
    public Vector2 maxSize { get; set; }

    internal bool hasFocus => focusedWindow == this;
    internal bool docked { get; set; }

    /// <summary>
    /// Gives the window its host view and the focus.
    /// </summary>
    public void ShowUtility() {
      m_Parent = new HostView(this);
      focusedWindow = this;
    }

    public void Repaint() => Console.WriteLine("EditorWindow.Repaint: " + titleContent?.text);
  }

  public class WebView : ScriptableObject {
    /// <summary>
    /// The web view created last, for the host to reach.
    /// </summary>
    public static WebView Current { get; private set; }

    public object HostView { get; private set; }
    public Rect Rect { get; private set; }
    public bool Shown { get; private set; }
    public bool Focused { get; private set; }
    public bool AllowsRightClickMenu { get; private set; }
    public string Url { get; private set; }
    public object DelegateObject { get; private set; }
    public bool Destroyed { get; private set; }

    private WebView() => Current = this;

    public void InitWebView(object hostView, int x, int y, int width, int height, bool showResize) {
      HostView = hostView;
      Rect = new Rect(x, y, width, height);
      Print($"InitWebView({hostView}, {Rect})");
    }

    public void SetFocus(bool value) => Print($"SetFocus({Focused = value})");

    public void AllowRightClickMenu(bool allow) =>
      Print($"AllowRightClickMenu({AllowsRightClickMenu = allow})");

    public void SetDelegateObject(object value) =>
      Print($"SetDelegateObject({DelegateObject = value})");

    public void Hide() => Print($"Hide() shown: {Shown = false}");

    public void Show() => Print($"Show() shown: {Shown = true}");

    public void SetHostView(object hostView) =>
      Print($"SetHostView({HostView = hostView})");

    public void SetSizeAndPosition(int x, int y, int width, int height) =>
      Print($"SetSizeAndPosition({Rect = new Rect(x, y, width, height)})");

    public void LoadURL(string url) => Print($"LoadURL({Url = url})");

    public void DestroyWebView() => Print($"DestroyWebView() destroyed: {Destroyed = true}");

    /// <summary>
    /// Calls the delegate object's method of that name with the URL, as a page does.
    /// </summary>
    public void SendToDelegate(string methodName, string url) {
      Print($"{methodName}({url}) sent to the delegate object");
      DelegateObject.GetType()
        .GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
        .Invoke(DelegateObject, new object[] { url });
    }

    private static void Print(string line) => Console.WriteLine("WebView." + line);
  }
}
