/*
 * Hosts an offline game in a WebView2 control inside a single Windows Forms window. Main holds a
 * named mutex for the whole run, checks the installed runtime's major version and then runs the
 * form. When the form is first shown, LoadRink creates the browser profile, maps the local "web"
 * folder to a virtual host and registers handlers that keep navigation, requests, popups and
 * permissions within that origin. SaveExport and SetFullScreen respond to browser events, and
 * Failed closes the form after showing a single message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class NorthlightCup : Form
{
    private const string Title = "Northlight Cup";
    private const string Host = "northlight.example";
    private const string Origin = "https://northlight.example/";
    private const string Page = "https://northlight.example/index.html";
    private const string RuntimeUrl = "https://developer.microsoft.com/microsoft-edge/webview2/#download";
    private const string Instance = @"Local\LanraVio.NorthlightCup";
    private readonly WebView2 browser;
    private FormWindowState lastState;
    private Rectangle lastBounds;
    private bool fullScreen;
    private bool failed;

    [DllImport("user32.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr dpi);

    private NorthlightCup()
    {
        Text = Title;
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        BackColor = Color.FromArgb(8, 26, 44);
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(660, 500);
        Rectangle work = Screen.FromPoint(Cursor.Position).WorkingArea;
        Size = new Size(Math.Min(1440, work.Width), Math.Min(960, work.Height));
        WindowState = FormWindowState.Maximized;
        browser = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor };
        Controls.Add(browser);
        Shown += LoadRink;
    }

    [STAThread]
    private static void Main()
    {
        // Passes a fixed DPI awareness context value before any window exists. On Windows builds
        // whose user32 lacks this export, the call throws EntryPointNotFoundException, which is
        // ignored so the app still starts.
        try { SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch (EntryPointNotFoundException) { }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        bool created;
        // The mutex stays held while Application.Run is inside this using block, so a second
        // launch sees created == false until the first window closes.
        using (new Mutex(true, Instance, out created))
        {
            if (!created) { MessageBox.Show("Northlight Cup is already open. Return to the game from your taskbar.", Title); return; }
            try
            {
                CoreWebView2Environment.SetLoaderDllFolderPath(AppDomain.CurrentDomain.BaseDirectory);
                int major;
                string raw = CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
                // Only the part before the first dot is compared: "120.0.2210.91" gives 120 and
                // starts, while "119.0.2151.97" gives 119 and shows RuntimeHelp.
                if (!int.TryParse(raw.Split('.')[0], out major) || major < 120) { RuntimeHelp(); return; }
                Application.Run(new NorthlightCup());
            }
            catch (WebView2RuntimeNotFoundException) { RuntimeHelp(); }
            catch (Exception ex) { MessageBox.Show("Northlight Cup could not start. Try installing the game again. Your local saves are kept separately.\n\n" + ex.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
    }

    private static void RuntimeHelp()
    {
        var answer = MessageBox.Show(
            "Northlight Cup needs an up-to-date Microsoft Edge WebView2 Runtime. Install Microsoft's free Evergreen Runtime, then open Northlight Cup again. The game can then run offline.\n\nOpen the Microsoft download page in your browser?",
            Title, MessageBoxButtons.YesNo, MessageBoxIcon.Information);
        // If the shell cannot open the link, the address is shown in a message box instead.
        if (answer == DialogResult.Yes) { try { Process.Start(new ProcessStartInfo(RuntimeUrl) { UseShellExecute = true }); } catch { MessageBox.Show("Visit " + RuntimeUrl, Title); } }
    }

    private void Failed(string message) {
        // The flag makes repeated failures from several browser events produce a single message
        // and close.
        if (failed || IsDisposed || Disposing) { return; }
        failed = true;
        // The dialog and Close are posted to the form's message loop rather than run inside the
        // event handler that reported the failure.
        BeginInvoke(new Action(() => { MessageBox.Show(this, message, Title, MessageBoxButtons.OK, MessageBoxIcon.Warning); Close(); }));
    }

    private void SaveExport(object sender, CoreWebView2DownloadStartingEventArgs e) {
        // Only same-origin blob downloads are accepted; everything else is cancelled.
        string source = e.DownloadOperation.Uri;
        string file = Path.GetFileName(e.ResultFilePath);
        if (!source.StartsWith("blob:" + Origin, StringComparison.Ordinal) || string.IsNullOrEmpty(file)) {
            e.Cancel = true;
            return;
        }
        // Marking the event handled suppresses the browser's own download UI.
        e.Handled = true;
        // The deferral holds the download open until the posted save dialog finishes. Complete in
        // the finally block releases it on every path: accept, cancel or exception.
        var pending = e.GetDeferral();
        BeginInvoke(new Action(() => {
            try {
                using (var dialog = new SaveFileDialog { FileName = file, OverwritePrompt = true, RestoreDirectory = true }) {
                    if (dialog.ShowDialog(this) != DialogResult.OK) {
                        e.Cancel = true;
                        return;
                    }
                    e.ResultFilePath = dialog.FileName;
                }
            }
            catch (Exception) {
                e.Cancel = true;
            }
            finally {
                pending.Complete();
            }
        }));
    }

    private void SetFullScreen(bool value)
    {
        // Returning early on a repeated value keeps the saved window state and bounds from being
        // overwritten with full-screen values.
        if (fullScreen == value) { return; }
        fullScreen = value;
        if (value)
        {
            Screen screen = Screen.FromControl(this);
            lastState = WindowState;
            // When the window is maximized, RestoreBounds holds its normal-size rectangle, so
            // leaving full screen restores both that size and the maximized state.
            lastBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            // The window is switched to Normal first because Bounds set on a maximized window
            // would not cover the screen.
            WindowState = FormWindowState.Normal;
            FormBorderStyle = FormBorderStyle.None;
            Bounds = screen.Bounds;
        }
        else
        {
            FormBorderStyle = FormBorderStyle.Sizable;
            Bounds = lastBounds;
            WindowState = lastState;
        }
    }

    /// <summary>
    /// Runs on Shown as async void, so every error is caught below and routed through Failed.
    /// </summary>
    private async void LoadRink(object sender, EventArgs args)
    {
        try
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web");
            if (!File.Exists(Path.Combine(folder, "index.html"))) { throw new FileNotFoundException("The offline game files are missing. Please reinstall."); }
            string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanraVio", Title, "Profile");
            Directory.CreateDirectory(profile);
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, profile, null);
            // The form can be closed while the runtime starts, so each await is followed by a
            // disposal check.
            if (IsDisposed) { return; }
            await browser.EnsureCoreWebView2Async(env);
            if (IsDisposed) { return; }
            CoreWebView2 core = browser.CoreWebView2;
            // Serves the local folder at the virtual host; Deny keeps pages from other origins
            // from reaching these files.
            core.SetVirtualHostNameToFolderMapping(Host, folder, CoreWebView2HostResourceAccessKind.Deny);
            CoreWebView2Settings settings = core.Settings;
            settings.AreHostObjectsAllowed = false;
            settings.IsWebMessageEnabled = false;
            settings.IsStatusBarEnabled = false;
            settings.AreDefaultContextMenusEnabled = false;
            settings.IsSwipeNavigationEnabled = false;
            settings.AreBrowserAcceleratorKeysEnabled = false;

            core.PermissionRequested += delegate(object s, CoreWebView2PermissionRequestedEventArgs e)
            {
                e.State = CoreWebView2PermissionState.Deny;
            };
            core.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e)
            {
                e.Handled = true; // No popup, external opener, or second browser surface.
            };
            core.LaunchingExternalUriScheme += delegate(object s, CoreWebView2LaunchingExternalUriSchemeEventArgs e)
            {
                e.Cancel = true;
            };
            core.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e)
            {
                Uri requested;
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out requested) || requested.GetLeftPart(UriPartial.Path) != Page) { e.Cancel = true; }
            };
            core.FrameNavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e)
            {
                // Every subframe navigation is cancelled, so the game cannot load iframes.
                e.Cancel = true;
            };
            // The overload with request source kinds throws NotImplementedException on runtimes
            // that lack it; the fallback registers the same catch-all filter without that
            // argument.
            try { core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All); }
            catch (NotImplementedException) { core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All); }
            core.WebResourceRequested += delegate(object s, CoreWebView2WebResourceRequestedEventArgs e)
            {
                string uri = e.Request.Uri;
                // Requests outside the origin, same-origin blobs and data URLs receive a local 403
                // response, so no outside traffic is made.
                if (!uri.StartsWith(Origin, StringComparison.Ordinal) && !uri.StartsWith("blob:" + Origin, StringComparison.Ordinal) && !uri.StartsWith("data:", StringComparison.Ordinal))
                {
                    e.Response = env.CreateWebResourceResponse(null, 403, "Offline", string.Empty);
                }
            };
            core.DownloadStarting += SaveExport;
            core.ContainsFullScreenElementChanged += delegate(object s, object e)
            {
                SetFullScreen(core.ContainsFullScreenElement);
            };
            core.NavigationCompleted += delegate(object s, CoreWebView2NavigationCompletedEventArgs e)
            {
                // Navigations cancelled by the handlers above complete with OperationCanceled and
                // are not treated as a load failure.
                if (e.IsSuccess) { browser.Focus(); }
                else if (e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
                {
                    Failed("The game could not load its local files. Try installing it again.");
                }
            };
            core.ProcessFailed += delegate(object s, CoreWebView2ProcessFailedEventArgs e)
            {
                // Only exits of the browser or render process close the game; other process
                // failure kinds are ignored.
                if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited || e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited)
                {
                    Failed("The game window stopped responding. Reopen Northlight Cup to resume from your last save.");
                }
            };
            core.Navigate(Page);
        }
        catch (Exception ex)
        {
            // Covers the missing index.html check, profile folder creation and runtime startup
            // errors.
            Failed("Unable to start the offline game.\n\n" + ex.Message);
        }
    }
}
