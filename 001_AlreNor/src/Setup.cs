/*
 * Installs, updates and removes a per-user desktop program under the local application data
 * folder, and includes a self-test of those steps. Main first checks the embedded payload against
 * an embedded SHA-256 manifest, then either shows SetupForm, runs the uninstall path, or stops
 * after that check. Install stops running copies and writes the payload through LocalPaths.Atomic.
 * It then records the chosen page location in Data\launch-target.txt, sets or clears a Run-key
 * autostart, creates shell links through the COM interfaces in Shortcuts, and registers an
 * Uninstall key. Uninstall removes the program parts but leaves Data and Backup, then starts an
 * extracted cleanup executable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace AlreNor
{
    /// <summary>
    /// Path constants and file-system and registry helpers shared by install, uninstall and the
    /// self-test.
    /// </summary>
    public static class LocalPaths
    {
        /// <summary>
        /// Per-user base folder: App holds program files, Data holds the launch pointer and the
        /// autostart flag, and Backup holds copies of replaced legacy pages.
        /// </summary>
        public static string Root { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evritec", "Doma"); } }
        /// <summary>
        /// Older desktop-folder copy of the page; when this file exists, installs keep updating it
        /// in place instead of moving the user to the App copy.
        /// </summary>
        public static string Legacy { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "PELNELIN Domasni Smetki", "Doma-Smetki.html"); } }
        public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        public const string RunName = "AlreNor";
        /// <summary>
        /// Every name here is a Payload key plus Uninstall.exe, relative to App; removal deletes
        /// only these, so any other file a user puts in App survives.
        /// </summary>
        public static readonly string[] AppFiles = new[] {"Doma.exe","Doma-Smetki.html","Doma.ico","Upatstvo.txt","Uninstall.exe","Microsoft.Web.WebView2.Core.dll","Microsoft.Web.WebView2.WinForms.dll","x64\\WebView2Loader.dll","x86\\WebView2Loader.dll","arm64\\WebView2Loader.dll"};
        /// <summary>
        /// Compares after full-path normalization and removal of one trailing separator, ignoring
        /// case, so "C:\A\" and "c:\a" count as the same; relative inputs resolve against the
        /// current directory.
        /// </summary>
        public static bool Same(string a, string b) { return string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Decides where the page lives. A saved pointer wins, but it must equal
        /// App\Doma-Smetki.html or the legacy path, or this throws before anything is written. With
        /// no pointer, an existing legacy file is chosen, else the App path; e.g. a first install
        /// with no desktop copy returns Root\App\Doma-Smetki.html.
        /// </summary>
        public static string Target(string root, string legacy)
        {
            string target = Path.Combine(root, "App", "Doma-Smetki.html"), pointer = Path.Combine(root, "Data", "launch-target.txt");
            if (File.Exists(pointer))
            {
                string saved = File.ReadAllText(pointer, Encoding.UTF8).Trim();
                if (!Same(saved, target) && !Same(saved, legacy)) throw new InvalidDataException("Непозната патека за програмата. Постојните податоци не се променети.");
                // Returns the normalized form of the trimmed pointer text, so callers get an
                // absolute path even if the file held relative segments.
                return Path.GetFullPath(saved);
            }
            return File.Exists(legacy) ? Path.GetFullPath(legacy) : target;
        }
        /// <summary>
        /// Writes to a uniquely named sibling file first, then swaps it in with File.Replace when
        /// the target exists or File.Move when it does not, so the final name never holds a
        /// half-written file. The sibling sits in the same folder, so the swap stays on one volume;
        /// the finally removes it only if the swap failed.
        /// </summary>
        public static void Atomic(string file, byte[] bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            string next = file + ".new-" + Guid.NewGuid().ToString("N");
            File.WriteAllBytes(next, bytes);
            try { if (File.Exists(file)) File.Replace(next, file, null); else File.Move(next, file); }
            finally { if (File.Exists(next)) File.Delete(next); }
        }
        /// <summary>
        /// Opens the per-user Run key for writing; a missing key means there is nothing to remove.
        /// </summary>
        public static void RemoveAutostart(string launcher)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, true))
            {
                if (key == null) return;
                string value = key.GetValue(RunName) as string;
                // With a null launcher any AlreNor Run value is removed; otherwise only one that
                // mentions this launcher, so a value pointing at another install is kept.
                if (value != null && (launcher == null || value.IndexOf(launcher, StringComparison.OrdinalIgnoreCase) >= 0)) key.DeleteValue(RunName, false);
            }
        }
        /// <summary>
        /// Creates the Run key if absent and overwrites any existing value of this name; the
        /// launcher path is quoted so spaces survive, and --check is passed to it at logon.
        /// </summary>
        public static void SetAutostart(string launcher)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey)) key.SetValue(RunName, "\"" + launcher + "\" --check");
        }
        /// <summary>
        /// Stops only processes named Doma whose main module lies inside the given folder; the
        /// appended separator keeps "App" from matching "App2". A windowed process gets 8 seconds
        /// to close, then is killed with a further 5-second wait. Any exception, such as denied
        /// access to MainModule, skips that process, and each Process is disposed.
        /// </summary>
        public static void StopRunning(string app)
        {
            string directory = Path.GetFullPath(app).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (Process p in Process.GetProcessesByName("Doma"))
            {
                try
                {
                    string module = p.MainModule.FileName;
                    if (!module.StartsWith(directory, StringComparison.OrdinalIgnoreCase)) continue;
                    if (p.MainWindowHandle != IntPtr.Zero) { p.CloseMainWindow(); if (p.WaitForExit(8000)) continue; }
                    p.Kill(); p.WaitForExit(5000);
                }
                catch { }
                finally { p.Dispose(); }
            }
        }
        /// <summary>
        /// Deletes only the AppFiles names, then removes the three loader subfolders and App itself
        /// only when they are empty, so a user file left in App keeps App in place; the self-test
        /// checks this with keep-me.txt.
        /// </summary>
        public static void RemoveAppFiles(string root)
        {
            string app = Path.Combine(Path.GetFullPath(root), "App");
            foreach (string file in AppFiles)
            {
                string path = Path.GetFullPath(Path.Combine(app, file));
                // Throws before deleting if an entry resolves outside App, so a list entry with
                // ".." segments cannot reach other folders.
                if (!path.StartsWith(app + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Невалидна патека.");
                if (File.Exists(path)) File.Delete(path);
            }
            foreach (string dir in new[] { "x64", "x86", "arm64" })
            {
                string child = Path.Combine(app, dir);
                if (Directory.Exists(child) && Directory.GetFileSystemEntries(child).Length == 0) Directory.Delete(child, false);
            }
            if (Directory.Exists(app) && Directory.GetFileSystemEntries(app).Length == 0) Directory.Delete(app, false);
        }
    }

    /// <summary>
    /// Creating this class with new makes the runtime instantiate the COM class with this id, which
    /// is then cast to the interfaces below.
    /// </summary>
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")] class ShellLinkObject { }
    /// <summary>
    /// Declared as an IUnknown-based interface, so the runtime calls members by vtable slot in
    /// declaration order; reordering, inserting or removing a member shifts every call after it.
    /// </summary>
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int chars, IntPtr data, uint flags);
        void GetIDList(out IntPtr list); void SetIDList(IntPtr list);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int chars); void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int chars); void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int chars); void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short key); void SetHotkey(short key); void GetShowCmd(out int v); void SetShowCmd(int v);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int chars, out int index);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index); void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
        void Resolve(IntPtr owner, uint flags); void SetPath([MarshalAs(UnmanagedType.LPWStr)] string path);
    }
    public static class Shortcuts
    {
        /// <summary>
        /// Loads the link through IPersistFile and reads its target into a 32768-character buffer;
        /// the COM object is released in the finally even when Load throws.
        /// </summary>
        public static string ReadTarget(string path)
        {
            object obj = new ShellLinkObject();
            try { ((IPersistFile)obj).Load(path, 0); StringBuilder sb = new StringBuilder(32768); ((IShellLinkW)obj).GetPath(sb, sb.Capacity, IntPtr.Zero, 0); return sb.ToString(); }
            finally { Marshal.FinalReleaseComObject(obj); }
        }
        /// <summary>
        /// Creates the parent folder, sets target, empty arguments, the target's folder as working
        /// directory, icon index 0 and a description, then saves through IPersistFile.
        /// </summary>
        public static void Make(string path, string target, string icon)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            object obj = new ShellLinkObject();
            try { IShellLinkW link = (IShellLinkW)obj; link.SetPath(target); link.SetArguments(""); link.SetWorkingDirectory(Path.GetDirectoryName(target)); link.SetIconLocation(icon, 0); link.SetDescription("Дома — домашни сметки · Evritec Software Team"); ((IPersistFile)obj).Save(path, true); }
            finally { Marshal.FinalReleaseComObject(obj); }
        }
    }

    public static class InstallerEngine
    {
        /// <summary>
        /// Written as DisplayVersion in the Uninstall key and shown in the form title.
        /// </summary>
        public const string Version = "0.5.0";
        /// <summary>
        /// Maps each file name under App to the manifest resource that holds its bytes; names with
        /// a subfolder such as x64\ get that folder from Atomic's CreateDirectory.
        /// </summary>
        static readonly Dictionary<string,string> Payload = new Dictionary<string,string> {
            {"Doma.exe","DomaLauncher"},{"Doma-Smetki.html","DomaHtml"},{"Doma.ico","DomaIcon"},{"Upatstvo.txt","DomaGuide"},
            {"Microsoft.Web.WebView2.Core.dll","DomaWv2Core"},{"Microsoft.Web.WebView2.WinForms.dll","DomaWv2Forms"},
            {"x64\\WebView2Loader.dll","DomaWv2X64"},{"x86\\WebView2Loader.dll","DomaWv2X86"},{"arm64\\WebView2Loader.dll","DomaWv2Arm64"}};
        /// <summary>
        /// Reads a whole embedded resource into memory and throws InvalidDataException naming the
        /// resource when it is absent.
        /// </summary>
        public static byte[] Resource(string name)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (s == null) throw new InvalidDataException("Недостига дел од инсталаторот: " + name);
                using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
            }
        }
        /// <summary>
        /// Lowercase hex of the SHA-256 digest with no separators, 64 characters; manifest values
        /// must use this exact form because Verify compares strings.
        /// </summary>
        public static string Hash(byte[] b) { using (SHA256 h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(b)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Parses DomaHashes as name=hash lines, skipping blank ones. A line without exactly one
        /// '=' throws, and a repeated name throws from Dictionary.Add. Each of ten resources, the
        /// nine payload entries plus DomaCleanup, must then be listed and match; entries for other
        /// names are ignored.
        /// </summary>
        public static void Verify()
        {
            var manifest = new Dictionary<string,string>();
            string text = Encoding.UTF8.GetString(Resource("DomaHashes"));
            foreach (string line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] p = line.Split('='); if (p.Length != 2) throw new InvalidDataException("Невалиден манифест."); manifest.Add(p[0], p[1]);
            }
            foreach (string name in new[] { "DomaLauncher", "DomaHtml", "DomaIcon", "DomaGuide", "DomaCleanup", "DomaWv2Core", "DomaWv2Forms", "DomaWv2X64", "DomaWv2X86", "DomaWv2Arm64" })
                if (!manifest.ContainsKey(name) || Hash(Resource(name)) != manifest[name]) throw new InvalidDataException("Инсталаторот е оштетен. Преземете го повторно.");
        }
        /// <summary>
        /// Shared by Install and SelfTest; root and legacy are parameters so the test can point
        /// them at a temp folder. The order is check, resolve target, back up a differing legacy
        /// page, write the payload, overwrite the legacy page, record the pointer, and copy the
        /// running executable to Uninstall.exe. Returns the target.
        /// </summary>
        public static string InstallFiles(string root, string legacy)
        {
            Verify();
            root = Path.GetFullPath(root);
            string app = Path.Combine(root, "App"), data = Path.Combine(root, "Data"), target = LocalPaths.Target(root, legacy);
            Directory.CreateDirectory(app); Directory.CreateDirectory(data);
            // Target limits only a saved pointer; this repeats the check for its no-pointer branch
            // too.
            if (!LocalPaths.Same(target, Path.Combine(app, "Doma-Smetki.html")) && !LocalPaths.Same(target, legacy)) throw new InvalidDataException("Невалидна целна патека.");
            byte[] html = Resource("DomaHtml");
            // A backup is made only when the target is an existing legacy file whose bytes differ
            // from the new page, so reinstalling the same version adds no backup; a timestamp plus
            // a GUID keeps two runs in one second apart.
            if (LocalPaths.Same(target, legacy) && File.Exists(target))
            {
                byte[] old = File.ReadAllBytes(target);
                if (Hash(old) != Hash(html)) { string backups = Path.Combine(root, "Backup"); Directory.CreateDirectory(backups); File.WriteAllBytes(Path.Combine(backups, "legacy-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N") + ".html"), old); }
            }
            // The App copy of the page is written on every install, even when the legacy file is
            // the target.
            foreach (var item in Payload) LocalPaths.Atomic(Path.Combine(app, item.Key), Resource(item.Value));
            // If the legacy file was deleted while the pointer still names it, this recreates it;
            // the self-test checks this.
            if (LocalPaths.Same(target, legacy)) LocalPaths.Atomic(target, html);
            // The pointer is written after the files, so a failure earlier leaves any previous
            // pointer as it was.
            LocalPaths.Atomic(Path.Combine(data, "launch-target.txt"), Encoding.UTF8.GetBytes(target));
            string current = Assembly.GetExecutingAssembly().Location, uninstaller = Path.Combine(app, "Uninstall.exe");
            // When the installer is already running as App\Uninstall.exe, it skips copying itself
            // onto itself.
            if (!LocalPaths.Same(current, uninstaller)) LocalPaths.Atomic(uninstaller, File.ReadAllBytes(current));
            return target;
        }
        /// <summary>
        /// Install and Uninstall both use these two properties, so uninstall looks for the same
        /// link names that install created.
        /// </summary>
        public static string DesktopLink { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Doma - Domasni smetki.lnk"); } }
        public static string MenuDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "AlreNor"); } }
        public static bool WebView2Ready()
        {
            foreach (RegistryKey root in new[] { Registry.LocalMachine, Registry.CurrentUser })
            foreach (string sub in new[] { @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}", @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}" })
            using (RegistryKey key = root.OpenSubKey(sub)) { string version = key == null ? null : key.GetValue("pv") as string; if (!string.IsNullOrEmpty(version) && version != "0.0.0.0") return true; }
            return false;
        }
        /// <summary>
        /// Running copies are stopped first so their files can be replaced. With the reminder off,
        /// RemoveAutostart gets null and clears the Run value whatever path it names. The choice is
        /// also saved as "1" or "0" in autostart-set.txt. The Start menu link is always made, the
        /// desktop link only on request, and the Uninstall key points at App\Uninstall.exe with
        /// /uninstall.
        /// </summary>
        public static void Install(bool desktop, bool reminder)
        {
            string root = LocalPaths.Root;
            LocalPaths.StopRunning(Path.Combine(root, "App"));
            InstallFiles(root, LocalPaths.Legacy);
            string app = Path.Combine(root, "App"), exe = Path.Combine(app, "Doma.exe"), icon = Path.Combine(app, "Doma.ico");
            if (reminder) LocalPaths.SetAutostart(exe); else LocalPaths.RemoveAutostart(null);
            LocalPaths.Atomic(Path.Combine(root, "Data", "autostart-set.txt"), Encoding.UTF8.GetBytes(reminder ? "1" : "0"));
            Shortcuts.Make(Path.Combine(MenuDir, "Дома - домашни сметки.lnk"), exe, icon);
            if (desktop) Shortcuts.Make(DesktopLink, exe, icon);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\AlreNor"))
            {
                key.SetValue("DisplayName", "Дома — домашни сметки"); key.SetValue("DisplayVersion", Version); key.SetValue("Publisher", "Evritec Software Team");
                key.SetValue("InstallLocation", app); key.SetValue("DisplayIcon", icon); key.SetValue("UninstallString", "\"" + Path.Combine(app, "Uninstall.exe") + "\" /uninstall");
                key.SetValue("URLInfoAbout", "https://www.evritec.example"); key.SetValue("NoModify", 1, RegistryValueKind.DWord); key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }
        /// <summary>
        /// Only goes on after a Yes in the confirmation dialog. It removes the Run value and links
        /// only if they still name this install's Doma.exe, deletes the empty menu folder and the
        /// Uninstall key, deletes program files, then extracts DomaCleanup to the temp folder and
        /// starts it. Data and Backup are not touched here.
        /// </summary>
        public static void Uninstall()
        {
            if (MessageBox.Show("Да се отстрани програмата?\n\nЕвиденцијата, конфигурацијата и резервните копии ќе останат зачувани.", "Дома — отстранување", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            string root = LocalPaths.Root, app = Path.Combine(root, "App"), exe = Path.Combine(app, "Doma.exe");
            LocalPaths.StopRunning(app); LocalPaths.RemoveAutostart(exe);
            foreach (string link in new[] { DesktopLink, Path.Combine(MenuDir, "Дома - домашни сметки.lnk") })
                if (File.Exists(link) && LocalPaths.Same(Shortcuts.ReadTarget(link), exe)) File.Delete(link);
            if (Directory.Exists(MenuDir) && Directory.GetFileSystemEntries(MenuDir).Length == 0) Directory.Delete(MenuDir, false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\AlreNor", false);
            foreach (string file in LocalPaths.AppFiles)
            {
                // The running executable is skipped because it is in use; when run as
                // App\Uninstall.exe, that is this file.
                string path = Path.Combine(app, file); if (File.Exists(path) && !LocalPaths.Same(path, Assembly.GetExecutingAssembly().Location)) File.Delete(path);
            }
            string cleanup = Path.Combine(Path.GetTempPath(), "AlreNorCleanup-" + Guid.NewGuid().ToString("N") + ".exe");
            File.WriteAllBytes(cleanup, Resource("DomaCleanup"));
            // Passes this process id first and the quoted root second, so a root containing spaces
            // stays a single argument.
            ProcessStartInfo info = new ProcessStartInfo(cleanup, Process.GetCurrentProcess().Id + " \"" + root + "\"") { UseShellExecute = false, CreateNoWindow = true };
            Process.Start(info);
            MessageBox.Show("Програмата е отстранета.\nВашите податоци и резервни копии се зачувани.", "Дома", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        /// <summary>
        /// Runs install scenarios in a new folder that must lie under the temp folder and not yet
        /// exist. It uses the real embedded resources, so the payload check runs too, and it writes
        /// files and shell links but no registry values. Any failed check throws; success returns a
        /// summary with the folder path.
        /// </summary>
        public static string SelfTest(string testRoot)
        {
            testRoot = Path.GetFullPath(testRoot);
            if (!testRoot.StartsWith(Path.GetFullPath(Path.GetTempPath()), StringComparison.OrdinalIgnoreCase) || Directory.Exists(testRoot)) throw new InvalidOperationException("Тестот бара нова привремена папка.");
            Directory.CreateDirectory(testRoot);
            string fresh = Path.Combine(testRoot, "Fresh"), legacy = Path.Combine(testRoot, "Desktop", "PELNELIN Domasni Smetki", "Doma-Smetki.html");
            string target = InstallFiles(fresh, legacy);
            if (!LocalPaths.Same(target, Path.Combine(fresh, "App", "Doma-Smetki.html"))) throw new Exception("Fresh target failed");
            foreach (var item in Payload) if (Hash(File.ReadAllBytes(Path.Combine(fresh, "App", item.Key))) != Hash(Resource(item.Value))) throw new Exception("Payload file failed: " + item.Key);
            string data = Path.Combine(fresh, "Data", "records-sentinel.json"); File.WriteAllText(data, "keep-records");
            // A second install over the same root acts as an update; the sentinel file in Data
            // must keep its text.
            InstallFiles(fresh, legacy);
            if (File.ReadAllText(data) != "keep-records") throw new Exception("Update changed data");
            string legacyRoot = Path.Combine(testRoot, "LegacyInstall");
            Directory.CreateDirectory(Path.GetDirectoryName(legacy)); File.WriteAllText(legacy, "old-offline-html");
            // For this new root with an existing legacy file, Target picks the legacy path; the
            // file is overwritten with the new page and its old text lands in exactly one backup.
            string migration = InstallFiles(legacyRoot, legacy);
            if (!LocalPaths.Same(migration, legacy) || Hash(File.ReadAllBytes(legacy)) != Hash(Resource("DomaHtml"))) throw new Exception("Legacy target failed");
            string[] backups = Directory.GetFiles(Path.Combine(legacyRoot, "Backup")); if (backups.Length != 1 || File.ReadAllText(backups[0]) != "old-offline-html") throw new Exception("Legacy backup failed");
            // The pointer now names the legacy file, so deleting it and reinstalling must recreate
            // it.
            File.Delete(legacy); InstallFiles(legacyRoot, legacy); if (!File.Exists(legacy)) throw new Exception("Legacy restore failed");
            string shortcut = Path.Combine(testRoot, "Кратенка за проверка.lnk"), launcher = Path.Combine(fresh, "App", "Doma.exe");
            Shortcuts.Make(shortcut, launcher, Path.Combine(fresh, "App", "Doma.ico"));
            if (!LocalPaths.Same(Shortcuts.ReadTarget(shortcut), launcher)) throw new Exception("Shortcut target failed");
            string userFile = Path.Combine(fresh, "App", "keep-me.txt"); File.WriteAllText(userFile, "user-file");
            LocalPaths.RemoveAppFiles(fresh);
            if (!File.Exists(userFile) || File.ReadAllText(data) != "keep-records" || !File.Exists(legacy)) throw new Exception("Removal lost user data");
            if (Directory.Exists(Path.Combine(fresh, "App", "x64")) || File.Exists(Path.Combine(fresh, "App", "Microsoft.Web.WebView2.Core.dll"))) throw new Exception("Removal left program files");
            // A pointer naming neither allowed path must make Target throw InvalidDataException.
            string unsafeTarget = Path.Combine(legacyRoot, "Data", "launch-target.txt"); File.WriteAllText(unsafeTarget, Path.Combine(testRoot, "Unexpected.html"));
            bool rejected = false; try { LocalPaths.Target(legacyRoot, legacy); } catch (InvalidDataException) { rejected = true; }
            if (!rejected) throw new Exception("Unsafe target accepted");
            return "PASS: payload hashes; fresh install with WebView2 files; update preserves records; legacy origin and backup; missing legacy restoration; Unicode shortcut; uninstall preserves data and unrelated files; unsafe target rejected. Test: " + testRoot;
        }
    }

    internal static class SetupProgram
    {
        /// <summary>
        /// STAThread is needed by Windows Forms and the COM shell link objects. "/verify" only runs
        /// the payload check, "/uninstall" is what UninstallString passes, and any other arguments
        /// run the check and then show the form. Any exception is shown in a dialog and sets exit
        /// code 1.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            try {
                if (args.Length == 1 && args[0] == "/verify") InstallerEngine.Verify();
                else if (args.Length == 1 && args[0] == "/uninstall") InstallerEngine.Uninstall();
                else { InstallerEngine.Verify(); Application.Run(new SetupForm()); }
            } catch (Exception ex) { MessageBox.Show(ex.Message, "Дома — инсталација", MessageBoxButtons.OK, MessageBoxIcon.Error); Environment.ExitCode = 1; }
        }
    }

    /// <summary>
    /// Fixed-size dialog that collects three choices and passes two of them to Install.
    /// </summary>
    class SetupForm : Form
    {
        CheckBox desktop, launch, reminder; Button install; Label state;
        public SetupForm()
        {
            Text = "Дома — инсталација " + InstallerEngine.Version; ClientSize = new Size(570, 470); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(250, 247, 242); Font = new Font("Segoe UI", 10F); AutoScaleMode = AutoScaleMode.Dpi;
            using (MemoryStream stream = new MemoryStream(InstallerEngine.Resource("DomaIcon"))) Icon = (Icon)new Icon(stream).Clone();
            PictureBox logo = new PictureBox { Left = 28, Top = 28, Width = 60, Height = 60, SizeMode = PictureBoxSizeMode.Zoom, Image = Icon.ToBitmap() }; Controls.Add(logo);
            Add("Дома — домашни сметки", 106, 28, 430, 34, 19, true);
            Add("Бесплатна офлајн програма · Evritec Software Team 2026", 108, 67, 425, 25, 9, false);
            Add("Сметки, рокови, аларми, редовни и вонредни трошоци.\nБез регистрација и временско ограничување.", 28, 116, 515, 54, 10, false);
            Add("Папка: " + Path.Combine(LocalPaths.Root, "App"), 28, 181, 515, 38, 8, false);
            // An earlier install is detected by the legacy page or by the pointer file; this only
            // changes which message is chosen below, and a missing runtime takes precedence.
            bool existing = File.Exists(LocalPaths.Legacy) || File.Exists(Path.Combine(LocalPaths.Root, "Data", "launch-target.txt"));
            Add(!InstallerEngine.WebView2Ready() ? "Не е пронајден Microsoft Edge WebView2 Runtime. Програмата ќе понуди официјално преземање од Microsoft при првото отворање." : existing ? "Програмата сега се отвора во свој прозорец. Постојните записи од Edge пренесете ги еднаш со JSON копија — програмата ќе ве води." : "Програмата се отвора во свој прозорец. Податоците се чуваат локално; правете резервни копии преку програмата.", 28, 226, 515, 51, 9, false);
            desktop = new CheckBox { Left = 29, Top = 290, Width = 490, Text = "Кратенка на Desktop", Checked = true, AutoSize = false }; Controls.Add(desktop);
            reminder = new CheckBox { Left = 29, Top = 320, Width = 520, Height = 44, Text = "Потсетник при вклучување на компјутерот (5 минути подоцна, само ако има сметки за плаќање)", Checked = true, AutoSize = false }; Controls.Add(reminder);
            launch = new CheckBox { Left = 29, Top = 366, Width = 490, Text = "Отвори ја програмата по инсталацијата", Checked = true }; Controls.Add(launch);
            state = Add("", 28, 405, 300, 50, 9, false);
            install = new Button { Left = 369, Top = 410, Width = 173, Height = 36, Text = "Инсталирај", BackColor = Color.FromArgb(121, 84, 60), ForeColor = Color.White, FlatStyle = FlatStyle.Flat }; Controls.Add(install); install.Click += DoInstall; AcceptButton = install;
        }
        /// <summary>
        /// Creates a label with the shared text color and the given size and weight, adds it to the
        /// form, and returns it so the caller can keep one, as with state.
        /// </summary>
        Label Add(string text, int x, int y, int w, int h, float size, bool bold) { Label l = new Label { Text = text, Left = x, Top = y, Width = w, Height = h, ForeColor = Color.FromArgb(86, 66, 51), Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular) }; Controls.Add(l); return l; }
        /// <summary>
        /// Install runs on the UI thread, so the button is disabled against a second click and
        /// Refresh paints the status text before the blocking call. On success Doma.exe is
        /// optionally started through the shell and the form closes; on failure the button is
        /// enabled again for a retry.
        /// </summary>
        void DoInstall(object sender, EventArgs e)
        {
            install.Enabled = false;
            try { state.Text = "Се инсталира…"; Refresh(); InstallerEngine.Install(desktop.Checked, reminder.Checked); if (launch.Checked) { ProcessStartInfo info = new ProcessStartInfo(Path.Combine(LocalPaths.Root, "App", "Doma.exe")) { UseShellExecute = true }; Process.Start(info); } MessageBox.Show("Инсталацијата е завршена.", "Дома", MessageBoxButtons.OK, MessageBoxIcon.Information); Close(); }
            catch (Exception ex) { state.Text = "Инсталацијата не е завршена."; MessageBox.Show(ex.Message, "Дома", MessageBoxButtons.OK, MessageBoxIcon.Error); install.Enabled = true; }
        }
    }
}
