// The jobs of src/NorthlightCup.cs under Mono and Xvfb; the WebView2 stand-in in stubs/ acts as the page.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test shares the process-wide WEBVIEW2_RUNTIME_VERSION variable, the game's index.html and
/// Application.OpenForms, so test parallelization is turned off for the assembly to keep tests from
/// disturbing each other.
/// </summary>
public class NorthlightCupTests : IDisposable
{
    /// <summary>
    /// Reaches private instance and static members, such as the browser field and the Main and
    /// SetFullScreen methods.
    /// </summary>
    private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    /// <summary>
    /// Blob has the same origin as Page, so the tests can set it against blobs from
    /// elsewhere.example.
    /// </summary>
    private const string Page = "https://northlight.example/index.html", Blob = "blob:https://northlight.example/5f1c";
    /// <summary>
    /// Tests rename this file to index.html.off to make the game files missing, and Dispose renames
    /// it back.
    /// </summary>
    private static readonly string Index = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web", "index.html");
    /// <summary>
    /// Texts seen during the test, in order: a message box's text, a save dialog's file name, or
    /// the main window's title.
    /// </summary>
    private readonly List<string> said = new List<string>();

    /// <summary>
    /// xUnit builds a new instance for every test, so each test starts with major version 130,
    /// which is at least 125, so the three-argument filter works.
    /// </summary>
    public NorthlightCupTests() { Environment.SetEnvironmentVariable("WEBVIEW2_RUNTIME_VERSION", "130.0.2849.39"); }

    public void Dispose()
    {
        // ToList copies the open forms first, because closing a form removes it from
        // Application.OpenForms while the loop runs.
        foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) { form.Close(); }
        if (File.Exists(Index + ".off")) { File.Move(Index + ".off", Index); }
    }

    // Runs act and posted work while a timer records and answers each dialog (a save dialog gets
    // saveAs or Cancel) and closes the window that Main runs.
    private void Answer(Action act, DialogResult answer = DialogResult.OK, string saveAs = null, bool run = false)
    {
        var seen = new HashSet<Form>();
        using (var timer = new System.Windows.Forms.Timer { Interval = 20 })
        {
            timer.Tick += delegate
            {
                // The seen set handles each form once, even though the timer keeps ticking while a
                // modal dialog runs its own loop.
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Visible && seen.Add(f)).ToList())
                {
                    // A form with a private msgbox_text field is treated as a message box; setting
                    // DialogResult closes it with the chosen answer.
                    FieldInfo text = form.GetType().GetField("msgbox_text", Hidden);
                    if (text != null) { said.Add((string)text.GetValue(form)); form.DialogResult = answer; continue; }
                    // The main window is closed only when run is true, so that Main can return;
                    // forms made by Open stay open.
                    if (form is NorthlightCup) { if (run) { said.Add(form.Text); form.Close(); } continue; }
                    // Any other form is taken as a save dialog; its first ComboBox with text holds
                    // the suggested file name.
                    var name = (ComboBox)All(form).First(c => c is ComboBox && c.Text.Length > 0);
                    said.Add(name.Text);
                    if (saveAs != null) { name.Text = saveAs; }
                    var button = (Button)(saveAs != null ? form.AcceptButton : form.CancelButton);
                    // The click is posted to the dialog's queue, so it runs after this tick's
                    // handler has returned.
                    form.BeginInvoke(new Action(button.PerformClick));
                }
            };
            timer.Start();
            act();
            // Pumps messages for about 400 ms (40 × 10 ms), so timer ticks and posted work, such
            // as a download's continuation, still run after act returns.
            for (int i = 0; i < 40; i++) { Application.DoEvents(); Thread.Sleep(10); }
        }
    }

    /// <summary>
    /// Depth-first: each control comes before its own children.
    /// </summary>
    private static IEnumerable<Control> All(Control parent) { return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c))); }

    /// <summary>
    /// Runs Main on its own STA thread, as Windows Forms needs, and Join waits until Main has
    /// returned there.
    /// </summary>
    private void Main(string version, DialogResult answer = DialogResult.No)
    {
        Environment.SetEnvironmentVariable("WEBVIEW2_RUNTIME_VERSION", version);
        // Mono frees the mutex Main leaves owned when its thread ends.
        var thread = new Thread(() => Answer(() => typeof(NorthlightCup).GetMethod("Main", Hidden).Invoke(null, null), answer, run: true));
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
    }

    // Shown raises LoadRink.
    private static NorthlightCup Open()
    {
        // true lets Activator call a non-public parameterless constructor.
        var form = (NorthlightCup)Activator.CreateInstance(typeof(NorthlightCup), true);
        form.Show();
        // Lets the queued Shown event run before the form is returned.
        Application.DoEvents();
        return form;
    }

    private static WebView2 Browser(Form form) { return (WebView2)typeof(NorthlightCup).GetField("browser", Hidden).GetValue(form); }

    /// <summary>
    /// With no form given, a new one is opened.
    /// </summary>
    private static CoreWebView2 Core(NorthlightCup form = null) { return Browser(form ?? Open()).CoreWebView2; }

    [Fact]
    public void SecondLaunchSaysAlreadyOpen()
    {
        // This thread holds the named mutex while Main runs, so Main finds it taken; it is
        // released before the using block disposes it.
        using (var held = new Mutex(true, @"Local\LanraVio.NorthlightCup")) { Main("130.0.2849.39"); held.ReleaseMutex(); }
        Assert.Equal(new[] { "Northlight Cup is already open. Return to the game from your taskbar." }, said);
    }

    [Fact]
    public void RecentRuntimeRunsTheWindowPastTheDpiCall()
    {
        Main("120.0.2210.91");
        // With run set, the recorded text is the main window's title, so no dialog came first.
        Assert.Equal(new[] { "Northlight Cup" }, said);
    }

    [Theory]
    [InlineData("119.0.2151.97", DialogResult.Yes)]
    [InlineData("latest", DialogResult.No)]
    [InlineData(null, DialogResult.No)]
    public void OldUnparsableOrNoRuntimeShowsRuntimeHelp(string version, DialogResult answer)
    {
        Main(version, answer);
        Assert.StartsWith("Northlight Cup needs an up-to-date Microsoft Edge WebView2 Runtime.", said[0]);
        // No shell here opens links.
        Assert.Equal(answer == DialogResult.Yes ? "Visit https://developer.microsoft.com/microsoft-edge/webview2/#download" : null, said.ElementAtOrDefault(1));
    }

    [Fact]
    public void WindowIsDarkMaximizedAndFilledByTheBrowser()
    {
        // The form is only built, not shown, so Shown never runs; it is disposed here.
        var form = (Form)Activator.CreateInstance(typeof(NorthlightCup), true);
        Assert.Equal("Northlight Cup", form.Text);
        Assert.NotNull(form.Icon);
        Assert.Equal(Color.FromArgb(8, 26, 44), form.BackColor);
        Assert.Equal(new Size(660, 500), form.MinimumSize);
        Assert.Equal(FormWindowState.Maximized, form.WindowState);
        Assert.Equal(DockStyle.Fill, Browser(form).Dock);
        form.Dispose();
    }

    [Fact]
    public void ShownLoadsTheGamePageWithTheSettingsOff()
    {
        CoreWebView2 core = Core();
        Assert.Equal(Page, core.Source);
        CoreWebView2Settings s = core.Settings;
        // In the stub all six settings start true, so each one must have been turned off.
        Assert.False(s.AreHostObjectsAllowed || s.IsWebMessageEnabled || s.IsStatusBarEnabled || s.AreDefaultContextMenusEnabled || s.IsSwipeNavigationEnabled || s.AreBrowserAcceleratorKeysEnabled);
        Assert.True(Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanraVio", "Northlight Cup", "Profile")));
    }

    [Fact]
    public void MissingGameFilesSayUnableToStartAndClose()
    {
        // The file is moved before Open, so the first load finds no page.
        File.Move(Index, Index + ".off");
        Form form = null;
        Answer(() => form = Open());
        Assert.Equal(new[] { "Unable to start the offline game.\n\nThe offline game files are missing. Please reinstall." }, said);
        Assert.True(form.IsDisposed);
    }

    [Fact]
    public void FramesPopupsExternalSchemesAndPermissionsAreRefused()
    {
        CoreWebView2 core = Core();
        // NavigateFrame returns false once a handler cancels; a true result from OpenWindow means
        // handled, and from LaunchExternalUri means cancelled.
        Assert.False(core.NavigateFrame(Page));
        Assert.True(core.OpenWindow());
        Assert.True(core.LaunchExternalUri());
        Assert.Equal(CoreWebView2PermissionState.Deny, core.RequestPermission());
    }

    [Theory]
    [InlineData(Page + "?round=2#rink", true)]
    [InlineData("https://northlight.example/other.html", false)]
    [InlineData("https://elsewhere.example/index.html", false)]
    public void OnlyTheGamePageIsNavigatedToAndACancelIsNoFailure(string address, bool allowed)
    {
        CoreWebView2 core = Core();
        // Answer records any dialog, so an empty said shows that a refused navigation brings no
        // message.
        Answer(() => core.Navigate(address));
        // The query and fragment are not part of AbsolutePath, so the allowed address still maps
        // to index.html.
        Assert.Equal(allowed ? address : Page, core.Source);
        Assert.Empty(said);
    }

    [Theory]
    [InlineData(Page, 200)]
    [InlineData(Blob, 0)]
    [InlineData("data:text/plain,cup", 0)]
    [InlineData("https://fonts.example/cup.woff2", 403)]
    [InlineData("blob:https://elsewhere.example/5f1c", 403)]
    public void OwnOriginOwnBlobsAndDataPassOthersGetOffline(string uri, int status)
    {
        CoreWebView2WebResourceResponse response = Core().Request(uri);
        // 0 marks a null response, which the stub leaves for the runtime to fetch itself.
        Assert.Equal(status, response == null ? 0 : response.StatusCode);
        if (status == 403) { Assert.Equal("Offline", response.ReasonPhrase); }
    }

    [Fact]
    public void RuntimeWithoutSourceKindsFallsBackToTheTwoArgumentFilter()
    {
        // Set after the constructor's 130 and before Core() opens the form; at 120 the
        // three-argument filter throws, so 403 shows that the two-argument filter was added.
        Environment.SetEnvironmentVariable("WEBVIEW2_RUNTIME_VERSION", "120.0.2210.91");
        Assert.Equal(403, Core().Request("https://fonts.example/cup.woff2").StatusCode);
    }

    [Theory]
    [InlineData(Blob, "season.json", true, 1)]
    [InlineData(Blob, "season.json", false, 1)]
    [InlineData("blob:https://elsewhere.example/5f1c", "season.json", true, 0)]
    [InlineData(Blob, "", true, 0)]
    public void OnlyANamedSameOriginBlobIsSavedWhereChosen(string uri, string file, bool choose, int dialogs)
    {
        CoreWebView2 core = Core();
        string chosen = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        Task<string> saved = null;
        // When choose is false, saveAs is null and the dialog's Cancel button is clicked.
        Answer(() => saved = core.Download(uri, Path.Combine(Path.GetTempPath(), file), new byte[] { 7, 1 }), saveAs: choose ? chosen : null);
        // Download can wait on a deferral until the dialog is answered, so the task may finish
        // only after Answer returns.
        Assert.True(saved.Wait(2000));
        Assert.Equal(dialogs == 1 ? new[] { file } : new string[0], said);
        // The stub returns null only when Cancel is set, so each expected null shows that the
        // download was cancelled.
        Assert.Equal(choose && dialogs == 1 ? chosen : null, saved.Result);
    }

    [Fact]
    public void FullScreenCoversTheScreenAndLeavingTwiceRestoresTheWindow()
    {
        NorthlightCup form = Open();
        // Known normal bounds, so the test can check that leaving full screen puts them back.
        form.WindowState = FormWindowState.Normal;
        form.Bounds = new Rectangle(40, 30, 800, 600);
        CoreWebView2 core = Core(form);
        // The stand-in raises only changes.
        Action<bool> again = value => typeof(NorthlightCup).GetMethod("SetFullScreen", Hidden).Invoke(form, new object[] { value });
        // The event fires for a change only, so again calls SetFullScreen directly a second time
        // with the same value; entering twice must not lose the saved bounds.
        core.SetFullScreenElement(true);
        again(true);
        Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
        Assert.Equal(Screen.FromControl(form).Bounds, form.Bounds);
        core.SetFullScreenElement(false);
        again(false);
        Assert.Equal(FormBorderStyle.Sizable, form.FormBorderStyle);
        Assert.Equal(new Rectangle(40, 30, 800, 600), form.Bounds);
    }

    [Theory]
    [InlineData(CoreWebView2ProcessFailedKind.BrowserProcessExited, "The game window stopped responding. Reopen Northlight Cup to resume from your last save.")]
    [InlineData(CoreWebView2ProcessFailedKind.RenderProcessUnresponsive, null)]
    public void BrowserExitShowsAMessageAndClosesOtherKindsAreIgnored(CoreWebView2ProcessFailedKind kind, string message)
    {
        NorthlightCup form = Open();
        // RenderProcessUnresponsive expects no message, and the form stays open.
        Answer(() => Core(form).FailProcess(kind));
        Assert.Equal(message == null ? new string[0] : new[] { message }, said);
        Assert.Equal(message != null, form.IsDisposed);
    }

    [Fact]
    public void FailedLoadThenRenderExitShowOneMessage()
    {
        NorthlightCup form = Open();
        CoreWebView2 core = Core(form);
        // The page loaded on Open, so removing the file now makes only this navigation fail; the
        // render exit after it must not add a second message.
        File.Move(Index, Index + ".off");
        Answer(() => { core.Navigate(Page); core.FailProcess(CoreWebView2ProcessFailedKind.RenderProcessExited); });
        Assert.Equal(new[] { "The game could not load its local files. Try installing it again." }, said);
        Assert.True(form.IsDisposed);
    }
}
