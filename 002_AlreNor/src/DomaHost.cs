/*
 * Runs the program in one of two modes chosen by the command line. Without arguments it opens a
 * single HostForm window guarded by a named mutex and makes sure the logon entry points at this
 * executable. With --check or --check-now it opens no window: it reads a bills snapshot from the
 * Data folder and, when any are due soon or overdue, shows a tray balloon. At logon, --check runs
 * at most once per day and stays silent while the window is already open. OpenLegacy and External
 * start outside programs, namely Edge and the shell handler for web and mail links.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace AlreNor
{
    static class DomaHost
    {
        public const string Host = "doma.example";
        public const string WindowMutex = "AlreNor.Window";

        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr h,int c);

        /// <summary>
        /// Data folder under LocalPaths.Root that holds the reminder snapshot, the daily marker and
        /// the autostart marker.
        /// </summary>
        public static string Data { get { return Path.Combine(LocalPaths.Root,"Data"); } }
        public static string Exe { get { return Application.ExecutablePath; } }

        [STAThread]
        static int Main(string[] args)
        {
            // Reminder mode is checked before the mutex is taken, so a logon check never counts as
            // the open window. Any exception, such as a missing JSON key, becomes exit code 1.
            if(args.Contains("--check")||args.Contains("--check-now")){
                try{return Reminder(args.Contains("--check-now"));}catch{return 1;}
            }
            bool first;
            // Whoever creates the mutex owns the window. A later instance brings the earlier
            // window to the front and exits with 0.
            using(var mutex=new Mutex(true,WindowMutex,out first)){
                if(!first){
                    foreach(var p in Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName)){
                        if(p.Id!=Process.GetCurrentProcess().Id && p.MainWindowHandle!=IntPtr.Zero){
                            // Command 9 restores a minimized window before it is brought to the
                            // foreground.
                            ShowWindow(p.MainWindowHandle,9);SetForegroundWindow(p.MainWindowHandle);
                        }
                    }
                    return 0;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                try{
                    string r=RunValue();
                    // On the first run the entry is added and a marker is written, so this happens
                    // only once. Later runs rewrite the entry only when it exists but names
                    // another executable path, for example after the program was moved. A removed
                    // entry therefore stays removed. Errors are ignored so the window still opens.
                    if(!File.Exists(Path.Combine(Data,"autostart-set.txt"))){
                        SetAutostart(true);
                        LocalPaths.Atomic(Path.Combine(Data,"autostart-set.txt"),Encoding.UTF8.GetBytes("1"));
                    }else if(r!=null && r.IndexOf(Exe,StringComparison.OrdinalIgnoreCase)<0)
                        SetAutostart(true);
                }catch{}
                Application.Run(new HostForm());
            }
            return 0;
        }
        static string RunValue(){
            using(var k=Registry.CurrentUser.OpenSubKey(LocalPaths.RunKey))
                return k==null?null:k.GetValue(LocalPaths.RunName) as string;
        }
        public static bool Autostart(){
            string r=RunValue();
            return r!=null && r.IndexOf(Exe,StringComparison.OrdinalIgnoreCase)>=0;
        }
        public static void SetAutostart(bool on){
            if(on)LocalPaths.SetAutostart(Exe);else LocalPaths.RemoveAutostart(null);
        }
        static string When(int d){
            if(d==0)return "денес";if(d==1)return "утре";if(d<0)return "доцни "+Math.Abs(d)+(Math.Abs(d)==1?" ден":" дена");return "за "+d+(d==1?" ден":" дена");
        }
        static int Reminder(bool now){
            try{Process.GetCurrentProcess().PriorityClass=ProcessPriorityClass.Idle;}catch{}
            // At logon the check waits 5 minutes at idle priority, and it ends quietly if the
            // window mutex already exists. --check-now skips both steps.
            if(!now)Thread.Sleep(TimeSpan.FromMinutes(5));
            Mutex openCheck;
            if(!now && Mutex.TryOpenExisting(WindowMutex,out openCheck)){openCheck.Dispose();return 0;}
            string snap=Path.Combine(Data,"reminders.json");
            string mark=Path.Combine(Data,"last-reminder.txt");
            string today=DateTime.Today.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture);
            if(!File.Exists(snap))return 0;
            // The marker holds the date of the last notice in yyyy-MM-dd form. A scheduled check
            // that finds today's date shows nothing, while --check-now always goes ahead.
            if(!now&&File.Exists(mark)&&File.ReadAllText(mark).Trim()==today)return 0;
            var json=new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(snap,Encoding.UTF8));
            var lines=new List<Tuple<int,string>>();
            // The snapshot must have an "items" array whose objects carry "due" as yyyy-MM-dd,
            // "days" as the warning window and "t" as the title. Entries with a bad date are
            // skipped.
            var items=json["items"] as ArrayList;if(items==null)return 0;
            foreach(var raw in items){
                var item = raw as Dictionary<string,object>; if(item==null)continue;
                DateTime due;
                if(!DateTime.TryParseExact(Convert.ToString(item["due"]),"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out due))continue;
                // Days from today to the due date, negative when overdue. A bill due the day after
                // tomorrow gives 2, one due yesterday gives -1.
                int distance=(int)(due-DateTime.Today).TotalDays;
                // The window is clamped to 0..30. An overdue bill has a negative distance, so it
                // always qualifies. With days 3, a bill 2 days away is listed and one 5 days away
                // is not.
                int days=Math.Max(0,Math.Min(30,Convert.ToInt32(item["days"])));
                if(distance<=days) lines.Add(Tuple.Create(distance,Convert.ToString(item["t"])));
            }
            if(lines.Count==0)return 0;
            // Ascending order puts the most overdue bills first, then those due soonest.
            lines.Sort((a,b)=>a.Item1.CompareTo(b.Item1));
            // Only the first three bills are shown, with titles over 40 characters cut and given
            // an ellipsis. With five bills, two lines follow and a final line counts the remaining
            // 2.
            string body=string.Join("\n",lines.Take(3).Select(x=>"• "+(x.Item2.Length>40?x.Item2.Substring(0,40)+"…":x.Item2)+" — "+When(x.Item1)))+(lines.Count>3?"\n и уште "+(lines.Count-3)+"…":"");
            string hdr=lines.Count==1?"Дома: 1 сметка за плаќање":"Дома: "+lines.Count+" сметки за плаќање";
            // Update the marker before showing the UI, so a user
            // dismissing/restarting the reminder immediately cannot get a second copy.
            LocalPaths.Atomic(mark,Encoding.UTF8.GetBytes(today));
            Application.EnableVisualStyles();
            using(var icon=new NotifyIcon{Icon=Icon.ExtractAssociatedIcon(Exe),Text="Дома — домашни сметки",Visible=true}){
                // Clicking the balloon or the icon starts the program normally, without arguments,
                // and ends this reminder's message loop.
                EventHandler open=delegate{try{Process.Start(new ProcessStartInfo(Exe){UseShellExecute=true});}catch{}Application.Exit();};
                icon.BalloonTipClicked+=open;icon.Click+=open;
                icon.ShowBalloonTip(20000,hdr,body,ToolTipIcon.None);
                // The message loop runs without a form and ends after 300000 ms, 5 minutes, if
                // nobody clicks.
                var timer=new System.Windows.Forms.Timer{Interval=300000};
                timer.Tick+=delegate{Application.Exit();};timer.Start();
                Application.Run();
                icon.Visible=false;
            }
            return 0;
        }
        /// <summary>
        /// Prefers the legacy desktop page and falls back to the App copy. Edge's --app mode opens
        /// it as a file URI in its own window.
        /// </summary>
        public static void OpenLegacy(){
            string p=LocalPaths.Legacy;
            if(!File.Exists(p)) p=Path.Combine(LocalPaths.Root,"App","Doma-Smetki.html");
            if(!File.Exists(p)){MessageBox.Show("Не е пронајдена претходна верзија на овој компјутер.","Дома — домашни сметки");return;}
            string edge=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),"Microsoft","Edge","Application","msedge.exe");
            if(!File.Exists(edge)) edge=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"Microsoft","Edge","Application","msedge.exe");
            Process.Start(new ProcessStartInfo(edge,"--app=\""+new Uri(p).AbsoluteUri+"\"") {UseShellExecute=true});
        }
        /// <summary>
        /// Only absolute http, https and mailto addresses are handed to the shell. Any other scheme
        /// or an unparsable string is ignored without notice.
        /// </summary>
        public static void External(string uri){
            Uri u;if(!Uri.TryCreate(uri,UriKind.Absolute,out u))return;
            if(u.Scheme==Uri.UriSchemeHttps||u.Scheme==Uri.UriSchemeHttp||u.Scheme==Uri.UriSchemeMailto){
                try{Process.Start(new ProcessStartInfo(u.AbsoluteUri) {UseShellExecute=true});}catch{}
            }
        }
    }
}
