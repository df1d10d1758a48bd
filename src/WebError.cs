/*
 * Carries the details of a failed web request, built from a thrown exception, from a finished
 * UnityWebRequest, or from explicit values.
 */
using UnityEngine.Networking;
using System;
namespace BrisaFen.Editor.Web {
  public struct WebError {
    public readonly string Message;
    public readonly bool IsHttpError;
    public readonly bool IsNetworkError;
    public readonly UnityWebRequest Request;
    public readonly Exception Exception;
    
    /// <summary>
    /// An exception is reported as a network error with no request attached.
    /// </summary>
    public WebError(Exception exception) {
      Message = exception.Message;
      IsHttpError = false;
      IsNetworkError = true;
      Request = null;
      Exception = exception;
    }

    /// <summary>
    /// Keeps a reference to the request itself. WebRequest.Send disposes that request once the
    /// error handler returns, so Request should only be read inside the handler.
    /// </summary>
    public WebError(UnityWebRequest request) {
      Message = request.error;
      IsHttpError = request.isHttpError;
      IsNetworkError = request.isNetworkError;
      Request = request;
      Exception = null;
    }

    public WebError(string message,
      bool isHttpError,
      bool isNetworkError) {
      Message = message;
      IsHttpError = isHttpError;
      IsNetworkError = isNetworkError;
      Request = null;
      Exception = null;
    }
  }
}
