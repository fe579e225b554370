/*
 * Runs a single-instance Windows Forms launcher that starts a bundled Python backend, waits for
 * the backend's one-line JSON ready message and shows the local address it reports. Main derives a
 * key from the user and the data root. It uses that key to name a mutex that keeps one instance
 * running and an auto-reset event that a later run with --quit signals to close the window.
 * DataGateWindow starts the backend on a pool thread once it is shown and routes every UI change
 * through BeginInvoke. On closing it asks the backend to stop over standard input before killing
 * it. processLock and the closing flag keep a late start from launching a process after shutdown
 * has begun.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class Program {
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(string cls, string title);
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr handle, int command);
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr handle);

    /// <summary>
    /// Recomputed on every read; both reads in Main get the same value because the user and
    /// DataRoot are fixed for the process.
    /// </summary>
    internal static string InstanceKey {
        get {
            using (var hasher = SHA256.Create()) {
                // The key combines the user SID (the user name under Mono, which has no SID) with the
                // data root, so each data root gets its own instance. The first 24 hex characters are
                // 12 hash bytes.
                string user;
                try { user = WindowsIdentity.GetCurrent().User.Value; } catch (NotImplementedException) { user = Environment.UserName; }
                var identity = user + "|" + DataRoot;
                var hash = hasher.ComputeHash(Encoding.UTF8.GetBytes(identity));
                return BitConverter.ToString(hash).Replace("-", "").Substring(0, 24);
            }
        }
    }

    [STAThread]
    private static void Main(string[] args) {
        var stopEvent = @"Local\TelmeVio.DataGate.Stop." + InstanceKey;
        // With --quit, the running instance's stop event is opened and signalled; if no instance
        // has created it, the exception is swallowed and this run exits quietly.
        if (args.Length == 1 && args[0] == "--quit") {
            try {
                using (var stop = EventWaitHandle.OpenExisting(stopEvent)) { stop.Set(); }
            } catch (WaitHandleCannotBeOpenedException) { }
            return;
        }
        bool firstInstance;
        // Only the run that created the mutex owns it, and the early return sits outside the try,
        // so ReleaseMutex is reached only by the owner.
        using (var mutex = new Mutex(true, @"Local\TelmeVio.DataGate." + InstanceKey, out firstInstance)) {
            if (!firstInstance) {
                // The window is found by its exact title, which must match the Text set in the
                // DataGateWindow constructor; command 9 restores a minimized window before it is
                // brought forward.
                var existing = FindWindow(null, "Evviren DataGate");
                if (existing != IntPtr.Zero) { ShowWindow(existing, 9); SetForegroundWindow(existing); }
                return;
            }
            try {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // The event starts unsignalled and is created under the name that --quit opens.
                using (var stop = new EventWaitHandle(false, EventResetMode.AutoReset, stopEvent))
                using (var form = new DataGateWindow()) {
                    // With an infinite timeout and executeOnlyOnce false, the callback runs on a
                    // pool thread each time the event is signalled, and RequestClose marshals the
                    // close to the UI thread; unregistering in finally stops callbacks before the
                    // form is disposed.
                    var registration = ThreadPool.RegisterWaitForSingleObject(stop, (state, timedOut) => form.RequestClose(), null, Timeout.Infinite, false);
                    try { Application.Run(form); } finally { registration.Unregister(null); }
                }
            } finally { mutex.ReleaseMutex(); }
        }
    }

    /// <summary>
    /// The environment variable overrides the default folder; GetFullPath resolves a relative value
    /// against the current directory before it is hashed into InstanceKey and passed to the
    /// backend.
    /// </summary>
    internal static readonly string DataRoot = Path.GetFullPath(Environment.GetEnvironmentVariable("DATAGATE_DESKTOP_DATA_ROOT") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelmeVio", "DataGate"));
}

/// <summary>
/// Lower-case property names match the keys of the backend's ready line, which JavaScriptSerializer
/// maps by name.
/// </summary>
internal sealed class ReadyMessage { public string url { get; set; } public string example_directory { get; set; } public string package_version { get; set; } }

internal sealed class DataGateWindow : Form {
    /// <summary>
    /// processLock guards backend and closing between the start task and the UI thread; logLock
    /// serialises appends from the stderr callback thread and other threads.
    /// </summary>
    private readonly object processLock = new object();
    private readonly object logLock = new object();
    private readonly string root = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    private readonly Label status = new Label();
    private readonly TextBox address = new TextBox();
    private readonly Button open = new Button();
    private readonly Button examples = new Button();
    private readonly string logFile;
    private Process backend;
    /// <summary>
    /// Set only by StopBackend(true); once true, the start task discards an unstarted process and
    /// the ready callback skips its UI changes.
    /// </summary>
    private bool closing;
    private string exampleDirectory;

    internal DataGateWindow() {
        // Creates the data root and logs folder before any Log call, and does nothing if they
        // already exist.
        Directory.CreateDirectory(Path.Combine(Program.DataRoot, "logs"));
        logFile = Path.Combine(Program.DataRoot, "logs", "desktop.log");
        Text = "Evviren DataGate";
        Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 10F);
        ClientSize = new Size(660, 430);
        MinimumSize = new Size(640, 460);
        var layout = new TableLayoutPanel {
            Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, RowCount = 6,
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 55));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        // The percent row takes whatever height remains, so the explanatory text grows with the
        // window.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 45));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        layout.Controls.Add(new Label { Text = "Your local review workspace", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 20F, FontStyle.Bold) }, 0, 0);
        status.Text = "Starting DataGate...";
        status.Dock = DockStyle.Fill;
        layout.Controls.Add(status, 0, 1);
        address.ReadOnly = true;
        address.Dock = DockStyle.Fill;
        address.AccessibleName = "Local Studio address";
        layout.Controls.Add(address, 0, 2);
        layout.Controls.Add(new Label {
            Text = "Studio opens in your browser. Choose Open packet to review an evidence ZIP. The example folder contains fabricated data.\r\n\r\nKeep this window open while using Studio. Quit stops the local server.",
            Dock = DockStyle.Fill, Padding = new Padding(0, 10, 0, 0),
        }, 0, 3);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill };
        open.Text = "Open Studio"; open.Width = 150; open.Height = 34; open.Enabled = false;
        examples.Text = "Open example folder"; examples.Width = 185; examples.Height = 34; examples.Enabled = false;
        var quit = new Button { Text = "Quit DataGate", Width = 145, Height = 34 };
        // address.Text stays empty until the backend is ready, which is why this button starts
        // disabled.
        open.Click += (sender, e) => ShellOpen(address.Text);
        examples.Click += (sender, e) => ShellOpen(exampleDirectory);
        quit.Click += (sender, e) => Close();
        buttons.Controls.AddRange(new Control[] { open, examples, quit });
        layout.Controls.Add(buttons, 0, 4);
        var help = new LinkLabel { Text = "Help and feedback", Dock = DockStyle.Fill };
        help.LinkClicked += (sender, e) => ShellOpen("https://support.example/platform/datagate/download");
        layout.Controls.Add(help, 0, 5);
        Controls.Add(layout);
        // Enter opens Studio and Escape quits.
        AcceptButton = open;
        CancelButton = quit;
        // Starting on Shown ensures the window handle exists for UpdateUi, and Task.Run keeps the
        // up-to-30-second wait off the UI thread.
        Shown += (sender, e) => Task.Run(StartBackend);
        // Runs on the UI thread and can block it for up to four seconds while the backend exits.
        FormClosing += (sender, e) => StopBackend(true);
    }

    private void Log(string message) {
        try {
            // Stderr lines arrive on another thread, so appends are serialised; only IOException
            // is swallowed.
            lock (logLock) {
                File.AppendAllText(logFile, DateTime.UtcNow.ToString("o") + " " + message + Environment.NewLine);
            }
        } catch (IOException) { }
    }

    private void UpdateUi(Action action) {
        // Actions are dropped before the handle exists or after disposal; the catch covers a
        // handle destroyed between the check and BeginInvoke.
        if (!IsDisposed && IsHandleCreated) {
            try { BeginInvoke(action); } catch (InvalidOperationException) { }
        }
    }

    internal void RequestClose() { UpdateUi(() => Close()); }

    private void ShellOpen(string target) {
        // Shell execution opens URLs in the default browser and folders in Explorer; any failure
        // is logged and reported in a message box.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception exception) { Log(exception.ToString()); MessageBox.Show(this, "Could not open this location.\r\n" + target, "Evviren DataGate", MessageBoxButtons.OK, MessageBoxIcon.Information); }
    }

    /// <summary>
    /// Quotes one argument for the Windows command-line parser: backslashes are doubled only before
    /// a quote or the closing quote. For example, C:\a\ becomes "C:\a\\" and a"b becomes "a\"b".
    /// </summary>
    private static string QuoteArgument(string value) {
        var builder = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var character in value) {
            if (character == '\\') { backslashes++; continue; }
            builder.Append('\\', character == '"' ? backslashes * 2 + 1 : backslashes);
            builder.Append(character);
            backslashes = 0;
        }
        builder.Append('\\', backslashes * 2).Append('"');
        return builder.ToString();
    }

    private void StartBackend() {
        try {
            var process = new Process();
            // -I runs Python in isolated mode and -B stops it from writing bytecode files.
            process.StartInfo = new ProcessStartInfo(Path.Combine(root, "runtime", "python.exe")) {
                Arguments = "-I -B \"" + Path.Combine(root, "desktop", "backend.py") + "\" --data-dir " + QuoteArgument(Program.DataRoot),
                WorkingDirectory = root, UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            process.ErrorDataReceived += (sender, e) => { if (e.Data != null) Log(e.Data); };
            lock (processLock) {
                // If a close has already begun, the process is never started; otherwise it is
                // published and started under the lock, so StopBackend sees either no process or a
                // started one.
                if (closing) { process.Dispose(); return; }
                backend = process;
                process.Start();
                process.BeginErrorReadLine();
            }
            // The first stdout line is read on a separate task so the wait can time out; a null
            // line (the stream closed) or an empty one counts as failure.
            var readyTask = Task.Run(() => process.StandardOutput.ReadLine());
            if (!readyTask.Wait(TimeSpan.FromSeconds(30)) || string.IsNullOrEmpty(readyTask.Result))
                throw new InvalidOperationException("The local service did not start. See " + logFile);
            var ready = new JavaScriptSerializer().Deserialize<ReadyMessage>(readyTask.Result);
            Uri localUrl;
            if (ready == null || ready.package_version != "0.6.0rc1" || !Uri.TryCreate(ready.url, UriKind.Absolute, out localUrl)
                || localUrl.Scheme != "http" || localUrl.Host != "127.0.0.1" || localUrl.Port < 1)
                throw new InvalidOperationException("Unexpected service startup response.");
            // Assigned before the examples button is enabled, so a click always has a target.
            exampleDirectory = ready.example_directory;
            UpdateUi(() => {
                if (closing) return;
                address.Text = ready.url;
                status.Text = "DataGate is running locally. Your research inputs stay on this PC.";
                open.Enabled = examples.Enabled = true;
                // Setting DATAGATE_DESKTOP_NO_BROWSER to 1 suppresses only the automatic launch;
                // the buttons still work.
                if (Environment.GetEnvironmentVariable("DATAGATE_DESKTOP_NO_BROWSER") != "1") ShellOpen(ready.url);
            });
            // Blocks this pool thread until the backend exits, then reports the stop unless the
            // window is closing.
            process.WaitForExit();
            if (!closing) UpdateUi(() => { status.Text = "The local service stopped. Close DataGate and launch it again. Diagnostic log: " + logFile; open.Enabled = examples.Enabled = false; });
        } catch (Exception exception) {
            // Passing false stops any started backend without setting closing, so the failure
            // message is still shown.
            Log(exception.ToString()); StopBackend(false);
            UpdateUi(() => { status.Text = "DataGate could not start. Diagnostic log: " + logFile; open.Enabled = examples.Enabled = false; });
        }
    }

    /// <summary>
    /// Writes "stop", closes standard input, waits four seconds, then kills the process. HasExited
    /// throws InvalidOperationException if backend was assigned but Start failed, and that is
    /// caught here.
    /// </summary>
    private void StopBackend(bool closeWindow = true) {
        lock (processLock) {
            if (closeWindow) closing = true;
            // Null when the start task has not reached its lock or returned early because the
            // window was closing.
            if (backend == null) return;
            try {
                if (!backend.HasExited) {
                    try { backend.StandardInput.WriteLine("stop"); backend.StandardInput.Close(); } catch (IOException) { }
                    if (!backend.WaitForExit(4000)) backend.Kill();
                }
            } catch (InvalidOperationException) { }
        }
    }
}
