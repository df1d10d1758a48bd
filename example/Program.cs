/*
 * A caller of the library with the editor's part played by EditorHost. get and post send a web
 * request and print the URL, a line per progress call, then the status and body or the error.
 * open and open-delayed open a WebViewWindow, draw it, and then read host events from standard
 * input, one a line, until end of input, while the update loop keeps running.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using UnityEditor;
using UnityEngine;
namespace BrisaFen.Editor.Web.Example {
  /// <summary>
  /// Parses the command line into one of four commands and runs it against the library, with
  /// EditorHost in the editor's place. Main loads the host first, then hands a built WebRequest to
  /// Request or a new window to Open. Request pumps the update loop until the response or error
  /// handler has set its exit code, and Open waits out any delay, draws once, then plays host
  /// events read from input through HandleEvent. The exit code is 0 on success or when no window
  /// opened, 1 on a request error and 2 on bad arguments.
  /// </summary>
  public static class Program {
    private const string _usage =
      "usage: get HOST [PATH] [key=value ...] | post URL DATA | open URL | open-delayed URL SECONDS";

    /// <summary>
    /// Printed whenever an event line does not match a known event, including a link with no URL.
    /// </summary>
    private const string _events = "events: draw, focus, lost-focus, dock, undock, add-tab, " +
      "remove-tab, hide, link URL, load-error, disable, close";

    public static int Main(string[] args) {
      // Runs the library's load-time methods before any request or window is made.
      EditorHost.Load();
      var command = args.Length > 0 ? args[0] : null;
      if (command == "get" && args.Length >= 2) {
        // The first extra argument without an equals sign is the path and every other one is a
        // query pair, so "get h /a k=v" builds host h, path /a and parameter k set to v.
        var path = args.Skip(2).FirstOrDefault(arg => !arg.Contains('='));
        var builder = path == null ? new UrlBuilder(args[1]) : new UrlBuilder(args[1], path);
        foreach (var pair in args.Skip(2).Where(arg => arg.Contains('=')).Select(SplitPair))
          builder.Parameters[pair[0]] = pair[1];
        return Request(builder.ToString(), new WebRequest(builder));
      }
      if (command == "post" && args.Length == 3)
        return Request(args[1], new WebRequest(args[1], args[2]));
      if (command == "open" && args.Length == 2)
        return Open(WebViewWindow.OpenNew<WebViewWindow>(args[1]), 0);
      // A delay that does not parse as a double falls through to the usage text and exit code 2.
      if (command == "open-delayed" && args.Length == 3 && double.TryParse(args[2], out var delay))
        return Open(WebViewWindow.OpenNewDelayed<WebViewWindow>(args[1], delay), delay);
      Console.WriteLine(_usage);
      return 2;
    }

    /// <summary>
    /// A count of 2 keeps any later equals signs in the value: "a=b=c" gives key "a" and value
    /// "b=c".
    /// </summary>
    private static string[] SplitPair(string pair) => pair.Split('=', 2);

    private static int Request(string url, WebRequest request) {
      Console.WriteLine("URL: " + url);
      // -1 means no handler has run yet; the response handler sets 0 and the error handler 1, and
      // RunUntil stops once either has.
      var result = -1;
      request.Send(
        response => {
          Console.WriteLine($"status: {response.responseCode}");
          Console.WriteLine(response.downloadHandler.text);
          result = 0;
        },
        error => {
          Console.WriteLine($"error: {error.Message} (http error: {error.IsHttpError}, " +
            $"network error: {error.IsNetworkError})");
          result = 1;
        },
        _ => Console.WriteLine("progress"));
      EditorHost.RunUntil(() => result >= 0);
      return result;
    }

    private static int Open(WebViewWindow window, double delay) {
      // A null window is what the open calls return when the page went to the system browser,
      // which counts as success.
      if (window == null) {
        Console.WriteLine("no window was opened");
        return 0;
      }
      Console.WriteLine($"title: {window.titleContent.text}");
      Console.WriteLine($"position: {window.position}");
      Console.WriteLine($"min size: {window.minSize}, max size: {window.maxSize}");
      if (delay > 0) {
        var due = EditorApplication.timeSinceStartup + delay;
        EditorHost.RunUntil(() => EditorApplication.timeSinceStartup >= due);
        // One more update after the due time, so the delayed step has run before the new position
        // is printed.
        EditorHost.Update();
        Console.WriteLine($"after {delay} s, position: {window.position}");
      }
      // The first draw is the one that loads the page.
      EditorHost.Draw(window);
      // ReadLine runs on another thread so the update loop keeps running while a line is awaited.
      var line = Task.Run(Console.In.ReadLine);
      while (true) {
        EditorHost.RunUntil(() => line.IsCompleted);
        // A null line means end of input; HandleEvent returns false once it has closed the window.
        if (line.Result == null || !HandleEvent(window, line.Result.Trim()))
          return 0;
        line = Task.Run(Console.In.ReadLine);
      }
    }

    /// <summary>
    /// Plays one host event on the window; returns false once the window is closed.
    /// </summary>
    private static bool HandleEvent(WebViewWindow window, string line) {
      Console.WriteLine("> " + line);
      // A count of 2 keeps the rest of the line whole, so a link URL with spaces stays one word.
      var words = line.Split(' ', 2);
      switch (words[0]) {
        case "draw":
          EditorHost.Draw(window);
          break;
        case "focus":
          // Focus is set before OnFocus is sent, as the editor does, so the window sees itself
          // focused.
          EditorWindow.focusedWindow = window;
          EditorHost.Send(window, "OnFocus");
          break;
        case "lost-focus":
          EditorWindow.focusedWindow = null;
          EditorHost.Send(window, "OnLostFocus");
          break;
        case "dock":
        case "undock":
          // Docking is followed by a draw so that OnGUI sees the change.
          EditorHost.SetDocked(window, words[0] == "dock");
          EditorHost.Draw(window);
          break;
        case "add-tab":
          EditorHost.Send(window, "OnAddedAsTab");
          break;
        case "remove-tab":
          EditorHost.Send(window, "OnBeforeRemovedAsTab");
          break;
        case "hide":
          EditorHost.Send(window, "OnBecameInvisible");
          break;
        case "link" when words.Length == 2:
          // WebView.Current is the web view created last, which is this window's view once it has
          // been drawn.
          WebView.Current.SendToDelegate("OnOpenExternalLink", words[1]);
          break;
        case "load-error":
          // The view's current URL is sent as the URL that failed to load.
          WebView.Current.SendToDelegate("OnLoadError", WebView.Current.Url);
          break;
        case "disable":
          EditorHost.Send(window, "OnDisable");
          break;
        case "close":
          EditorHost.Close(window);
          Console.WriteLine("window closed");
          return false;
        default:
          Console.WriteLine(_events);
          break;
      }
      Console.WriteLine($"position: {window.position}");
      return true;
    }
  }
}
