/*
 * Stand-in for the Unity editor's API: the UnityEngine types that src/ uses, with only the members
 * it calls. Objects can be destroyed, after which they compare equal to null as in the engine.
 * Application.OpenURL prints the URL in place of opening the system browser and keeps it for the
 * caller, and Application.platform and Event.current can be set by the host.
 */
using System;
using System.Runtime.InteropServices;
namespace UnityEngine {
  public enum HideFlags { None, HideAndDontSave }

  public class Object {
    private bool _destroyed;

    public HideFlags hideFlags { get; set; }

    /// <summary>
    /// Marks the object destroyed; from then on it compares equal to null.
    /// </summary>
    public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) {
      if (obj is not null)
        obj._destroyed = true;
    }

    public static bool operator ==(Object left, Object right) =>
      IsNull(left) ? IsNull(right) : ReferenceEquals(left, right);

    public static bool operator !=(Object left, Object right) => !(left == right);

    public override bool Equals(object other) => other is Object obj && this == obj;

    public override int GetHashCode() => base.GetHashCode();

    private static bool IsNull(Object obj) => obj is null || obj._destroyed;
  }

  public class ScriptableObject : Object {
    public static T CreateInstance<T>() where T : ScriptableObject =>
      (T) CreateInstance(typeof(T));

    public static ScriptableObject CreateInstance(Type type) =>
      (ScriptableObject) Activator.CreateInstance(type, true);
  }

  public struct Vector2 {
    public float x;
    public float y;

    public static Vector2 one => new Vector2(1f, 1f);

    public Vector2(float x, float y) {
      this.x = x;
      this.y = y;
    }

    public override string ToString() => $"({x}, {y})";
  }

  public struct Rect {
    public float x { get; set; }
    public float y { get; set; }
    public float width { get; set; }
    public float height { get; set; }

    /// <summary>
    /// Setting the centre moves the rectangle and keeps its size.
    /// </summary>
    public Vector2 center {
      get => new Vector2(x + width / 2f, y + height / 2f);
      set {
        x = value.x - width / 2f;
        y = value.y - height / 2f;
      }
    }

    public Rect(float x, float y, float width, float height) {
      this.x = x;
      this.y = y;
      this.width = width;
      this.height = height;
    }

    public override string ToString() => $"(x:{x}, y:{y}, width:{width}, height:{height})";
  }

  public class GUIContent {
    public string text;

    public GUIContent(string text) => this.text = text;
  }

  public enum EventType { Layout, Repaint }

  public class Event {
    /// <summary>
    /// The event being processed; the host sets it before it calls a window's OnGUI.
    /// </summary>
    public static Event current { get; set; }

    public EventType type { get; set; }
  }

  public enum RuntimePlatform { OSXEditor, WindowsEditor, LinuxEditor }

  public static class Application {
    /// <summary>
    /// The editor platform of the OS this runs on, unless the host sets another.
    /// </summary>
    public static RuntimePlatform platform { get; set; } =
      RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXEditor :
      RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsEditor :
      RuntimePlatform.LinuxEditor;

    /// <summary>
    /// The last URL handed to the system browser, or null.
    /// </summary>
    public static string openedURL { get; set; }

    public static void OpenURL(string url) {
      openedURL = url;
      Console.WriteLine("Application.OpenURL: " + url);
    }
  }

  public static class Debug {
    public static void Log(object message) => Console.WriteLine(message);

    public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
  }
}
