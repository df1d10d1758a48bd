/*
 * Tests of the URL builder and of web requests (jobs 1 to 4). Requests go to a small HTTP server
 * on the loopback address and run from EditorApplication.update, driven as the editor host does.
 * The server answers /missing with 404, a GET with its method, path and query, and a POST with
 * its content type and body.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using BrisaFen.Editor.Web.Example;
using UnityEditor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
namespace BrisaFen.Editor.Web.Tests {
  /// <summary>
  /// Each test instance starts an HttpListener on a free loopback port and answers its requests
  /// from Serve on a background task; Dispose closes the listener, which ends Serve. Requests go
  /// through the Send helper, which counts progress calls and returns the response text or the
  /// error once RunUntil has pumped EditorApplication.update until one handler ran. Tests that care
  /// whether a request has left the update loop compare the update delegate before and after.
  /// </summary>
  public class WebTests : IDisposable {
    private readonly HttpListener _server = new HttpListener();
    /// <summary>
    /// FreePort is called once per instance, so each test gets its own server address.
    /// </summary>
    private readonly string _baseUrl = $"http://127.0.0.1:{FreePort()}";

    public WebTests() {
      EditorHost.Load();
      _server.Prefixes.Add(_baseUrl + "/");
      _server.Start();
      // Not awaited: Serve keeps answering until the listener is closed.
      Task.Run(Serve);
    }

    public void Dispose() => _server.Close();

    [Fact]
    public void UrlBuilder_BuildsSchemeHostPathAppendsAndQuery() {
      // Slashes at the ends of the host, path and appended segments are dropped, and appending an
      // empty string adds no segment.
      var builder = new UrlBuilder("https://h/", "/a/b/").Append("/c/").Append("");
      builder.Parameters["k"] = "v";
      Assert.Equal("https://h/a/b/c?k=v", builder.ToString());
    }

    [Fact]
    public void UrlBuilder_SchemeComesFromTheHost() {
      // A host without a scheme gets http, and a scheme in capitals comes out in lower case.
      Assert.Equal("http://h", new UrlBuilder("h").ToString());
      Assert.Equal("http://h", new UrlBuilder("http://h").ToString());
      Assert.Equal("https://h", new UrlBuilder("HTTPS://h").ToString());
    }

    [Fact]
    public void UrlBuilder_CopyIsIndependentAndAddsNoEmptySegment() {
      var original = new UrlBuilder("http://h");
      original.Parameters["k"] = "v";
      // The copy takes the original's parameters, and the asserts below show that later changes to
      // either one do not reach the other.
      var copy = new UrlBuilder(original);
      Assert.Equal("http://h?k=v", copy.ToString());
      copy.Append("a").Parameters["n"] = "1";
      Assert.Equal("http://h/a?k=v&n=1", copy.ToString());
      Assert.Equal("http://h?k=v", original.ToString());
      // An empty path adds no slash before the query.
      original.Path = "";
      Assert.Equal("http://h?k=v", original.ToString());
    }

    [Fact]
    public void Get_RunsFromTheUpdateLoopAndHandsOnTheAnswer() {
      var builder = new UrlBuilder(_baseUrl, "/a/b/");
      builder.Parameters["q"] = "1";
      var (answer, error, progress) = Send(new WebRequest(builder));
      // The server echoes the path and query, so the trailing slash of "/a/b/" is seen as dropped
      // before sending.
      Assert.Equal("200 GET /a/b?q=1", answer);
      Assert.Null(error);
      Assert.True(progress > 0);
    }

    [Fact]
    public void Post_SendsTheDataAsFormBody() {
      var (answer, _, _) = Send(new WebRequest(_baseUrl + "/form", "a=1&b=2"));
      // The content type carries the utf-8 charset from the request's StringContent.
      Assert.Equal("200 application/x-www-form-urlencoded; charset=utf-8 a=1&b=2", answer);
    }

    [Fact]
    public void Failures_ReachTheErrorHandlerAsHttpOrNetworkError() {
      var (answer, error, _) = Send(new WebRequest(_baseUrl + "/missing"));
      Assert.Null(answer);
      Assert.True(error.Value.IsHttpError);
      Assert.False(error.Value.IsNetworkError);
      Assert.Contains("404", error.Value.Message);

      (answer, error, _) = Send(new WebRequest($"http://127.0.0.1:{FreePort()}/"));
      Assert.Null(answer);
      Assert.False(error.Value.IsHttpError);
      Assert.True(error.Value.IsNetworkError);
    }

    [Fact]
    public void Send_AThrowingHandlerRunsOnceAndLeavesTheUpdateLoop() {
      var calls = 0;
      var before = EditorApplication.update;
      new WebRequest(_baseUrl).Send(
        _ => throw new InvalidOperationException($"call {++calls}"), _ => { });
      EditorHost.RunUntil(() => calls > 0);
      // An extra update after the throw checks that the request is not run again.
      EditorHost.Update();
      Assert.Equal(1, calls);
      // The same delegate as before means the request removed itself from the update loop.
      Assert.Same(before, EditorApplication.update);
    }

    [Fact]
    public void Send_WithoutAHandlerThrowsBeforeQueueing() {
      var request = new WebRequest(_baseUrl);
      var before = EditorApplication.update;
      Assert.Throws<ArgumentNullException>(() => request.Send(null, _ => { }));
      Assert.Throws<ArgumentNullException>(() => request.Send(_ => { }, null));
      // An unchanged delegate shows that a missing handler is rejected before anything joins the
      // update loop.
      Assert.Same(before, EditorApplication.update);
    }

    /// <summary>
    /// Either handler sets done; RunUntil then pumps the update loop on this thread until one has
    /// run, so answer or error is null for the side that did not run.
    /// </summary>
    private static (string answer, WebError? error, int progress) Send(WebRequest request) {
      string answer = null;
      WebError? error = null;
      var progress = 0;
      var done = false;
      request.Send(
        response => {
          answer = $"{response.responseCode} {response.downloadHandler.text}";
          done = true;
        },
        webError => {
          error = webError;
          done = true;
        },
        _ => ++progress);
      EditorHost.RunUntil(() => done);
      return (answer, error, progress);
    }

    private async Task Serve() {
      while (_server.IsListening) {
        HttpListenerContext context;
        try {
          // Closing the listener in Dispose makes this wait throw, which ends the loop.
          context = await _server.GetContextAsync();
        } catch (Exception) {
          return;
        }
        var request = context.Request;
        string body;
        // /missing answers 404 whatever the method, before the POST case is checked.
        if (request.Url.AbsolutePath == "/missing") {
          context.Response.StatusCode = 404;
          body = "not found";
        } else if (request.HttpMethod == "POST") {
          using var reader = new StreamReader(request.InputStream);
          body = request.ContentType + " " + await reader.ReadToEndAsync();
        } else {
          body = "GET " + request.Url.PathAndQuery;
        }
        using (var writer = new StreamWriter(context.Response.OutputStream))
          await writer.WriteAsync(body);
        // Closing the response ends the answer, so the client can finish reading it.
        context.Response.Close();
      }
    }

    /// <summary>
    /// Binds port 0 so the system picks a free port, reads it, and stops the listener so the port
    /// can be used again.
    /// </summary>
    private static int FreePort() {
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      var port = ((IPEndPoint) listener.LocalEndpoint).Port;
      listener.Stop();
      return port;
    }
  }
}
