/*
 * Wraps a UnityWebRequest and drives it from the editor update loop. Send registers a per-update
 * callback that steps an enumerator until the request is done, calling the progress handler on
 * each step in between. When the enumerator finishes, the callback passes the request to either
 * the success handler or the error handler, then disposes it.
 */
using System;
using System.Collections;
using UnityEditor;
using UnityEngine.Networking;
namespace BrisaFen.Editor.Web {
  public class WebRequest {
    public UnityWebRequest BaseRequest;

    public WebRequest(UrlBuilder url) {
      BaseRequest = UnityWebRequest.Get(url.ToString());
    }

    public WebRequest(string url, string data) {
      BaseRequest = UnityWebRequest.PostWwwForm(url, data);
    }

    public WebRequest(string url) {
      BaseRequest = UnityWebRequest.Get(url);
    }

    public void Send(
      Action<UnityWebRequest> response,
      Action<WebError> errorResponse,
      Action<UnityWebRequest> progressResponse = null) {
      // Both handlers are checked before anything is queued, so a missing handler fails at once
      // rather than inside the update loop.
      if (response == null)
        throw new ArgumentNullException("Response Handler");
      if (errorResponse == null)
        throw new ArgumentNullException("Error Response Handler");
      StartBackgroundTask(
        SendAndWaitForResponse(), () => {
          if (BaseRequest.isHttpError || BaseRequest.isNetworkError)
            errorResponse(new WebError(BaseRequest));
          else
            response(BaseRequest);
          // Disposal comes right after the handler returns, so handlers must read whatever they
          // need from the request synchronously.
          BaseRequest.Dispose();
        },
        () => {
          if (progressResponse != null)
            progressResponse(BaseRequest);
        });
    }

    private IEnumerator SendAndWaitForResponse() {
      // The update loop only calls MoveNext and ignores yielded values, so yielding the operation
      // does not make it wait. The isDone loop polls once per editor update instead.
      yield return BaseRequest.SendWebRequest();
      while (!BaseRequest.isDone) {
        yield return null;
      }
    }

    private void StartBackgroundTask(
      IEnumerator update,
      Action end = null,
      Action progress = null) {
      // Declared before it is assigned so the lambda can refer to itself when it unsubscribes.
      EditorApplication.CallbackFunction closureCallback = null;
      var ended = false;

      closureCallback = () => {
        try {
          if (!update.MoveNext()) {
            if (end != null) {
              ended = true;
              end();
            }

            EditorApplication.update -= closureCallback;
          } else {
            if (progress != null) {
              progress();
            }
          }
        } catch (Exception ex) {
          // The callback is removed first. If the end action has not run yet, it still runs, so
          // the handler and the disposal happen before the error is logged; one that threw itself
          // is not run again.
          EditorApplication.update -= closureCallback;
          if (end != null && !ended) {
            end();
          }

          UnityEngine.Debug.LogException(ex);
        }
      };

      EditorApplication.update += closureCallback;
    }
  }
}
