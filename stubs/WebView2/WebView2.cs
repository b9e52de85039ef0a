/*
 * Stand-in for the WebView2 SDK and runtime, which these machines lack; not a browser. It holds only
 * what src/NorthlightCup.cs uses, and the "Page side" calls through which a caller acts as the page.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public sealed class CoreWebView2Environment
    {
        internal int Major;

        /// <summary>
        /// Does nothing in this stub, unlike WebView2, which sets the folder from which its loader
        /// DLL is loaded.
        /// </summary>
        public static void SetLoaderDllFolderPath(string folderPath) { }

        /// <summary>
        /// This stub ignores both arguments and reads the version from the WEBVIEW2_RUNTIME_VERSION
        /// environment variable, unlike WebView2, which reports the installed runtime.
        /// </summary>
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder, string userDataFolder)
        {
            string version = Environment.GetEnvironmentVariable("WEBVIEW2_RUNTIME_VERSION");
            if (string.IsNullOrEmpty(version)) { throw new WebView2RuntimeNotFoundException("WEBVIEW2_RUNTIME_VERSION is not set."); }
            return version;
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, object options)
        {
            Directory.CreateDirectory(userDataFolder);
            int major;
            int.TryParse(GetAvailableBrowserVersionString(browserExecutableFolder, userDataFolder).Split('.')[0], out major);
            return Task.FromResult(new CoreWebView2Environment { Major = major });
        }

        /// <summary>
        /// The headers argument is ignored in this stub, unlike WebView2, which sends those headers
        /// with the response.
        /// </summary>
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            return new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase };
        }
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsSwipeNavigationEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2
    {
        private readonly Control view;
        private readonly int major;
        private readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> filters = new List<string>();

        internal CoreWebView2(Control view, int major) { this.view = view; this.major = major; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; }
        public bool ContainsFullScreenElement { get; private set; }

        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2LaunchingExternalUriSchemeEventArgs> LaunchingExternalUriScheme;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<object> ContainsFullScreenElementChanged;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            // The access kind is ignored in this stub, unlike WebView2, which uses it to limit
            // which pages may load from the folder.
            folders[hostName] = folderPath;
        }

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context)
        {
            // The context argument is ignored in this stub, so every request matching the pattern
            // is raised, unlike WebView2, which also filters by resource context.
            filters.Add("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$");
        }

        // Runtimes below 125 lack request source kinds.
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context, CoreWebView2WebResourceRequestSourceKinds requestSourceKinds)
        {
            if (major < 125) { throw new NotImplementedException(); }
            AddWebResourceRequestedFilter(uri, context);
        }

        public void Navigate(string uri)
        {
            // This stub raises NavigationStarting and NavigationCompleted synchronously within
            // Navigate, unlike WebView2, which raises them later while the page loads.
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            string file = Map(uri);
            bool found = !starting.Cancel && File.Exists(file);
            if (found) { Source = uri; view.Invalidate(); }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = found, WebErrorStatus = starting.Cancel ? CoreWebView2WebErrorStatus.OperationCanceled : CoreWebView2WebErrorStatus.Unknown });
        }

        private string Map(string uri)
        {
            Uri address;
            string folder;
            if (!Uri.TryCreate(uri, UriKind.Absolute, out address) || address.Scheme != Uri.UriSchemeHttps || !folders.TryGetValue(address.Host, out folder)) { return null; }
            return Path.Combine(folder, Uri.UnescapeDataString(address.AbsolutePath).TrimStart('/'));
        }

        // Page side: null where the runtime would fetch it itself.
        public CoreWebView2WebResourceResponse Request(string uri)
        {
            if (filters.Exists(f => Regex.IsMatch(uri, f)))
            {
                var e = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = uri } };
                WebResourceRequested?.Invoke(this, e);
                if (e.Response != null) { return e.Response; }
            }
            string file = Map(uri);
            return File.Exists(file) ? new CoreWebView2WebResourceResponse { Content = File.OpenRead(file), StatusCode = 200, ReasonPhrase = "OK" } : null;
        }

        // Page side.
        public bool NavigateFrame(string uri)
        {
            var e = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            FrameNavigationStarting?.Invoke(this, e);
            return !e.Cancel;
        }

        public bool OpenWindow()
        {
            var e = new CoreWebView2NewWindowRequestedEventArgs();
            NewWindowRequested?.Invoke(this, e);
            return e.Handled;
        }

        public bool LaunchExternalUri()
        {
            var e = new CoreWebView2LaunchingExternalUriSchemeEventArgs();
            LaunchingExternalUriScheme?.Invoke(this, e);
            return e.Cancel;
        }

        public CoreWebView2PermissionState RequestPermission()
        {
            var e = new CoreWebView2PermissionRequestedEventArgs();
            PermissionRequested?.Invoke(this, e);
            return e.State;
        }

        // Page side: null when cancelled.
        public async Task<string> Download(string uri, string suggestedFilePath, byte[] content)
        {
            var e = new CoreWebView2DownloadStartingEventArgs { DownloadOperation = new CoreWebView2DownloadOperation { Uri = uri }, ResultFilePath = suggestedFilePath };
            DownloadStarting?.Invoke(this, e);
            if (e.Deferral != null) { await e.Deferral.Done.Task; }
            if (e.Cancel) { return null; }
            File.WriteAllBytes(e.ResultFilePath, content);
            return e.ResultFilePath;
        }

        public void SetFullScreenElement(bool value)
        {
            if (ContainsFullScreenElement == value) { return; }
            ContainsFullScreenElement = value;
            ContainsFullScreenElementChanged?.Invoke(this, null);
        }

        public void FailProcess(CoreWebView2ProcessFailedKind kind)
        {
            ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs { ProcessFailedKind = kind });
        }
    }

    public enum CoreWebView2HostResourceAccessKind { Deny }
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2WebResourceRequestSourceKinds { All = 0xFFFF }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2WebErrorStatus { Unknown, OperationCanceled }
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive }

    public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }
    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public bool Handled { get; set; } }
    public sealed class CoreWebView2LaunchingExternalUriSchemeEventArgs : EventArgs { public bool Cancel { get; set; } }
    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri { get; internal set; } public bool Cancel { get; set; } }
    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs { public bool IsSuccess { get; internal set; } public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; } }
    public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs { public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; } }
    public sealed class CoreWebView2WebResourceRequest { public string Uri { get; internal set; } }
    public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs { public CoreWebView2WebResourceRequest Request { get; internal set; } public CoreWebView2WebResourceResponse Response { get; set; } }
    public sealed class CoreWebView2WebResourceResponse { public Stream Content { get; internal set; } public int StatusCode { get; internal set; } public string ReasonPhrase { get; internal set; } }
    public sealed class CoreWebView2DownloadOperation { public string Uri { get; internal set; } }
    public sealed class CoreWebView2Deferral
    {
        internal readonly TaskCompletionSource<bool> Done = new TaskCompletionSource<bool>();
        public void Complete() { Done.TrySetResult(true); }
    }

    public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        internal CoreWebView2Deferral Deferral;
        public CoreWebView2DownloadOperation DownloadOperation { get; internal set; }
        public string ResultFilePath { get; set; }
        public bool Cancel { get; set; }
        public bool Handled { get; set; }
        public CoreWebView2Deferral GetDeferral() { return Deferral = new CoreWebView2Deferral(); }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get; set; } = Color.White;
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) { CoreWebView2 = new CoreWebView2(this, environment.Major); }
            return Task.CompletedTask;
        }

        // Draws the loaded address where a browser would draw the page.
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(DefaultBackgroundColor);
            TextRenderer.DrawText(e.Graphics, CoreWebView2?.Source ?? "", Font, ClientRectangle, Color.White);
        }
    }
}
