// Stand-in for the WebView2 runtime's event arguments, web resource types and enums.
using System;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebErrorStatus { Unknown, OperationCanceled }
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited }
    /// <summary>
    /// Only All is defined in this stub; the real enum also lists each resource type, such as
    /// Document and Image.
    /// </summary>
    public enum CoreWebView2WebResourceContext { All }
    /// <summary>
    /// No members are defined in this stub, unlike WebView2, whose flags include Document,
    /// SharedWorker and ServiceWorker.
    /// </summary>
    [Flags] public enum CoreWebView2WebResourceRequestSourceKinds { }

    public sealed class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
    {
        public string Uri { get; } = uri;
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus status) : EventArgs
    {
        public bool IsSuccess { get; } = isSuccess;
        public CoreWebView2WebErrorStatus WebErrorStatus { get; } = status;
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs(string source, object message) : EventArgs
    {
        public string Source { get; } = source;
        // A message that isn't a string throws, as the runtime does.
        public string TryGetWebMessageAsString() => message as string ?? throw new ArgumentException("The message is not a string.");
    }

    public sealed class CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind) : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; } = kind;
    }

    public sealed class CoreWebView2DevToolsProtocolEventReceivedEventArgs(string parameterObjectAsJson) : EventArgs
    {
        public string ParameterObjectAsJson { get; } = parameterObjectAsJson;
    }

    /// <summary>
    /// Only the URI is kept in this stub; the real request also exposes the method, headers and
    /// content.
    /// </summary>
    public sealed class CoreWebView2WebResourceRequest(string uri)
    {
        public string Uri { get; } = uri;
    }

    public sealed class CoreWebView2WebResourceResponse(int statusCode)
    {
        public int StatusCode { get; } = statusCode;
    }

    public sealed class CoreWebView2WebResourceRequestedEventArgs(string uri) : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; } = new(uri);
        public CoreWebView2WebResourceResponse? Response { get; set; }
    }
}
