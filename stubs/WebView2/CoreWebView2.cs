// Stand-in for the WebView2 browser view: nothing is rendered and no script runs; tests play the page's part.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2
    {
        readonly List<string> history = new();
        int at = -1;
        readonly List<Regex> filters = new();
        readonly Dictionary<string, string> scripts = new();
        int scriptsAdded;
        readonly Dictionary<string, CoreWebView2DevToolsProtocolEventReceiver> receivers = new();
        // The page's answer to a script or a DevTools call; with no page, "null" and "{}".
        internal Func<string, string> Page = _ => "null";
        internal Func<string, string, string> DevTools = (_, _) => "{}";
        public CoreWebView2Settings Settings { get; } = new();
        /// <summary>
        /// Always 0 in this stub; the real runtime reports the id of the browser process it
        /// started.
        /// </summary>
        public uint BrowserProcessId => 0;
        public string Source => at < 0 ? "about:blank" : history[at];
        public bool CanGoBack => at > 0;
        public bool CanGoForward => at < history.Count - 1;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
#pragma warning disable CS0067 // no page here opens windows or posts messages, and no browser process fails
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;
#pragma warning restore CS0067

        bool Go(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            return !starting.Cancel;
        }
        void Completed() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(true, CoreWebView2WebErrorStatus.Unknown));
        /// <summary>
        /// In this stub NavigationStarting and then NavigationCompleted are raised before Navigate
        /// returns, whereas the real control returns at once and raises them later as the page
        /// loads.
        /// </summary>
        public void Navigate(string uri)
        {
            if (!Go(uri)) return;
            history.RemoveRange(at + 1, history.Count - at - 1); history.Add(uri); at++;
            Completed();
        }
        void Step(int to) { if (to >= 0 && to < history.Count && Go(history[to])) { at = to; Completed(); } }
        public void GoBack() => Step(at - 1);
        public void GoForward() => Step(at + 1);

        public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult(Page(javaScript));
        public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson) => Task.FromResult(DevTools(methodName, parametersAsJson));
        public CoreWebView2DevToolsProtocolEventReceiver GetDevToolsProtocolEventReceiver(string eventName)
            => receivers.TryGetValue(eventName, out var receiver) ? receiver : receivers[eventName] = new();
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            var id = (++scriptsAdded).ToString();
            scripts[id] = javaScript; return Task.FromResult(id);
        }
        public void RemoveScriptToExecuteOnDocumentCreated(string id) => scripts.Remove(id);

        /// <summary>
        /// The context is ignored in this stub, unlike WebView2, which matches a request against
        /// both the URI pattern and the resource context.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context)
            => filters.Add(new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase));
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context, CoreWebView2WebResourceRequestSourceKinds kinds)
            => AddWebResourceRequestedFilter(uri, context);

        // The page's part: a request it makes, raised only when a filter matches.
        internal CoreWebView2WebResourceResponse? Request(string uri)
        {
            if (!filters.Any(f => f.IsMatch(uri))) return null;
            var e = new CoreWebView2WebResourceRequestedEventArgs(uri);
            WebResourceRequested?.Invoke(this, e); return e.Response;
        }
    }

    public sealed class CoreWebView2DevToolsProtocolEventReceiver
    {
        public event EventHandler<CoreWebView2DevToolsProtocolEventReceivedEventArgs>? DevToolsProtocolEventReceived;
        internal void Raise(string parameterObjectAsJson) => DevToolsProtocolEventReceived?.Invoke(this, new CoreWebView2DevToolsProtocolEventReceivedEventArgs(parameterObjectAsJson));
    }
}
