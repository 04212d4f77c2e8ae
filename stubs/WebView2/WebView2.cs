// Stand-in for the WebView2 runtime (Edge), which can't run off Windows: it draws no page and runs no JavaScript.
// It keeps what the program hands it and shows, as plain text, the address and the local file it maps to;
// HostObject, RequestPermission and RequestNewWindow play the page's side that the real runtime drives.
#nullable disable
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    /// <summary>
    /// EnsureCoreWebView2Async here sets CoreWebView2 before it returns, with no real
    /// initialization and no completion event, so CoreWebView2 can be used as soon as the call
    /// finishes. The real control finishes this step asynchronously.
    /// </summary>
    public class WebView2 : Control
    {
        private readonly Label _text = new Label { Dock = DockStyle.Fill, ForeColor = Color.White };
        private Uri _source;

        public WebView2() { Controls.Add(_text); }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = new CoreWebView2(environment);
            return Task.CompletedTask;
        }

        public Uri Source
        {
            get => _source;
            set
            {
                _source = value;
                string file = null;
                if (CoreWebView2 != null && CoreWebView2.Mappings.TryGetValue(value.Host, out var folder))
                    file = Path.Combine(folder, Uri.UnescapeDataString(value.AbsolutePath).TrimStart('/'));
                _text.Text = value + "\n" + (file != null && File.Exists(file) ? file : "فایلی برای این آدرس نیست");
            }
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera }
    public enum CoreWebView2PermissionState { Default, Allow }
    public enum CoreWebView2HostResourceAccessKind { Allow }

    public class CoreWebView2Environment
    {
        public string UserDataFolder { get; private set; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; } = true;
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2
    {
        internal CoreWebView2(CoreWebView2Environment environment) { Environment = environment; }

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public Dictionary<string, object> HostObjects { get; } = new Dictionary<string, object>();
        public List<string> DocumentCreatedScripts { get; } = new List<string>();
        public Dictionary<string, string> Mappings { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<string> ExecutedScripts { get; } = new List<string>();

        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        public void AddHostObjectToScript(string name, object rawObject) => HostObjects[name] = rawObject;

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            DocumentCreatedScripts.Add(javaScript);
            return Task.FromResult(DocumentCreatedScripts.Count.ToString());
        }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
            => Mappings[hostName] = folderPath;

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            ExecutedScripts.Add(javaScript);
            // The script is only recorded and never run, so every call gives the JSON text "null".
            // The real ExecuteScriptAsync gives the script's result serialized as JSON.
            return Task.FromResult("null");
        }

        // the page's side: chrome.webview.hostObjects.sync.NAME
        public object HostObject(string name) => HostObjects[name];

        public CoreWebView2PermissionState RequestPermission(CoreWebView2PermissionKind kind)
        {
            var e = new CoreWebView2PermissionRequestedEventArgs { PermissionKind = kind };
            PermissionRequested?.Invoke(this, e);
            return e.State;
        }

        public bool RequestNewWindow(string uri)
        {
            var e = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri };
            NewWindowRequested?.Invoke(this, e);
            return e.Handled;
        }
    }
}
