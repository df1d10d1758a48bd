/*
 * Drives an internal editor type named WebView without compile-time access to it. The constructor
 * finds the type by name among the loaded assemblies and creates a hidden instance. Each public
 * method forwards by name through Invoke, which looks up the MethodInfo once per name and then
 * reuses it. Destroy runs the type's own teardown method and then destroys the instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEditor;
using UnityEngine;
namespace BrisaFen.Editor.Web {
  [Obsolete]
  // A wrapper used to interface with Unity's WebView. It uses reflection 
  // to get around restrictions.
  internal class WebViewWrapper {
    private const StringComparison _ignoreCase = 
      StringComparison.OrdinalIgnoreCase;
    
    private const BindingFlags _fullBindingFlags =
      BindingFlags.Public | 
      BindingFlags.NonPublic |
      BindingFlags.Instance |
      BindingFlags.Static;

    private Type _webViewType;
    private Type _guiViewType;
    private ScriptableObject _webView;

    /// <summary>
    /// Holds one entry per method name, filled on the first call. The lookup uses the name alone,
    /// so the arguments passed must match the method that is found.
    /// </summary>
    private Dictionary<string, MethodInfo> _cachedMethods =
      new Dictionary<string, MethodInfo>();

    public WebViewWrapper() {
      _webViewType = FindType("WebView");
      // Hidden and excluded from saving; Destroy disposes it.
      _webView = ScriptableObject.CreateInstance(_webViewType);
      _webView.hideFlags = HideFlags.HideAndDontSave;
    }

    public void InitWebView(
      object hostView,
      int x,
      int y,
      int width,
      int height,
      bool flag) =>
      Invoke("InitWebView", hostView, x, y, width, height, flag);

    public void SetFocus(bool hasFocus) =>
      Invoke("SetFocus", hasFocus);

    public void AllowRightClickMenu(bool allow) =>
      Invoke("AllowRightClickMenu", allow);

    public void ExecuteJavascript(string code) =>
      Invoke("ExecuteJavascript", code);

    public void SetDelegateObject(object obj) =>
      Invoke("SetDelegateObject", obj);

    public void Hide() =>
      Invoke("Hide");

    public void Show() =>
      Invoke("Show");

    public void Reload() =>
      Invoke("Reload");

    public void SetHostView(object hostView) =>
      Invoke("SetHostView", hostView);

    public void SetSizeAndPosition(int x, int y, int width, int height) =>
      Invoke("SetSizeAndPosition", x, y, width, height);

    public void Focus() =>
      Invoke("Focus");

    public void Unfocus() =>
      Invoke("Unfocus");

    /// <summary>
    /// Forwards to LoadURL, whose casing differs from this method's name.
    /// </summary>
    public void LoadUrl(string url) =>
      Invoke("LoadURL", url);

    /// <summary>
    /// Forwards to the type's DoGUI method.
    /// </summary>
    public void Draw(Rect rect) =>
      Invoke("DoGUI", rect);

    public void Destroy() {
      // The type's own teardown runs first, while the instance still exists to be invoked.
      Invoke("DestroyWebView");
      UnityEngine.Object.DestroyImmediate(_webView, true);
    }
    
    private Type FindType(string typeName) {
      foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies()) {
        // Compares simple type names ignoring case and returns the first match in assembly order,
        // or null if there is none. Of an assembly whose types cannot all be loaded, the types
        // that did load are searched.
        Type[] types;
        try {
          types = assembly.GetTypes();
        } catch (ReflectionTypeLoadException ex) {
          types = ex.Types;
        }
        foreach (var type in types) {
          if (type != null && (type.Name.Equals(typeName, _ignoreCase) ||
              type.Name.Contains("+" + typeName))) {
            return type;
          }
        }
      }

      return null;
    }

    private void Invoke(string methodName, params object[] parameters) {
      if (!_cachedMethods.TryGetValue(methodName, out MethodInfo methodInfo)) {
        // Searches public and non-public members, both instance and static.
        methodInfo = _webViewType.GetMethod(methodName, _fullBindingFlags);
        _cachedMethods[methodName] = methodInfo;
      }
      methodInfo.Invoke(_webView, parameters);
    }
    
    private void PrintMethod(string methodName) {
      // Uses GetMethod without binding flags, so only public methods are found. A method taking an
      // int and a bool is logged as "Name( Int32, Boolean )".
      var method = _webViewType.GetMethod(methodName);
      Debug.Log(
        methodName + "( " + string.Join(", ",
          method!.GetParameters().Select(p => p.ParameterType.Name).ToArray()) + " )");
    }
  }
}
