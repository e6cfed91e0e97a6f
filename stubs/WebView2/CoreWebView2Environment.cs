// Stand-in for the WebView2 runtime's environment, options, controller and settings: no browser process is started.
using System;
using System.Drawing;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class WebView2RuntimeNotFoundException : Exception { }

    public sealed class CoreWebView2EnvironmentOptions
    {
        /// <summary>
        /// The browser arguments are ignored in this stub, unlike WebView2, which passes them to
        /// the browser process.
        /// </summary>
        public CoreWebView2EnvironmentOptions(string? additionalBrowserArguments = null) { }
    }

    public sealed class CoreWebView2Environment
    {
        // The version of this stand-in is the browser version it offers.
        public static string GetAvailableBrowserVersionString() => typeof(CoreWebView2Environment).Assembly.GetName().Version.ToString();
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions? options)
            => Task.FromResult(new CoreWebView2Environment());
        public Task<CoreWebView2Controller> CreateCoreWebView2ControllerAsync(IntPtr parentWindow) => Task.FromResult(new CoreWebView2Controller());
        /// <summary>
        /// This stub keeps only the status code, while the real response also carries the content,
        /// reason phrase and headers given.
        /// </summary>
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(System.IO.Stream? content, int statusCode, string reasonPhrase, string headers)
            => new(statusCode);
    }

    public sealed class CoreWebView2Controller
    {
        public CoreWebView2 CoreWebView2 { get; } = new();
        public bool ShouldDetectMonitorScaleChanges { get; set; } = true;
        public double RasterizationScale { get; set; } = 1;
        public Rectangle Bounds { get; set; }
        public bool IsVisible { get; set; }
        public void Close() { }
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    }
}
