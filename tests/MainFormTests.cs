/*
 * xUnit tests of MainForm that run against the WebView2 stub. Each test points XDG_DATA_HOME at
 * its own temporary root and deletes that root afterwards. Ui runs the test body on a new STA
 * thread whose synchronization context is a plain queue, and Pump drives the WinForms messages and
 * that queue until a condition holds. Show builds the form and pumps until the page address is set
 * or the first control is a Label, which is the error path. Native fetches the "native" host
 * object, so a test can call the bridge methods that the page would call.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using HesabdarPC;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

public class MainFormTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets a fresh root. DataDir is the
    /// "Hesabdar" folder under that root, where the tests expect MainForm to extract its files.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "hesabdar-" + Guid.NewGuid().ToString("N"));
    private string DataDir => Path.Combine(_root, "Hesabdar");

    // Mono reads LocalApplicationData from XDG_DATA_HOME at each call
    public MainFormTests() { Environment.SetEnvironmentVariable("XDG_DATA_HOME", _root); }

    /// <summary>
    /// Deletes the whole tree. Files that a test writes outside this root, such as under
    /// MyDocuments, must be removed by the test itself.
    /// </summary>
    public void Dispose() { Directory.Delete(_root, true); }

    // Mono's WindowsFormsSynchronizationContext posts to the first thread that used it: each test runs
    // on a UI thread of its own with this queue in its place, so what a test leaves queued ends with it
    private sealed class UiContext : SynchronizationContext
    {
        public readonly ConcurrentQueue<Action> Work = new ConcurrentQueue<Action>();
        /// <summary>
        /// Post only enqueues the callback, so awaited continuations run only when Pump dequeues
        /// them on this thread. Send is not overridden and still runs inline.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) => Work.Enqueue(() => d(state));
    }

    /// <summary>
    /// Any exception is captured on the UI thread and rethrown on the test thread with its original
    /// stack trace, so xUnit reports the real failure.
    /// </summary>
    private static void Ui(Action body)
    {
        Exception? error = null;
        var t = new Thread(() => {
            // Without this line, creating the form could install Mono's context over UiContext,
            // and the cast in Pump would fail.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            SynchronizationContext.SetSynchronizationContext(new UiContext());
            try { body(); } catch (Exception e) { error = e; }
        });
        t.SetApartmentState(ApartmentState.STA);
        t.Start(); t.Join();
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    /// <summary>
    /// Each pass handles window messages, then runs at most one queued continuation, or sleeps 5 ms
    /// when the queue is empty. After 20000 ms the loop stops, and the final assert turns a hang
    /// into a failed test.
    /// </summary>
    private static void Pump(Func<bool> done)
    {
        var sw = Stopwatch.StartNew();
        var work = ((UiContext)SynchronizationContext.Current).Work;
        while (!done() && sw.ElapsedMilliseconds < 20000)
        {
            Application.DoEvents();
            if (work.TryDequeue(out var next)) next();
            else Thread.Sleep(5);
        }
        Assert.True(done());
    }

    /// <summary>
    /// Gives null while the form has no WebView2 child, for example on the error path or before
    /// setup.
    /// </summary>
    private static WebView2? Web(MainForm f) => f.Controls.OfType<WebView2>().FirstOrDefault();

    private static MainForm Show()
    {
        var form = new MainForm();
        form.Show();
        Pump(() => Web(form)?.Source != null || form.Controls[0] is Label);
        return form;
    }

    /// <summary>
    /// Throws if the host object "native" was never registered, because the stub's dictionary
    /// indexer throws for a missing key.
    /// </summary>
    private static MainForm.Bridge Native(MainForm f) => (MainForm.Bridge)Web(f)!.CoreWebView2.HostObject("native");

    [Fact]
    public void StartExtractsTheFilesAndOpensThePage() => Ui(() =>
    {
        using (var form = Show())
        {
            var asm = typeof(MainForm).Assembly;
            // Nine resources are expected. Each one must match the file named after it without the
            // "HesabdarPC." prefix, so "HesabdarPC.app.html" is compared with DataDir/app.html.
            Assert.Equal(9, asm.GetManifestResourceNames().Length);
            foreach (var name in asm.GetManifestResourceNames())
            {
                using var res = asm.GetManifestResourceStream(name)!;
                var bytes = new MemoryStream();
                res.CopyTo(bytes);
                Assert.Equal(bytes.ToArray(), File.ReadAllBytes(Path.Combine(DataDir, name.Substring("HesabdarPC.".Length))));
            }
            var cw = Web(form)!.CoreWebView2;
            Assert.Equal(Path.Combine(DataDir, "web"), cw.Environment.UserDataFolder);
            var s = cw.Settings;
            // The stub starts all five settings at true, so each must have been switched off by
            // MainForm.
            Assert.False(s.AreDefaultContextMenusEnabled || s.AreDevToolsEnabled || s.IsStatusBarEnabled || s.IsZoomControlEnabled || s.IsPasswordAutosaveEnabled);
            Assert.IsType<MainForm.Bridge>(cw.HostObject("native"));
            Assert.Contains("window.HesabdarNative = window.chrome.webview.hostObjects.sync.native;", Assert.Single(cw.DocumentCreatedScripts));
            Assert.Equal(DataDir, cw.Mappings["appassets"]);
            Assert.Equal(new Uri("https://appassets/app.html"), Web(form)!.Source);
        }

        // a second start rewrites app.html changed to other content of the same length, and leaves an OCR file of the same length as it is
        var html = Path.Combine(DataDir, "app.html");
        var ocr = Path.Combine(DataDir, "fas.traineddata.gz");
        var page = File.ReadAllBytes(html);
        // Same length, different bytes: the second Show must restore app.html. The zeroed OCR file
        // of unchanged length must be left as it is.
        File.WriteAllBytes(html, new byte[page.Length]);
        var zeros = new byte[new FileInfo(ocr).Length];
        File.WriteAllBytes(ocr, zeros);
        using (Show()) { }
        Assert.Equal(page, File.ReadAllBytes(html));
        Assert.Equal(zeros, File.ReadAllBytes(ocr));
    });

    [Fact]
    public void StartThatCannotExtractShowsWhy() => Ui(() =>
    {
        // A directory at the path of app.html makes extraction fail, and the form must then
        // contain nothing but a Label.
        Directory.CreateDirectory(Path.Combine(DataDir, "app.html"));
        using var form = Show();
        var label = Assert.IsType<Label>(Assert.Single(form.Controls.Cast<Control>()));
        Assert.StartsWith("فایل برنامه استخراج نشد", label.Text);
    });

    [Fact]
    public void HwIdFallsBackToTheMachineName() => Ui(() =>
    {
        using var form = Show();
        // Expected value: SHA-256 of the UTF-8 text "hesabdar-hw-v2|PC:" plus the machine name, as
        // uppercase hex without dashes, cut to 16 characters, which is 8 bytes.
        var hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("hesabdar-hw-v2|PC:" + Environment.MachineName));
        Assert.Equal(BitConverter.ToString(hash).Replace("-", "").Substring(0, 16), Native(form).hwid());
        Assert.Equal("نام کامپیوتر", Native(form).hwsrc());
    });

    [Fact]
    public void HttpStartAnswersThroughWindowHttp() => Ui(() =>
    {
        // Port 0 lets the OS choose a free port. The listener is then stopped so that HttpListener
        // can bind the same port.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
        free.Stop();
        var server = new HttpListener();
        server.Prefixes.Add(url);
        server.Start();
        // Serves exactly one request on a pool thread. It records "method|body|X-Test header" and
        // answers 201 with the body "done".
        Task<string> Serve() => Task.Run(() => {
            var c = server.GetContext();
            var seen = c.Request.HttpMethod + "|" + new StreamReader(c.Request.InputStream).ReadToEnd() + "|" + c.Request.Headers["X-Test"];
            c.Response.StatusCode = 201;
            var body = Encoding.UTF8.GetBytes("done");
            c.Response.OutputStream.Write(body, 0, body.Length);
            c.Response.Close();
            return seen;
        });
        try
        {
            using var form = Show();
            var cw = Web(form)!.CoreWebView2;
            var served = Serve();
            // Arguments are id, method, URL, headers as JSON and body. The lowercase "post"
            // arrives at the server as POST.
            Native(form).httpStart("1", "post", url, "{\"X-Test\":\"yes\"}", "{\"a\":1}");
            // The answer reaches the page only as an executed script, so the script count shows
            // when each request has finished.
            Pump(() => cw.ExecutedScripts.Count == 1);
            Assert.Equal("POST|{\"a\":1}|yes", served.Result);
            Assert.Equal("window.__http && window.__http(\"1\",true,201,\"done\")", cw.ExecutedScripts[0]);

            served = Serve();
            Native(form).httpStart("2", "get", url, "", "{\"a\":1}");
            Pump(() => cw.ExecutedScripts.Count == 2);
            // The GET goes out with no body, although one was passed, and with no X-Test header,
            // since the headers argument was empty.
            Assert.Equal("GET||", served.Result);

            Native(form).httpStart("3", "get", "ftp://127.0.0.1/", "", "");
            Pump(() => cw.ExecutedScripts.Count == 3);
            // A non-http scheme is refused before any request: ok is false, status is 0, and the
            // message is JSON-encoded.
            Assert.Equal("window.__http && window.__http(\"3\",false,0," + JsonSerializer.Serialize("آدرس باید با http یا https شروع شود.") + ")", cw.ExecutedScripts[2]);
        }
        finally { server.Stop(); }
    });

    [Fact]
    public void SaveFileWritesToDocumentsHesabdar() => Ui(() =>
    {
        // Mono reads HOME, and so MyDocuments, once at its start: a name of this test's own, removed after
        var name = Guid.NewGuid().ToString("N") + ".txt";
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Hesabdar", name);
        using var form = Show();
        try
        {
            // toast opens a modal message box: no more pumping after these calls
            Assert.Equal(path, Native(form).saveFile(name, "text/plain", Convert.ToBase64String(new byte[] { 1, 2, 3 }), false));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(path));
            // Text that is not valid base64 gives an empty string instead of a path.
            Assert.Equal("", Native(form).saveFile(name, "text/plain", "not base64!", false));
        }
        finally { File.Delete(path); }
    });

    [Fact]
    public void PageRequestsAreAnswered() => Ui(() =>
    {
        using var form = Show();
        var cw = Web(form)!.CoreWebView2;
        Assert.Equal(CoreWebView2PermissionState.Allow, cw.RequestPermission(CoreWebView2PermissionKind.Camera));
        Assert.Equal(CoreWebView2PermissionState.Allow, cw.RequestPermission(CoreWebView2PermissionKind.Microphone));
        // Camera and microphone are granted, while any other kind is left at Default. The
        // new-window request is reported as handled.
        Assert.Equal(CoreWebView2PermissionState.Default, cw.RequestPermission(CoreWebView2PermissionKind.UnknownPermission));
        Assert.True(cw.RequestNewWindow("about:blank"));
    });
}
