/*
 * Plays the Unity editor's part for the library: runs the [InitializeOnLoadMethod] methods of its
 * assembly once, drives the editor update loop, and sends a window its messages by name, as the
 * editor does, since they are non-public.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEditor;
using UnityEngine;
namespace BrisaFen.Editor.Web.Example {
  public static class EditorHost {
    private const BindingFlags _fullBindingFlags =
      BindingFlags.Public |
      BindingFlags.NonPublic |
      BindingFlags.Instance |
      BindingFlags.Static;

    private static bool _isLoaded;

    public static void Load() {
      if (_isLoaded)
        return;
      _isLoaded = true;
      var methods = typeof(WebRequest).Assembly.GetTypes()
        .SelectMany(type => type.GetMethods(_fullBindingFlags))
        .Where(method => method.IsDefined(typeof(InitializeOnLoadMethodAttribute)));
      foreach (var method in methods)
        method.Invoke(null, null);
    }

    public static void Update() => EditorApplication.update?.Invoke();

    /// <summary>
    /// Runs the update loop, one update about every 10 ms, until done returns true.
    /// </summary>
    public static void RunUntil(Func<bool> done) {
      while (!done()) {
        Update();
        Thread.Sleep(10);
      }
    }

    public static void Send(EditorWindow window, string message) =>
      window.GetType().GetMethod(message, _fullBindingFlags).Invoke(window, null);

    /// <summary>
    /// Sets Event.current to a Repaint event and calls the window's OnGUI.
    /// </summary>
    public static void Draw(EditorWindow window) {
      Event.current = new Event { type = EventType.Repaint };
      Send(window, "OnGUI");
    }

    /// <summary>
    /// Closes the window as the editor does: OnDisable, OnDestroy, then the object is destroyed.
    /// </summary>
    public static void Close(EditorWindow window) {
      Send(window, "OnDisable");
      Send(window, "OnDestroy");
      UnityEngine.Object.DestroyImmediate(window, true);
    }

    public static void SetDocked(EditorWindow window, bool docked) =>
      typeof(EditorWindow).GetProperty("docked", _fullBindingFlags).SetValue(window, docked);
  }
}
