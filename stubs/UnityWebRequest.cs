/*
 * Working replacement for Unity's UnityWebRequest, doing real HTTP with System.Net.Http. The
 * request starts on SendWebRequest without blocking, and isDone turns true once the answer has
 * been read in full. A status of 400 or above is an http error; no answer at all (a refused
 * connection, an unknown host) is a network error.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
namespace UnityEngine.Networking {
  public class DownloadHandler {
    public string text { get; internal set; }
  }

  public class UnityWebRequestAsyncOperation {
  }

  public class UnityWebRequest : IDisposable {
    private static readonly HttpClient _client = new HttpClient();
    private readonly HttpRequestMessage _message;
    private Task _task;

    public long responseCode { get; private set; }
    public string error { get; private set; }
    public bool isNetworkError { get; private set; }
    public bool isHttpError => responseCode >= 400;
    public bool isDone => _task != null && _task.IsCompleted;
    public DownloadHandler downloadHandler { get; } = new DownloadHandler();

    private UnityWebRequest(HttpRequestMessage message) => _message = message;

    public static UnityWebRequest Get(string url) =>
      new UnityWebRequest(new HttpRequestMessage(HttpMethod.Get, url));

    /// <summary>
    /// Sends the string as it is, as an application/x-www-form-urlencoded body.
    /// </summary>
    public static UnityWebRequest PostWwwForm(string url, string form) =>
      new UnityWebRequest(new HttpRequestMessage(HttpMethod.Post, url) {
        Content = new StringContent(
          form ?? string.Empty, Encoding.UTF8, "application/x-www-form-urlencoded")
      });

    public UnityWebRequestAsyncOperation SendWebRequest() {
      _task = Task.Run(ReceiveAsync);
      return new UnityWebRequestAsyncOperation();
    }

    public void Dispose() => _message.Dispose();

    private async Task ReceiveAsync() {
      try {
        using var answer = await _client.SendAsync(_message);
        downloadHandler.text = await answer.Content.ReadAsStringAsync();
        responseCode = (long) answer.StatusCode;
        if (isHttpError)
          error = $"HTTP/{answer.Version} {responseCode} {answer.ReasonPhrase}";
      } catch (Exception ex) {
        isNetworkError = true;
        error = ex.Message;
      }
    }
  }
}
