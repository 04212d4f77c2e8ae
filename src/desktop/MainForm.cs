/*
 * Hosts the app's HTML page in a WebView2 control. On Load, Init extracts the embedded HTML and
 * OCR files into a per-user data folder, creates the WebView2 environment with its profile in that
 * folder, exposes a Bridge host object to page script, and serves the folder under the virtual
 * host appassets. Script calls Bridge methods directly. HTTP requests started through httpStart
 * run on one shared HttpClient and answer later by calling window.__http with the caller's id. If
 * extraction or WebView2 setup fails, Fail replaces the window content with a message and Init
 * stops.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace HesabdarPC
{
    public class MainForm : Form
    {
        /// <summary>
        /// CoreWebView2 on this control stays null until EnsureCoreWebView2Async completes in Init,
        /// which is why JsHttp reaches it through null-conditional access.
        /// </summary>
        private WebView2 _web = null!;
        private readonly string _dataDir;
        private readonly string _htmlPath;
        // فایل‌های پیوست‌شدهٔ موتور OCR که کنار برنامه در پوشهٔ داده استخراج می‌شوند
        private static readonly string[] OCR_FILES = new[] {
            "tesseract.min.js","tesseract-worker.min.js","tesseract-core-simd-lstm.wasm.js",
            "tesseract-core-simd-lstm.wasm","tesseract-core-lstm.wasm.js","tesseract-core-lstm.wasm",
            "fas.traineddata.gz","eng.traineddata.gz"
        };

        public MainForm()
        {
            Text = "دازینو";
            Width = 1200; Height = 820;
            MinimumSize = new Size(420, 640);
            StartPosition = FormStartPosition.CenterScreen;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            BackColor = ColorTranslator.FromHtml("#16222d");

            // Per-user folder that holds the extracted page, the OCR files and the WebView2
            // profile, and that is mapped as the page's web root.
            _dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Hesabdar");
            Directory.CreateDirectory(_dataDir);
            _htmlPath = Path.Combine(_dataDir, "app.html");

            _web = new WebView2 { Dock = DockStyle.Fill };
            Controls.Add(_web);
            // Init runs from Load rather than the constructor, so the form and control exist
            // before WebView2 is initialised.
            Load += async (_, __) => await Init();
        }

        private async Task Init()
        {
            // ۱) استخراج فایل برنامه به پوشه نوشتنی
            try
            {
                // HTML همیشه مقایسه می‌شود؛ OCR اگر هم‌اندازه باشد دست نمی‌خورد
                await Extract("HesabdarPC.app.html", _htmlPath, verify: true);
                // OCR files use verify false, so an existing file of the same length is kept
                // without reading it, whereas app.html is hashed and rewritten whenever its
                // content differs.
                foreach (var f in OCR_FILES)
                    await Extract("HesabdarPC." + f, Path.Combine(_dataDir, f));
            }
            catch (Exception ex) { Fail("فایل برنامه استخراج نشد:\n" + ex.Message); return; }

            // ۲) محیط WebView2
            try
            {
                // A null browser folder uses the installed WebView2 runtime; the user data folder
                // keeps cookies and storage next to the app's other files.
                var env = await CoreWebView2Environment.CreateAsync(null,
                    Path.Combine(_dataDir, "web"));
                await _web.EnsureCoreWebView2Async(env);
            }
            catch (Exception ex) { Fail("موتور نمایش (WebView2) روی این ویندوز نصب نیست.\n\nاز این آدرس نصبش کن و دوباره برنامه را باز کن:\nhttps://go.microsoft.com/fwlink/p/?LinkId=2124703\n\n" + ex.Message); return; }

            var cw = _web.CoreWebView2;
            cw.Settings.AreDefaultContextMenusEnabled = false;
            cw.Settings.AreDevToolsEnabled = false;
            cw.Settings.IsStatusBarEnabled = false;
            cw.Settings.IsZoomControlEnabled = false;
            cw.Settings.IsPasswordAutosaveEnabled = false;

            // The host object and start-up script are registered before navigation, so the page
            // sees them from its first script; the sync proxy makes page calls such as
            // HesabdarNative.hwid() wait for the Bridge method's return value.
            cw.AddHostObjectToScript("native", new Bridge(this, _dataDir));
            await cw.AddScriptToExecuteOnDocumentCreatedAsync(@"
            window.HesabdarNative = window.chrome.webview.hostObjects.sync.native;
            window.HesabdarIsDesktop = true;");

            // دوربین/میکروفون را بدون پرسیدن بده
            cw.PermissionRequested += (_, e) => {
                // Only microphone and camera are granted here; every other permission kind keeps
                // its default state.
                if (e.PermissionKind == CoreWebView2PermissionKind.Microphone ||
                    e.PermissionKind == CoreWebView2PermissionKind.Camera)
                    e.State = CoreWebView2PermissionState.Allow;
            };
            // لینک‌های بیرون در مرورگر پیش‌فرض
            cw.NewWindowRequested += (_, e) => { e.Handled = true;
                // Every new-window request is cancelled inside the view and its URI is handed to
                // the shell; launch errors are ignored.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri) { UseShellExecute = true }); } catch { } };

            // مپ آدرس: appassets → پوشه داده، تا HTML از طریق https اجرا شود
            cw.SetVirtualHostNameToFolderMapping("appassets", _dataDir, CoreWebView2HostResourceAccessKind.Allow);
            // Navigation is set last, after settings, bridge, handlers and host mapping are all in
            // place.
            _web.Source = new Uri("https://appassets/app.html");
        }

        /// <summary>
        /// Copies an embedded resource to dest unless a file of the same length already exists and,
        /// with verify, also has the same SHA-256; a missing resource is skipped silently.
        /// </summary>
        private static async Task Extract(string resource, string dest, bool verify = false)
        {
            using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);
            if (s == null) return;
            if (File.Exists(dest) && new FileInfo(dest).Length == s.Length)
            {
                if (!verify) return;
                // پرش فقط در صورت یکسان بودن محتوا
                if (SameContent(s, dest)) return;
                // SameContent read the stream to its end while hashing, so it is rewound here;
                // otherwise the copy would write an empty file.
                s.Position = 0;
            }
            // File.Create truncates any existing file, so a file with a different length or
            // content is replaced completely.
            using var fs = File.Create(dest);
            await s.CopyToAsync(fs);
        }

        // مقایسه SHA-256 منبع جاسازی‌شده با فایل موجود — نوشتن فقط در صورت تفاوت
        private static bool SameContent(Stream res, string path)
        {
            // Any read error counts as different content, so Extract goes on to rewrite the file.
            try
            {
                using var sha = SHA256.Create();
                res.Position = 0;
                var h1 = sha.ComputeHash(res);
                using var fs = File.OpenRead(path);
                var h2 = sha.ComputeHash(fs);
                return h1.AsSpan().SequenceEqual(h2);
            }
            catch { return false; }
        }

        /// <summary>
        /// Clearing Controls also removes the WebView2 control, leaving only the centred message.
        /// </summary>
        private void Fail(string msg)
        {
            var lbl = new Label { Dock = DockStyle.Fill, Text = msg, ForeColor = Color.White,
                Font = new Font("Segoe UI", 11f), TextAlign = ContentAlignment.MiddleCenter, Padding = new Padding(40) };
            Controls.Clear(); Controls.Add(lbl);
        }

        internal void Toast(string msg)
        {
            // Queues the message box on the form's thread and returns at once, without waiting for
            // the user to close it.
            BeginInvoke(new Action(() => MessageBox.Show(this, msg, "دازینو", MessageBoxButtons.OK, MessageBoxIcon.Information)));
        }

        // ---- HTTP از سمت برنامه ----
        static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(40) };

        /// <summary>
        /// JSON serialisation turns the value into a quoted, escaped JavaScript string literal, so
        /// quotes and newlines stay inside it; null becomes an empty string.
        /// </summary>
        static string JsStr(string? v)
        {
            return JsonSerializer.Serialize(v ?? "");
        }

        internal void JsHttp(string id, bool ok, int status, string? body)
        {
            // For id "7", ok true, status 200 and body {"a":1} this builds window.__http &&
            // window.__http("7",true,200,"{\"a\":1}"); the && turns it into a no-op when the page
            // has no such callback.
            var js = "window.__http && window.__http(" + JsStr(id) + "," + (ok ? "true" : "false") + "," + status.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + JsStr(body) + ")";
            // ExecuteScriptAsync must run on the form's thread, hence BeginInvoke; its result is
            // not awaited, and errors, including failed posting, are dropped.
            try { BeginInvoke(new Action(() => { try { _web?.CoreWebView2?.ExecuteScriptAsync(js); } catch { } })); } catch { }
        }

        /// <summary>
        /// Being async void, it returns to the Bridge at its first await and reports only through
        /// JsHttp: ok true means a response arrived, whatever its status code, and ok false carries
        /// status 0 and the exception message as the body.
        /// </summary>
        internal async void DoHttp(string id, string method, string url, string? headersJson, string? body)
        {
            try
            {
                var uri = new Uri(url);
                // new Uri throws for relative strings, and that exception lands in the same catch
                // as other schemes.
                if (uri.Scheme != "https" && uri.Scheme != "http") throw new Exception("آدرس باید با http یا https شروع شود.");
                using var req = new HttpRequestMessage(new HttpMethod((method ?? "GET").ToUpperInvariant()), uri);
                // A body is attached for every method except GET, always as UTF-8
                // application/json, so content headers exist only in that case.
                if (!string.IsNullOrEmpty(body) && req.Method != HttpMethod.Get)
                    req.Content = new StringContent(body, Encoding.UTF8, "application/json");
                if (!string.IsNullOrEmpty(headersJson))
                {
                    try
                    {
                        using var doc = JsonDocument.Parse(headersJson);
                        // headersJson must be a flat object of string values; a non-string value
                        // makes GetString throw, the catch skips the remaining headers, and the
                        // request is still sent.
                        foreach (var p in doc.RootElement.EnumerateObject())
                        {
                            var v = p.Value.GetString() ?? "";
                            // Headers that the request header collection refuses, such as
                            // Content-Type, are tried on the content headers instead, and are
                            // dropped when there is no content.
                            if (!req.Headers.TryAddWithoutValidation(p.Name, v))
                                req.Content?.Headers.TryAddWithoutValidation(p.Name, v);
                        }
                    }
                    catch { }
                }
                // Bound by the shared client's 40-second timeout; a timeout arrives as an
                // exception and is reported with ok false.
                using var resp = await _http.SendAsync(req);
                var text = await resp.Content.ReadAsStringAsync();
                JsHttp(id, true, (int)resp.StatusCode, text);
            }
            catch (Exception ex) { JsHttp(id, false, 0, ex.Message); }
        }

        /// <summary>
        /// ComVisible with an AutoDual class interface lets AddHostObjectToScript expose these
        /// public methods to page script under their declared names.
        /// </summary>
        [ClassInterface(ClassInterfaceType.AutoDual)]
        [ComVisible(true)]
        public class Bridge
        {
            private readonly MainForm _f;
            private readonly string _dir;
            public Bridge(MainForm f, string dir) { _f = f; _dir = dir; }

            /// <summary>
            /// Errors become an empty string instead of reaching the page as script exceptions.
            /// </summary>
            public string hwid() { try { return HwId.Get(); } catch { return ""; } }
            public string hwsrc() { try { return HwId.Sources(); } catch { return ""; } }
            public bool isDesktop() { return true; }
            public bool hasVoice() { return false; }
            public void toast(string msg) { _f.Toast(msg); }

            /// <summary>
            /// Returns as soon as DoHttp reaches its first await, so the page must match the later
            /// window.__http callback by the id it passed.
            /// </summary>
            public void httpStart(string id, string method, string url, string headers, string body)
            {
                _f.DoHttp(id, method, url, headers, body);
            }

            // ذخیره فایل: share=false → پوشه Documents\Hesabdar ، share=true → دیالوگ ذخیره
            public string saveFile(string name, string mime, string base64, bool share)
            {
                try
                {
                    // Invalid base64 throws here; the catch shows a toast and returns an empty
                    // string.
                    var bytes = Convert.FromBase64String(base64);
                    string path;
                    if (share)
                    {
                        string? chosen = null;
                        // Invoke waits for the dialog to close, so the chosen path is known before
                        // continuing; a cancelled dialog returns an empty string with no toast.
                        _f.Invoke(new Action(() => {
                            using var dlg = new SaveFileDialog { FileName = name, Filter = FilterFor(name), InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) };
                            if (dlg.ShowDialog(_f) == DialogResult.OK) chosen = dlg.FileName;
                        }));
                        if (chosen == null) return "";
                        path = chosen;
                    }
                    else
                    {
                        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Hesabdar");
                        Directory.CreateDirectory(folder);
                        // The name is combined as given, and File.WriteAllBytes overwrites any
                        // existing file with that name in the folder.
                        path = Path.Combine(folder, name);
                    }
                    File.WriteAllBytes(path, bytes);
                    // Only saves to the fixed folder report where the file went; a dialog save
                    // just returns the path.
                    if (!share) _f.BeginInvoke(new Action(() => _f.Toast("ذخیره شد:\n" + path)));
                    return path;
                }
                catch (Exception ex) { _f.Toast("ذخیره ناموفق: " + ex.Message); return ""; }
            }

            /// <summary>
            /// Maps the suggested name's extension, compared case-insensitively, to one dialog
            /// filter; .jpeg shares the *.jpg filter, and unknown or missing extensions get the
            /// all-files filter.
            /// </summary>
            private static string FilterFor(string name)
            {
                var ext = Path.GetExtension(name).ToLowerInvariant();
                return ext switch
                {
                    ".jpg" or ".jpeg" => "تصویر JPEG|*.jpg",
                    ".png" => "تصویر PNG|*.png",
                    ".json" => "فایل پشتیبان|*.json",
                    ".csv" => "فایل CSV|*.csv",
                    ".hsb" => "فایل لایسنس|*.hsb",
                    _ => "همهٔ فایل‌ها|*.*"
                };
            }
        }
    }
}
