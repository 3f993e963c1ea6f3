/*
 * Stand-in for Microsoft Edge WebView2's Core assembly, for building and running Doma.exe where
 * WebView2 doesn't exist (Linux under Mono). It holds only the members HostForm calls. There is no
 * browser: the page's side comes from standard input, a line at a time, handled on the UI thread:
 * "navigate URL", "new-window URL", "download NAME TEXT", and any other line is a web message from
 * the page. Messages to the page go to standard output, a line each.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

[assembly: InternalsVisibleTo("Microsoft.Web.WebView2.WinForms")]

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception { }

    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// This stub's body is empty, whereas WebView2 uses this path to find WebView2Loader.dll.
        /// </summary>
        public static void SetLoaderDllFolderPath(string folderPath) { }
        /// <summary>
        /// Gives this assembly's version with a suffix, not the version of an installed WebView2
        /// runtime.
        /// </summary>
        public static string GetAvailableBrowserVersionString() { return typeof(CoreWebView2Environment).Assembly.GetName().Version + " (замена)"; }
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            // This stub only creates the user data folder and ignores browserExecutableFolder,
            // which WebView2 would run the browser from when one is given.
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// These settings are stored but change nothing in this stub.
        /// </summary>
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        readonly string message;
        internal CoreWebView2WebMessageReceivedEventArgs(string message) { this.message = message; }
        public string TryGetWebMessageAsString() { return message; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2Deferral : IDisposable
    {
        Action done;
        internal CoreWebView2Deferral(Action done) { this.done = done; }
        public void Complete() { Action d = done; done = null; if (d != null) d(); }
        public void Dispose() { Complete(); }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        internal CoreWebView2Deferral Deferral;
        internal Action Finish;
        public string ResultFilePath { get; set; }
        public bool Cancel { get; set; }
        public bool Handled { get; set; }
        public CoreWebView2Deferral GetDeferral() { return Deferral = new CoreWebView2Deferral(Finish); }
    }

    public class CoreWebView2
    {
        readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly List<string> scripts = new List<string>();
        readonly Action<string> show;
        SynchronizationContext ui;

        internal CoreWebView2(Action<string> show) { this.show = show; Settings = new CoreWebView2Settings(); }

        public CoreWebView2Settings Settings { get; private set; }
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;

        /// <summary>
        /// This stub ignores accessKind and lets every mapped folder be read, whereas WebView2
        /// applies Deny, Allow or DenyCors.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) { folders[hostName] = folderPath; }
        /// <summary>
        /// Scripts here are only counted for Navigate's text and never run, unlike WebView2, which
        /// runs them on each new document.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) { scripts.Add(javaScript); return Task.FromResult("script-" + scripts.Count); }
        /// <summary>
        /// Writes a line to standard output instead of delivering the message to a page.
        /// </summary>
        public void PostWebMessageAsString(string webMessageAsString) { Console.Out.WriteLine(webMessageAsString); Console.Out.Flush(); }

        /// <summary>
        /// Loads a mapped host's file and shows what it loaded; the first call also starts reading
        /// the page's side from standard input.
        /// </summary>
        public void Navigate(string uri)
        {
            if (ui == null) { ui = SynchronizationContext.Current ?? new SynchronizationContext(); new Thread(ReadPage) { IsBackground = true }.Start(); }
            var e = new CoreWebView2NavigationStartingEventArgs(uri);
            if (NavigationStarting != null) NavigationStarting(this, e);
            if (e.Cancel) return;
            Uri u; string folder;
            if (!System.Uri.TryCreate(uri, UriKind.Absolute, out u) || !folders.TryGetValue(u.Host, out folder)) { show("Нема содржина за " + uri); return; }
            string file = Path.Combine(folder, System.Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/'));
            show(File.Exists(file) ? "Вчитано: " + file + " (" + new FileInfo(file).Length + " бајти, " + scripts.Count + " вметнати скрипти)" : "Недостига: " + file);
        }

        void ReadPage()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null) { string l = line; ui.Post(delegate { FromPage(l); }, null); }
        }

        void FromPage(string line)
        {
            int space = line.IndexOf(' ');
            string verb = space < 0 ? line : line.Substring(0, space), rest = space < 0 ? "" : line.Substring(space + 1);
            if (verb == "navigate") Navigate(rest);
            else if (verb == "new-window") { if (NewWindowRequested != null) NewWindowRequested(this, new CoreWebView2NewWindowRequestedEventArgs(rest)); }
            else if (verb == "download") Download(rest);
            else if (WebMessageReceived != null) WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs(line));
        }

        void Download(string rest)
        {
            int space = rest.IndexOf(' ');
            string name = space < 0 ? rest : rest.Substring(0, space), text = space < 0 ? "" : rest.Substring(space + 1);
            var e = new CoreWebView2DownloadStartingEventArgs { ResultFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", name) };
            e.Finish = delegate { if (!e.Cancel) { Directory.CreateDirectory(Path.GetDirectoryName(e.ResultFilePath)); File.WriteAllText(e.ResultFilePath, text); show("Преземено: " + e.ResultFilePath); } };
            if (DownloadStarting != null) DownloadStarting(this, e);
            if (e.Deferral == null) e.Finish();
        }
    }
}
