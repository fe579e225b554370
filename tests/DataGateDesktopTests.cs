/*
 * Drives the desktop launcher end to end: each test runs Program.Main on its own STA thread and
 * polls until the window shows an expected status. It then reads or clicks controls on the
 * window's own thread through Invoke, and ends the run with the Quit button or a second Main call
 * with --quit. Private members such as QuoteArgument, the backend field and the message box text
 * are reached by reflection. The static constructor fixes one temporary data root for every test
 * in the process. The failure test overwrites desktop/backend.py and restores it in finally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class DataGateDesktopTests {
    /// <summary>
    /// One flag set covers non-public static and instance members, so it finds both the static
    /// QuoteArgument and the instance field backend.
    /// </summary>
    private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
    private const string Running = "DataGate is running locally.";
    /// <summary>
    /// The GUID suffix gives each test run a fresh directory, and the example-folder test expects
    /// an examples folder beneath it.
    /// </summary>
    private static readonly string DataRoot = Path.Combine(Path.GetTempPath(), "datagate-tests-" + Guid.NewGuid().ToString("N"));

    static DataGateDesktopTests() {
        // Program reads the data root once per process, so it is set before Program is first touched.
        Environment.SetEnvironmentVariable("DATAGATE_DESKTOP_DATA_ROOT", DataRoot);
        Environment.SetEnvironmentVariable("DATAGATE_DESKTOP_NO_BROWSER", "1");
    }

    private static Thread RunMain(params string[] args) {
        // Main is private, so it is invoked by reflection, and any exception it throws surfaces on
        // this thread rather than the test thread.
        var thread = new Thread(() => typeof(Program).GetMethod("Main", Hidden).Invoke(null, new object[] { args }));
        // The apartment state has to be set before Start, and Windows Forms needs STA for its
        // message loop.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return thread;
    }

    /// <summary>
    /// Polls every 50 ms and fails the calling test through Assert once 40 seconds have passed.
    /// </summary>
    private static void Until(Func<bool> condition) {
        var watch = Stopwatch.StartNew();
        while (!condition()) {
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(40), "timed out");
            Thread.Sleep(50);
        }
    }

    private static IEnumerable<Control> All(Control parent) {
        // Flattens the control tree depth-first, each child followed by its descendants, so nested
        // controls are found too.
        return parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));
    }

    private static T Find<T>(Control window, string text) where T : Control {
        // First throws if nothing matches; an empty prefix matches any control, so
        // Find<TextBox>(window, "") yields the first TextBox in tree order.
        return (T)window.Invoke((Func<T>)(() => All(window).OfType<T>().First(control => control.Text.StartsWith(text))));
    }

    // Main runs on an STA thread, as in the exe; the window is returned once its status starts with the text.
    private static DataGateWindow Launch(string status, out Thread main) {
        main = RunMain();
        DataGateWindow window = null;
        // The lambda assigns window as it polls, and the wait includes IsHandleCreated because
        // Invoke needs a handle.
        Until(() => (window = Application.OpenForms.OfType<DataGateWindow>().FirstOrDefault()) != null && window.IsHandleCreated);
        Until(() => (bool)window.Invoke((Func<bool>)(() => All(window).Any(control => control.Text.StartsWith(status)))));
        return window;
    }

    private static Process Backend(DataGateWindow window) {
        // Reads the service Process held by the window, so a test can check HasExited after the
        // window is gone.
        return (Process)typeof(DataGateWindow).GetField("backend", Hidden).GetValue(window);
    }

    private static void Quit(Control window, Thread main) {
        // The click is posted without waiting, since it ends the message loop; Join then allows
        // Main 20 seconds to return.
        window.BeginInvoke((Action)(() => Find<Button>(window, "Quit DataGate").PerformClick()));
        Assert.True(main.Join(TimeSpan.FromSeconds(20)));
    }

    [Fact]
    public void QuoteArgumentDoublesBackslashesOnlyBeforeAQuote() {
        var quote = typeof(DataGateWindow).GetMethod("QuoteArgument", Hidden);
        Func<string, string> quoted = value => (string)quote.Invoke(null, new object[] { value });
        // The trailing backslash in C:\a b\ is doubled because the closing quote follows it, while
        // C:\a\b keeps single backslashes.
        Assert.Equal("\"C:\\a b\\\\\"", quoted("C:\\a b\\"));
        Assert.Equal("\"C:\\a\\b\"", quoted("C:\\a\\b"));
        // For a\"b the backslash before the quote becomes two, plus one escaping the quote: three
        // in all.
        Assert.Equal("\"a\\\\\\\"b\"", quoted("a\\\"b"));
        Assert.Equal("\"a\\\"b\"", quoted("a\"b"));
        Assert.Equal("\"\"", quoted(""));
    }

    [Fact]
    public void StartShowsTheAnsweringAddressAndEnablesTheButtons() {
        Thread main;
        var window = Launch(Running, out main);
        var url = Find<TextBox>(window, "").Text;
        Assert.Matches(@"^http://127\.0\.0\.1:\d+/$", url);
        // Downloading the page proves the shown address really answers.
        Assert.Contains("DataGate", new WebClient().DownloadString(url));
        Assert.True(Find<Button>(window, "Open Studio").Enabled);
        Assert.True(Find<Button>(window, "Open example folder").Enabled);
        Quit(window, main);
    }

    [Fact]
    public void QuitClosesTheWindowAndStopsTheService() {
        Thread main;
        var window = Launch(Running, out main);
        Quit(window, main);
        Assert.True(Backend(window).HasExited);
    }

    [Fact]
    public void QuitArgumentClosesTheRunningWindow() {
        Thread main;
        var window = Launch(Running, out main);
        // The second Main must finish within 10 seconds, and the first instance must then end on
        // its own.
        Assert.True(RunMain("--quit").Join(TimeSpan.FromSeconds(10)));
        Assert.True(main.Join(TimeSpan.FromSeconds(20)));
        Assert.True(Backend(window).HasExited);
    }

    [Fact]
    public void EachOpenReachesTheShellWithItsOwnTarget() {
        Thread main;
        var window = Launch(Running, out main);
        var help = Find<LinkLabel>(window, "Help and feedback");
        // Each click is paired with the target expected in its error message; Open Studio's target
        // is the address in the text box.
        var clicks = new Dictionary<Action, string> {
            { Find<Button>(window, "Open Studio").PerformClick, Find<TextBox>(window, "").Text },
            { Find<Button>(window, "Open example folder").PerformClick, Path.Combine(DataRoot, "examples") },
            { () => typeof(LinkLabel).GetMethod("OnLinkClicked", Hidden).Invoke(help, new object[] { new LinkLabelLinkClickedEventArgs(help.Links[0]) }),
              "https://support.example/platform/datagate/download" },
        };
        foreach (var click in clicks) {
            // The shell cannot open anything under Mono on Linux, so each click ends in the code's own message box.
            var clicked = window.BeginInvoke(click.Key);
            Form box = null;
            // Any open form other than the main window is taken to be the message box.
            Until(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(form => !(form is DataGateWindow))) != null && box.IsHandleCreated);
            var text = (string)box.GetType().GetField("msgbox_text", Hidden).GetValue(box);
            box.Invoke((Action)box.Close);
            // The next click waits for this one to return, so no box's loop runs inside another's.
            window.EndInvoke(clicked);
            Assert.Equal("Could not open this location.\r\n" + click.Value, text);
        }
        Quit(window, main);
    }

    [Fact]
    public void FailuresDisableTheButtonsAndKeepTheWindowOpen() {
        // The service script sits in a desktop folder next to the test assembly and is rewritten
        // for each case.
        var service = Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "desktop", "backend.py");
        var original = File.ReadAllText(service);
        var cases = new Dictionary<string, string> {
            // A reply from another version is refused.
            { "import sys\nprint('{\"url\": \"http://127.0.0.1:9/\", \"package_version\": \"0.5.0\"}', flush=True)\nsys.stdin.read()\n",
              "DataGate could not start. Diagnostic log: " },
            // A service that ends on its own after a good reply.
            { "print('{\"url\": \"http://127.0.0.1:9/\", \"package_version\": \"0.6.0rc1\"}', flush=True)\n",
              "The local service stopped. " },
        };
        try {
            foreach (var failure in cases) {
                File.WriteAllText(service, failure.Key);
                Thread main;
                var window = Launch(failure.Value, out main);
                Assert.False(Find<Button>(window, "Open Studio").Enabled);
                Assert.False(Find<Button>(window, "Open example folder").Enabled);
                // Main still running means the window stayed open despite the failure.
                Assert.True(main.IsAlive);
                Quit(window, main);
            }
        } finally { File.WriteAllText(service, original); }
    }
}
