/*
 * Locates the program's per-user folders and files and manages its Windows startup entry, its
 * running processes and its shell shortcuts. Target decides which HTML page to launch: a marker
 * file under Data first, then the legacy desktop copy, then the App folder under Root. Atomic
 * writes whole files through a temporary sibling, and both Target's marker and the host's state
 * files rely on it. StopRunning is meant to run before RemoveAppFiles, which deletes only the
 * names in AppFiles and then prunes folders left empty. Shortcuts reads and writes .lnk files
 * through the shell link COM object and releases it in every case.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using Microsoft.Win32;

namespace AlreNor
{
    public static class LocalPaths
    {
        public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Name of the value under RunKey; the host reads it through these two names as well.
        /// </summary>
        public const string RunName = "AlreNor";
        /// <summary>
        /// Paths are relative to Root\App. RemoveAppFiles deletes exactly these names, so a file
        /// added to the install but not to this list is left behind. The WebView2 loader is kept
        /// once per architecture folder.
        /// </summary>
        public static readonly string[] AppFiles = new string[] {
            "Doma.exe", "Doma-Smetki.html", "Doma.ico", "Upatstvo.txt",
            "Uninstall.exe", "Microsoft.Web.WebView2.Core.dll",
            "Microsoft.Web.WebView2.WinForms.dll",
            @"x64\WebView2Loader.dll", @"x86\WebView2Loader.dll",
            @"arm64\WebView2Loader.dll"
        };

        public static string Root
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Evritec", "Doma");
            }
        }
        public static string Legacy
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    "PELNELIN Domasni Smetki", "Doma-Smetki.html");
            }
        }
        /// <summary>
        /// Both sides are made absolute and lose a trailing backslash, so "C:\A\" and "c:\a"
        /// compare equal. GetFullPath throws on a malformed path, and that exception reaches the
        /// caller.
        /// </summary>
        public static bool Same(string a, string b)
        {
            string x = Path.GetFullPath(a).TrimEnd('\\');
            string y = Path.GetFullPath(b).TrimEnd('\\');
            return String.Equals(x, y, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// The marker is honoured only when it names the new App location or the legacy file. Any
        /// other value throws before anything is changed. Without a marker, an existing legacy file
        /// wins over the App copy, and the App path is returned even if it does not exist yet.
        /// </summary>
        public static string Target(string root, string legacy)
        {
            string next = Path.Combine(root, "App", "Doma-Smetki.html");
            string marker = Path.Combine(root, "Data", "launch-target.txt");
            if (File.Exists(marker))
            {
                string value = File.ReadAllText(marker, Encoding.UTF8).Trim();
                if (!Same(value, next) && !Same(value, legacy))
                    throw new InvalidDataException("Непозната патека за програмата. Постојните податоци не се променети.");
                return Path.GetFullPath(value);
            }
            if (File.Exists(legacy)) return Path.GetFullPath(legacy);
            return next;
        }
        /// <summary>
        /// The bytes go to a uniquely named temporary file in the same folder first, so readers see
        /// either the old content or the full new content. Replace swaps it in when the target
        /// exists, otherwise Move renames it. The finally block removes the temporary file only if
        /// the swap failed and left it behind.
        /// </summary>
        public static void Atomic(string file, byte[] bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            string next = file + ".new-" + Guid.NewGuid().ToString("N");
            File.WriteAllBytes(next, bytes);
            try
            {
                if (File.Exists(file)) File.Replace(next, file, null);
                else File.Move(next, file);
            }
            finally
            {
                if (File.Exists(next)) File.Delete(next);
            }
        }
        /// <summary>
        /// With a null launcher any AlreNor entry is removed. Otherwise the entry is removed only
        /// when its command line contains that launcher path, so an entry pointing at another copy
        /// is kept. A missing key or value does nothing.
        /// </summary>
        public static void RemoveAutostart(string launcher)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RunKey, true))
            {
                if (key == null) return;
                string current = key.GetValue(RunName) as string;
                if (current != null && (launcher == null || current.IndexOf(launcher,
                    StringComparison.OrdinalIgnoreCase) >= 0))
                    key.DeleteValue(RunName, false);
            }
        }
        /// <summary>
        /// The path is quoted because it may contain spaces. The --check argument makes the logon
        /// start run the reminder instead of opening the window.
        /// </summary>
        public static void SetAutostart(string launcher)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
                key.SetValue(RunName, "\"" + launcher + "\" --check");
        }
        public static void StopRunning(string app)
        {
            // A trailing separator is added so a sibling folder such as "App2" does not match the
            // prefix check for "App".
            app = Path.GetFullPath(app).TrimEnd(Path.DirectorySeparatorChar) + "\\";
            foreach (var process in Process.GetProcessesByName("Doma"))
            {
                try
                {
                    string path = process.MainModule.FileName;
                    // Only Doma processes started from inside the given folder are stopped.
                    // Processes whose module path cannot be read throw here and are skipped by the
                    // empty catch.
                    if (!path.StartsWith(app, StringComparison.OrdinalIgnoreCase)) continue;
                    // A process with a window first gets a close request and up to 8 seconds to
                    // exit on its own. It is killed only after that, or at once if it has no
                    // window.
                    if (process.MainWindowHandle != IntPtr.Zero)
                    {
                        process.CloseMainWindow();
                        if (process.WaitForExit(8000)) continue;
                    }
                    process.Kill();
                    process.WaitForExit(5000);
                }
                catch { }
                finally { process.Dispose(); }
            }
        }
        public static void RemoveAppFiles(string root)
        {
            string folder = Path.Combine(Path.GetFullPath(root), "App");
            foreach (string name in AppFiles)
            {
                string path = Path.GetFullPath(Path.Combine(folder, name));
                // Each resolved path must stay inside App, so an entry containing ".." throws
                // instead of deleting outside the folder.
                if (!path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Невалидна патека.");
                if (File.Exists(path)) File.Delete(path);
            }
            foreach (string arch in new [] { "x64", "x86", "arm64" })
            {
                string dir = Path.Combine(folder, arch);
                // The architecture folders, and then App itself, are deleted only when empty, so
                // any file not listed in AppFiles keeps its folder.
                if (Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length == 0)
                    Directory.Delete(dir, false);
            }
            if (Directory.Exists(folder) && Directory.GetFileSystemEntries(folder).Length == 0)
                Directory.Delete(folder, false);
        }
    }
    public static class Shortcuts
    {
        public static string ReadTarget(string path)
        {
            object obj = new ShellLinkObject();
            try
            {
                ((IPersistFile)obj).Load(path, 0);
                // The buffer holds 32768 characters, which is enough for long-path targets.
                var sb = new StringBuilder(32768);
                ((IShellLinkW)obj).GetPath(sb, sb.Capacity, IntPtr.Zero, 0);
                return sb.ToString();
            }
            finally { Marshal.FinalReleaseComObject(obj); }
        }
        public static void Make(string path, string target, string icon)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            object obj = new ShellLinkObject();
            try
            {
                var link = (IShellLinkW)obj;
                link.SetPath(target);
                link.SetArguments("");
                // The working directory is the target's own folder, so relative files open from
                // there when the shortcut runs.
                link.SetWorkingDirectory(Path.GetDirectoryName(target));
                link.SetIconLocation(icon, 0);
                link.SetDescription("Дома — домашни сметки · Evritec Software Team");
                ((IPersistFile)obj).Save(path, true);
            }
            finally { Marshal.FinalReleaseComObject(obj); }
        }
    }
}
