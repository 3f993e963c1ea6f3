/*
 * Hosts the bills page in a WebView2 control and keeps the window's last size and position between
 * runs. The constructor restores the saved bounds, or falls back to a centred default size, and
 * saves the bounds again when the window closes. Browser setup waits until the form is shown,
 * because Start is awaited from the Shown handler. Start maps the program folder to a virtual
 * host, injects an embedded script, and wires the download, new-window, navigation and message
 * handlers before it navigates.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace AlreNor{
internal class HostForm:Form{
 readonly WebView2 web;
 /// <summary>
 /// The file holds X,Y,Width,Height and an optional ",max", for example "100,50,1200,800,max".
 /// </summary>
 static string Place{get{return Path.Combine(DomaHost.Data,"window.txt");}}
 public HostForm(){
  Text="Дома — домашни сметки";Icon=Icon.ExtractAssociatedIcon(DomaHost.Exe);BackColor=Color.FromArgb(250,247,242);
  StartPosition=FormStartPosition.CenterScreen;
  // The default size is capped at 1280x860 but kept 80 and 60 pixels inside the primary work area,
  // so a 1366x728 area gives 1280x668.
  var area=Screen.PrimaryScreen.WorkingArea;ClientSize=new Size(Math.Min(1280,area.Width-80),Math.Min(860,area.Height-60));MinimumSize=new Size(380,520);
  try{
   var p=File.ReadAllText(Place).Split(',');var r=new Rectangle(int.Parse(p[0]),int.Parse(p[1]),int.Parse(p[2]),int.Parse(p[3]));
   // Saved bounds are used only if they meet the minimum size and overlap some screen's work area.
   // A window saved on a detached monitor therefore opens centred, and any read or parse failure
   // also falls back to centring.
   if(r.Width>=MinimumSize.Width&&r.Height>=MinimumSize.Height&&Array.Exists(Screen.AllScreens,x=>x.WorkingArea.IntersectsWith(r))){StartPosition=FormStartPosition.Manual;Bounds=r;if(p.Length>4&&p[4]=="max")WindowState=FormWindowState.Maximized;}
  }catch{}
  FormClosing+=(s,e)=>{
   // When the window is maximized or minimized, RestoreBounds holds the normal rectangle, so the
   // next start restores that and maximizes only because of the ",max" flag.
   try{var bounds=WindowState==FormWindowState.Normal?Bounds:RestoreBounds;
    LocalPaths.Atomic(Place,Encoding.UTF8.GetBytes(bounds.X+","+bounds.Y+","+bounds.Width+","+bounds.Height+(WindowState==FormWindowState.Maximized?",max":"")));
   }catch{}
  };
  web=new WebView2{Dock=DockStyle.Fill,DefaultBackgroundColor=BackColor};Controls.Add(web);
  Shown+=async(s,e)=>await Start();
 }
 async Task Start(){
  try{
   string dir=Path.GetDirectoryName(DomaHost.Exe);
   if(!File.Exists(Path.Combine(dir,"Doma-Smetki.html")))throw new FileNotFoundException("Недостига Doma-Smetki.html. Инсталирајте ја програмата повторно; зачуваната евиденција останува.");
   string arch=RuntimeInformation.ProcessArchitecture==Architecture.Arm64?"arm64":(Environment.Is64BitProcess?"x64":"x86");
   // A loader DLL in the architecture subfolder is used when present; otherwise the default loader
   // lookup applies.
   if(File.Exists(Path.Combine(dir,arch,"WebView2Loader.dll")))CoreWebView2Environment.SetLoaderDllFolderPath(Path.Combine(dir,arch));
   // Probing the runtime first lets a missing runtime get an offer to open the download page
   // instead of the general error below.
   try{CoreWebView2Environment.GetAvailableBrowserVersionString();}catch(WebView2RuntimeNotFoundException){
    if(MessageBox.Show("За прозорецот на програмата е потребен Microsoft Edge WebView2 Runtime (бесплатен дел од Windows).\n\nДа се отвори официјалната страница на Microsoft за преземање?","Дома — домашни сметки",MessageBoxButtons.YesNo,MessageBoxIcon.Information)==DialogResult.Yes)DomaHost.External("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
    Close();return;
   }
   // Browser profile data goes under LocalPaths.Root, not beside the executable.
   var env=await CoreWebView2Environment.CreateAsync(null,Path.Combine(LocalPaths.Root,"WebView2"));
   await web.EnsureCoreWebView2Async(env);
   var core=web.CoreWebView2;
   core.Settings.AreDevToolsEnabled=false;core.Settings.IsStatusBarEnabled=false;core.Settings.IsPasswordAutosaveEnabled=false;core.Settings.IsGeneralAutofillEnabled=false;
   // Pages are served from the program folder through a virtual host, and Deny keeps other origins
   // from loading its files.
   core.SetVirtualHostNameToFolderMapping(DomaHost.Host,dir,CoreWebView2HostResourceAccessKind.Deny);
   string adapter;using(var rd=new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("DomaWindowsAdapter"),Encoding.UTF8))adapter=rd.ReadToEnd();
   await core.AddScriptToExecuteOnDocumentCreatedAsync(adapter);
   core.WebMessageReceived+=OnMessage;
   core.DownloadStarting+=(s,e)=>{
    // The deferral keeps the download pending while the save dialog runs on the UI thread after
    // this handler returns. Disposing it in finally completes it even if the dialog throws.
    var deferral=e.GetDeferral();
    BeginInvoke((Action)(()=>{
     try{
      string name=Path.GetFileName(e.ResultFilePath),ext=Path.GetExtension(name).TrimStart('.').ToLowerInvariant();
      // The file's own extension is listed first when it has one, for example "PDF (*.pdf)|*.pdf|"
      // before all files.
      using(var d=new SaveFileDialog{FileName=name,InitialDirectory=Environment.GetFolderPath(Environment.SpecialFolder.Personal),
       Filter=(ext.Length>0?ext.ToUpperInvariant()+" (*."+ext+")|*."+ext+"|":"")+"Сите датотеки (*.*)|*.*",OverwritePrompt=true,Title="Зачувај датотека"}){
       if(d.ShowDialog(this)==DialogResult.OK){e.ResultFilePath=d.FileName;e.Handled=true;}else{e.Cancel=true;}
      }
     }finally{deferral.Dispose();}
    }));
   };
   core.NewWindowRequested+=(s,e)=>{e.Handled=true;DomaHost.External(e.Uri);};
   // Only absolute http, https and mailto addresses for other hosts are cancelled and passed to
   // DomaHost.External; other schemes and the virtual host load in place.
   core.NavigationStarting+=(s,e)=>{Uri u;if(Uri.TryCreate(e.Uri,UriKind.Absolute,out u)&&(u.Scheme==Uri.UriSchemeHttp||u.Scheme==Uri.UriSchemeHttps||u.Scheme==Uri.UriSchemeMailto)&&u.Host!=DomaHost.Host){e.Cancel=true;DomaHost.External(e.Uri);}};
   core.Navigate("https://"+DomaHost.Host+"/Doma-Smetki.html");
  }catch(Exception ex){
   MessageBox.Show("Прозорецот на програмата не може да се стартува.\n\n"+ex.Message+"\n\nПотребен е Microsoft Edge WebView2 Runtime (вграден во Windows 10 и 11).","Дома — домашни сметки",MessageBoxButtons.OK,MessageBoxIcon.Warning);
   Close();
  }
 }
 void OnMessage(object s,CoreWebView2WebMessageReceivedEventArgs e){
  // A message that is not a string makes TryGetWebMessageAsString throw and is ignored.
  string m;try{m=e.TryGetWebMessageAsString();}catch{return;}if(m==null)return;
  try{
   if(m.StartsWith("sync:")){
    // Text of 2,000,000 characters or more is dropped without notice.
    string text=m.Substring(5);if(text.Length<2000000)LocalPaths.Atomic(Path.Combine(DomaHost.Data,"reminders.json"),Encoding.UTF8.GetBytes(text));
   }else if(m=="autostart:on"||m=="autostart:off"){
    DomaHost.SetAutostart(m=="autostart:on");
    // The reply reports the state read back after the change, not the requested one.
    web.CoreWebView2.PostWebMessageAsString(DomaHost.Autostart()?"autostart:on":"autostart:off");
   }else if(m=="autostart?"){
    web.CoreWebView2.PostWebMessageAsString(DomaHost.Autostart()?"autostart:on":"autostart:off");
   }else if(m=="legacy"){DomaHost.OpenLegacy();}
  }catch(Exception ex){MessageBox.Show(ex.Message,"Дома — домашни сметки",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
 }
}
}
