/*
 * Runs a WPF checklist desktop app that keeps recurring tasks in a Store, schedules and acts on
 * them through Engine, and can sync them to a service through Cloud. Run loads the window from
 * embedded XAML, wires handlers and starts a one-second timer that calls Check for due reminders
 * and, every fifteenth tick, Sync. Most user actions go through store.Change, then Render, then
 * Sync. Render rebuilds the sidebar, the list or calendar content and the details pane from the
 * current store, steered by the shared filter, calendarMode, selectedDate, visibleMonth and
 * selectedTask fields. Command-line switches can instead draw a seeded preview or the welcome
 * dialog to a PNG and exit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Automation;
using System.Text.RegularExpressions;
using Forms = System.Windows.Forms;
namespace Torlenor {
    /// <summary>
    /// One object owns the main window, the reminder alert, the tray icon and the current Store.
    /// Every handler and dialog closure captures this instance, so they all read and write the same
    /// fields.
    /// </summary>
    public class Desktop {
        /// <summary>
        /// alert is null whenever no reminder window is open, and Check reuses it while it stays
        /// open. store is replaced on login and logout, so code that awaits must keep its own
        /// reference to the store it started with, as Sync does.
        /// </summary>
        private Window window; private Window alert; private Application app; private Store store; private Cloud cloud; private Forms.NotifyIcon tray;
        /// <summary>
        /// exiting separates a real quit from a close that only hides to the tray. syncBusy blocks
        /// overlapping syncs and account changes. onboardingOpen pauses Check while the welcome
        /// dialog is modal. tick counts timer seconds for the 15-second sync cadence.
        /// </summary>
        private string folder; private string guestPath; private bool exiting; private bool syncBusy; private bool onboardingOpen; private int tick = 0;
        /// <summary>
        /// filter holds one of the view keys listed in WireViews. alertIds is the pipe-joined list
        /// of occurrence ids shown in the alert, so Check can tell whether that content is stale.
        /// player and soundTimer are the looping tone and the timer that ends it.
        /// </summary>
        private string filter = "today"; private string alertIds = ""; private SoundPlayer player; private DispatcherTimer soundTimer;
        /// <summary>
        /// selectedDate drives the week and day views and the details pane. visibleMonth is kept on
        /// the first day of a month and drives the month grid and the mini calendar.
        /// </summary>
        private DateTime selectedDate = DateTime.Today; private DateTime visibleMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        /// <summary>
        /// calendarMode is "month", "week" or "day". selectedTask holds an occurrence id; when it
        /// is empty or matches no occurrence, Details shows the selected day instead.
        /// </summary>
        private string calendarMode = "month"; private string selectedTask = "";
        /// <summary>
        /// Shared brushes. Paint parses the hex strings through BrushConverter.
        /// </summary>
        private static Brush Ink = new SolidColorBrush(Color.FromRgb(40,46,42)); private static readonly Brush Green = Paint("#3D6C54"),
            Muted = Paint("#647367"), Line = Paint("#E5EAE3"), Soft = Paint("#E8F0E7");
        /// <summary>
        /// RepeatKeys and RepeatNames are parallel arrays. The repeat combo box index in Edit
        /// indexes both, and Repeat falls back to the raw key when a rule holds a key that is not
        /// listed.
        /// </summary>
        private static string[] RepeatKeys = new[]{"once","daily","weekly","days","after","holiday"};
        private static string[] RepeatNames = new[]{"仅一次","每天","每周","每 N 天","完成后 N 天","节假日"};
        /// <summary>
        /// drawing stops Render from re-entering itself. contentScroll is the scroll viewer of the
        /// view on screen, and scrollKey names that view, so its offset can be stored in
        /// scrollOffsets and restored when the same view returns.
        /// </summary>
        private Mutex instanceLock; private bool drawing; private ScrollViewer contentScroll; private string scrollKey = "";
        private Dictionary<string, double> scrollOffsets = new Dictionary<string, double>();
        /// <summary>
        /// Looks up a named element from the loaded XAML and casts it. A name mapped to a different
        /// element type throws at the cast.
        /// </summary>
        private T Find<T>(string name) where T:FrameworkElement { return (T)window.FindName(name);}
        /// <summary>
        /// Base text factory with wrapping and a 10-pixel bottom margin. Label builds on it and
        /// clears the margin.
        /// </summary>
        private static TextBlock Text(string text,int size=14){return new TextBlock{Text=text,FontFamily=new FontFamily("Microsoft YaHei UI"),FontSize=size,Foreground=Ink,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,10)};}
        /// <summary>
        /// Runs action on Click. Callers that need an async handler pass an empty action and attach
        /// their own Click handler afterwards.
        /// </summary>
        private static Button Button(string label,Action action){var b=new Button{Content=label,Padding=new Thickness(14,9,14,9),Margin=new Thickness(0,4,8,4)};b.Click+=(s,e)=>action();return b;}
        /// <summary>
        /// Wraps the panel in a vertical scroller. The owner is set only while the main window is
        /// visible, so dialogs opened from the tray, or in render mode where the window is never
        /// shown, get no owner.
        /// </summary>
        private Window Dialog(string title,StackPanel panel,int width=520,int height=640){return new Window{Title=title,FontFamily=window.FontFamily,Width=width,Height=height,Owner=window.IsVisible?window:null,WindowStartupLocation=WindowStartupLocation.CenterOwner,Background=Brushes.White,Content=new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto}};}
        /// <summary>
        /// Adds a small caption plus a text box to panel and returns the box, so the caller can
        /// read its text on save.
        /// </summary>
        private TextBox Input(StackPanel panel,string label,string value){panel.Children.Add(Text(label,12));var t=new TextBox{Text=value,Padding=new Thickness(9),Margin=new Thickness(0,0,0,12)};panel.Children.Add(t);return t;}
        /// <summary>
        /// WPF windows and the WinForms tray icon both need a single-threaded apartment on the main
        /// thread.
        /// </summary>
        [STAThread]
        public static void Main(string[] args) {
            try { new Desktop().Run(args); } catch(Exception e) {
                // In render runs the error goes to standard error with exit code 1 instead of a
                // message box, so scripted renders never block on a dialog.
                if(args.Any(a=>a.StartsWith("--render"))) {Console.Error.WriteLine(e.Message);Environment.ExitCode=1;return;}
                MessageBox.Show(Cloud.Message(e.Message),"小催清单启动失败");
            }
        }
        /// <summary>
        /// Sets up the data folder, the single-instance lock, cloud, store and window, in that
        /// order, because the window handlers and Render read store and cloud. Afterwards it either
        /// writes a PNG and returns, or runs the message loop until exit.
        /// </summary>
        private void Run(string[] args) {
            // Forces TLS 1.2 for web requests made through the ServicePointManager-based stack.
            ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
            folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"TorlenorChecklist");
            // "--data-dir <path>" replaces the default folder. A trailing "--data-dir" with
            // nothing after it is ignored.
            int di=Array.IndexOf(args,"--data-dir");if(di>=0&&args.Length>di+1)folder=Path.GetFullPath(args[di+1]);
            // render is the index of "--render-welcome" when that flag is present, otherwise of
            // "--render". The argument after it is the output PNG path.
            var renderWelcome=Array.IndexOf(args,"--render-welcome")>=0;int render=Array.IndexOf(args,renderWelcome?"--render-welcome":"--render");
            // Render runs use a fresh temporary folder, so they do not read the real data, and
            // they skip the instance lock.
            if(render>=0) folder=Path.Combine(Path.GetTempPath(),"torlenor-render-"+Guid.NewGuid().ToString("N"));
            // The mutex name is the SHA-256 hex of the upper-cased folder path. Two instances on
            // the same folder collide even if the path differs only by letter case, while
            // instances using different --data-dir folders can run side by side.
            if(render<0) { bool owner; string id; using(var sha=SHA256.Create())id=BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(folder.ToUpperInvariant()))).Replace("-","");
                // A second instance releases its handle, points the user to the tray icon and
                // returns without building any UI.
                instanceLock=new Mutex(true,"Local\\TorlenorChecklist-"+id,out owner); if(!owner){instanceLock.Dispose();MessageBox.Show("小催清单已在运行，请双击系统托盘图标打开。","小催清单");return;}}
            guestPath=Path.Combine(folder,"guest.json");
            // A remembered session opens that account's file; otherwise guest.json is used. The
            // Application object is created before the XAML is loaded.
            cloud=new Cloud(folder); store=new Store(cloud.session==null?guestPath:cloud.AccountPath()); store.Change(d=>{}); app=new Application();
            // Every element that Find looks up comes from this embedded MainWindow.xaml.
            using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("MainWindow.xaml")) window=(Window)XamlReader.Load(stream);
            // Copying the window's resources to the application lets the separately created dialog
            // windows resolve the same styles.
            app.MainWindow=window; app.Resources=window.Resources;
            // OnLoad caching reads the whole image before the stream is disposed. Freeze lets one
            // frame serve both the brand image and the window icon.
            using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream("Brand.png")){var f=BitmapFrame.Create(s,BitmapCreateOptions.None,BitmapCacheOption.OnLoad);f.Freeze();
                Find<Image>("BrandIcon").Source=f;window.Icon=f;}
            // The welcome render only draws the Account dialog to the given path and shuts down
            // without running the message loop.
            if(render>=0) { if(renderWelcome){Account(true,args[render+1]);app.Shutdown();return;}
                // Fills the temporary store with sample tasks. An optional "--view" picks the
                // filter; "week" and "day" become the calendar filter with that mode.
                SeedPreview();int view=Array.IndexOf(args,"--view");if(view>=0&&args.Length>view+1){filter=args[view+1];if(filter=="week"){filter="calendar";calendarMode="week";}if(filter=="day"){filter="calendar";calendarMode="day";}}
                // Takes the root grid out of the never-shown window and lays it out at 1380×860,
                // giving it the window's resources, background and font so it renders the same as
                // on screen.
                Render();var host=(Grid)window.Content;window.Content=null;host.Resources=window.Resources;host.Background=window.Background;
                // RestoreScroll runs between the two layout passes so that, for example, the week
                // view opens at its default offset in the picture.
                TextElement.SetFontFamily(host,window.FontFamily);TextElement.SetFontSize(host,14.0);host.Measure(new Size(1380,860));host.Arrange(new Rect(0,0,1380,860));host.UpdateLayout();RestoreScroll();host.UpdateLayout();
                // At 96 DPI one layout unit is one pixel, so the PNG is exactly 1380×860.
                var bitmap=new RenderTargetBitmap(1380,860,96,96,PixelFormats.Pbgra32);bitmap.Render(host);var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using(var output=File.Create(args[render+1]))encoder.Save(output);app.Shutdown();return;
            }
            // Handlers are wired only for interactive runs; render runs returned above.
            WireViews();
            // While signed out the sync button opens the sign-in dialog instead of syncing.
            Find<Button>("SyncButton").Click+=async(s,e)=>{if(cloud.session==null)Account();else await Sync();};
            Find<Button>("AccountButton").Click+=(s,e)=>Account();
            Find<Button>("AddButton").Click+=(s,e)=>Edit(null);
            Find<Button>("ImportButton").Click+=(s,e)=>Import();
            // Exit sets exiting so the Closing handler lets the window close. Each keystroke in
            // the search box re-renders the current view.
            Find<Button>("ExitButton").Click+=(s,e)=>{exiting=true;window.Close();};Find<TextBox>("SearchBox").TextChanged+=(s,e)=>Render();
            // Export writes only the serialized store.data.state. A write failure is reported and
            // changes nothing.
            Find<Button>("ExportButton").Click+=(s,e)=>{var d=new Microsoft.Win32.SaveFileDialog{FileName="小催清单备份.json",Filter="JSON|*.json"};if(d.ShowDialog()==true)try{File.WriteAllText(d.FileName,Store.Json.Serialize(store.data.state));}catch(Exception ex){MessageBox.Show(ex.Message,"导出失败");}};
            // The tray icon is taken from the executable's own associated icon.
            tray=new Forms.NotifyIcon{Icon=System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location),Text="小催清单",Visible=true};
            tray.DoubleClick+=(s,e)=>{window.Show();window.Activate();};
            tray.ContextMenuStrip=new Forms.ContextMenuStrip();tray.ContextMenuStrip.Items.Add("打开小催清单",null,(s,e)=>{window.Show();window.Activate();});
            tray.ContextMenuStrip.Items.Add("退出",null,(s,e)=>{exiting=true;window.Close();});
            // Without exiting, closing only hides the window and reminders keep running. On a real
            // exit it stops the sound, closes the alert and disposes the tray icon.
            window.Closing+=(s,e)=>{if(!exiting){e.Cancel=true;window.Hide();}else{StopSound();if(alert!=null)alert.Close();tray.Dispose();}};
            var timer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(1)};
            // Check runs every second. On ticks 15, 30, 45 and so on, an empty store.Change pass,
            // a sync and a render follow. Errors land in the status label, so one failure does not
            // stop the timer.
            timer.Tick+=async(s,e)=>{try{Check();if(++tick%15==0){store.Change(d=>{});await Sync();Render();}}
                catch(Exception ex){Find<TextBlock>("StatusLabel").Text="提醒检查失败："+ex.Message;}};timer.Start();
            // On first show, either the welcome dialog opens (when Cloud asks for it) or an
            // initial sync starts.
            window.Loaded += async (s, e) => { if(cloud.NeedsWelcome){Account(true);}else await Sync(); };
            Render();
            app.Run(window);
            // Reached only after app.Run returns, when the message loop has ended. Render runs
            // never take the lock, so it is null then.
            if(instanceLock!=null){instanceLock.ReleaseMutex();instanceLock.Dispose();}
        }
        /// <summary>
        /// Snoozing needs a duration, so it goes through the chooser, which calls CommitAction
        /// itself. Every other action commits at once with 0 minutes.
        /// </summary>
        private void Act(string id,string action) { if(action=="snooze"){ChooseSnooze(id);return;} CommitAction(id,action,0); }
        /// <summary>
        /// Shared path for every task action: stop ringing, apply Engine.Act at the current time
        /// inside store.Change, then let Check refresh the alert, re-render and sync. A thrown
        /// change is shown in a message box.
        /// </summary>
        private void CommitAction(string id,string action,int minutes) {
            StopSound();
            try{store.Change(d=>Engine.Act(d,id,action,Engine.Now(),minutes));Check();Render();Sync();}
            catch(Exception e){MessageBox.Show(e.Message);}
        }
        private void ChooseSnooze(string id) {
            StopSound();var panel=new StackPanel{Margin=new Thickness(24)};
            panel.Children.Add(Text("稍后，再提醒我",23));panel.Children.Add(Text("只调整本次的下次提醒，之后按原间隔重复；时段外顺延。",13));
            var dialog=Dialog("推迟本次提醒",panel,420,520);
            // Labels are whole minutes below 60, otherwise hours by integer division, so 1440
            // reads "24 小时". Each button captures its own loop value.
            foreach(int minutes in new[]{15,30,60,120,240,1440}){panel.Children.Add(Button(minutes<60?minutes+" 分钟":(minutes/60)+" 小时",()=>{dialog.Close();CommitAction(id,"snooze",minutes);}));}
            var input=Input(panel,"自定义分钟数（1—10080，最多 7 天）","90");var error=Text("",12);panel.Children.Add(error);
            // The custom value must be an integer from 1 to 10080 (7 × 24 × 60). Anything else
            // keeps the dialog open with an error.
            panel.Children.Add(Button("确认推迟",()=>{int n;if(!int.TryParse(input.Text,out n)||n<1||n>10080){error.Text="请输入 1—10080 的整数分钟数";return;}dialog.Close();CommitAction(id,"snooze",n);}));
            dialog.ShowDialog();
        }
        private async Task Sync() {
            // Does nothing while a sync is already running or when signed out.
            if(syncBusy || cloud.session==null)return;
            syncBusy=true;cloud.status="正在同步…";Find<Button>("SyncButton").IsEnabled=false;Find<Button>("SyncButton").Content="同步中…";Find<TextBlock>("SyncLabel").Text=cloud.status;
            // snapshot pins the store being synced, so a login or logout that swaps store
            // mid-request cannot get the result written into the new store. before is the
            // serialized state that was sent and serves as the change detector.
            var snapshot=store;var before=Store.Json.Serialize(snapshot.data.state);
            // When the result is adopted, basis is a deep copy made by serializing and re-parsing
            // result.state, so later edits to state cannot reach it. When local edits raced the
            // request, basis is reset to the state as sent and the newer state waits for the next
            // sync.
            try { var result=await cloud.Sync(snapshot);
                // Take the server result only when nothing changed locally while the request was away.
                if(Store.Json.Serialize(snapshot.data.state)==before){snapshot.data.state=result.state;snapshot.data.basis=Store.Json.Deserialize<Document>(Store.Json.Serialize(result.state));Engine.Ensure(snapshot.data.state,Engine.Now());
                    cloud.status=result.conflicts.Count>0?"同步完成；冲突保留云端值，服务器已记录双方修改":"同步成功 · "+DateTime.Now.ToString("HH:mm:ss");}
                else{snapshot.data.basis=Store.Json.Deserialize<Document>(before);cloud.status="本机有新修改，将在下次同步合并";}
                // The store is saved on both branches. Once no occurrence is pending, an open
                // alert is closed.
                snapshot.Save(); if(alert!=null && !snapshot.data.state.instances.Any(o=>o.status=="pending"))alert.Close();
            } catch(Exception e){cloud.status="同步失败，本机修改保留："+Cloud.Message(e.Message);}
            finally{syncBusy=false;Render();}
        }
        /// <summary>
        /// Drives the reminder window. It computes the due occurrences, decides which of them
        /// should ring now, records that in delivered, rebuilds the alert and plays at most one
        /// tone.
        /// </summary>
        private void Check() {
            // No alerts appear while the welcome dialog is up.
            if(onboardingOpen) return;
            long now=Engine.Now();var due=Engine.Ready(store.data.state,now);
            // An occurrence rings again when it was never delivered, or when its stored delivery
            // time is earlier than the ring time Engine.RingAt gives for it now.
            var toNotify=due.Where(o=>{long at;var rule=store.data.state.rules.First(t=>t.id==o.ruleId);return!store.data.delivered.TryGetValue(o.id,out at)||at<Engine.RingAt(o,rule,now);}).ToList();
            // Once nothing is due, any open alert closes.
            if(due.Count==0){if(alert!=null)alert.Close();return;}
            string ids=String.Join("|",due.Select(o=>o.id));
            // If nothing new rings: with no alert open the window stays closed, which respects a
            // user's earlier close; with an alert showing the same ids it is left as is. An open
            // alert is rebuilt only when the due set changed.
            if(toNotify.Count==0){if(alert==null||ids==alertIds)return;}
            // Stores each newly rung occurrence's ring time, so the same ring is not repeated on
            // the next tick. The store is saved only when something rang.
            foreach(var o in toNotify)store.data.delivered[o.id]=Engine.RingAt(o,store.data.state.rules.First(t=>t.id==o.ruleId),now);if(toNotify.Count>0)store.Save();
            var panel=new StackPanel{Margin=new Thickness(24)};
            // Each due occurrence gets its title, optional detail, and buttons for done and
            // snooze, bound to that iteration's occurrence.
            foreach(var o in due){var r=store.data.state.rules.First(t=>t.id==o.ruleId);panel.Children.Add(Text(o.title,22));if(o.detail!="")panel.Children.Add(Text(o.detail,14));panel.Children.Add(Button("已完成",()=>Act(o.id,"done")));panel.Children.Add(Button("推迟…",()=>Act(o.id,"snooze")));}
            panel.Children.Add(Text("关闭窗口不代表完成；不操作也会按各任务间隔再次响铃。",12));
            // One topmost window is created on demand. Its Closed handler stops the sound and
            // clears alert and alertIds, so the next ring builds a fresh window.
            if(alert==null){alert=new Window{Title="小催清单 · 到点提醒",Width=460,MaxHeight=680,SizeToContent=SizeToContent.Height,Topmost=true,WindowStartupLocation=WindowStartupLocation.CenterScreen};alert.Closed+=(s,e)=>{StopSound();alert=null;alertIds="";};}
            alert.Content=new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};alertIds=ids;alert.Show();
            // Only the first newly ringing occurrence whose rule has sound enabled plays. A
            // rebuild caused only by a changed due set stays silent.
            var loud=toNotify.FirstOrDefault(o=>store.data.state.rules.First(r=>r.id==o.ruleId).sound);
            // A missing tone file is reported inside the alert rather than thrown to the timer.
            if(loud!=null){var r=store.data.state.rules.First(t=>t.id==loud.ruleId);try{Play(r.ringtone, r.ringSeconds);}catch(Exception ex){panel.Children.Add(Text(ex.Message,14));}}
        }
        /// <summary>
        /// Can be called at any time: it stops the stop-timer, then stops, disposes and clears the
        /// player.
        /// </summary>
        private void StopSound() { if(soundTimer!=null)soundTimer.Stop(); if(player!=null){player.Stop();player.Dispose();player=null;} }
        /// <summary>
        /// Loops tones\&lt;tone&gt;.wav from the application folder and stops it after the given
        /// seconds. Any earlier sound is stopped first, so at most one tone plays.
        /// </summary>
        private void Play(string tone,int seconds) {
            StopSound(); string file=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"tones",tone+".wav");
            if(!File.Exists(file))throw new Exception("铃声文件缺失，请解压完整 PC 安装包");
            // Load reads the file synchronously, so an unreadable file fails here.
            player=new SoundPlayer(file);player.Load();player.PlayLooping();
            // A new stop-timer is made each time; StopSound above stopped the previous one.
            soundTimer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(seconds)};
            soundTimer.Tick+=(s,e)=>StopSound();soundTimer.Start();
        }
        private void Import() {
            var d=new Microsoft.Win32.OpenFileDialog{Filter="JSON 任务备份或假期日历|*.json"};if(d.ShowDialog()!=true)return;
            // The file is first parsed as a plain dictionary to tell a holiday calendar from a
            // task backup. The confirmation text differs between signed-in and guest use.
            try { var text=File.ReadAllText(d.FileName); var all=Store.Json.Deserialize<Dictionary<string,object>>(text); if(MessageBox.Show(cloud.session==null?"将文件内容导入本机？已有同 ID 记录保留。":"将文件内容导入当前账号并上传同步？已有同 ID 任务保留。","导入",MessageBoxButton.YesNo)!=MessageBoxResult.Yes)return;
                // A file with a "holidays" key is a calendar. It is validated, then replaces any
                // calendar for the same year.
                if(all.ContainsKey("holidays")){var imported=Store.Json.Deserialize<Calendar>(text);Engine.ValidateCalendar(imported);store.Change(doc=>{doc.calendars.RemoveAll(c=>c.year==imported.year);doc.calendars.Add(imported);});}
                else{if(!all.ContainsKey("version")||Convert.ToInt32(all["version"])!=3||!all.ContainsKey("rules"))throw new Exception("请选择 0.9.0 导出的任务备份或年度假期日历；旧版文件保留在原目录");
                    // Backups must declare version 3 and contain rules. The merge keeps every
                    // existing rule, occurrence and history entry with a matching id, keeps
                    // calendars by year, and only appends what is new.
                    var imported=Store.Json.Deserialize<Document>(text);Engine.ValidateDocument(imported);store.Change(doc=>{foreach(var r in imported.rules)if(!doc.rules.Any(x=>x.id==r.id))doc.rules.Add(r);
                        foreach(var o in imported.instances)if(!doc.instances.Any(x=>x.id==o.id))doc.instances.Add(o);foreach(var h in imported.history)if(!doc.history.Any(x=>x.id==h.id))doc.history.Add(h);
                        foreach(var c in imported.calendars)if(!doc.calendars.Any(x=>x.year==c.year))doc.calendars.Add(c);});}
                // Runs only after a successful import. Any failure above leaves the store
                // untouched and is shown.
                Render();Sync();
            } catch(Exception e){MessageBox.Show(e.Message,"导入失败");}
        }
        /// <summary>
        /// The privacy text is an embedded resource shown in its own dialog.
        /// </summary>
        private void Privacy(){var panel=new StackPanel{Margin=new Thickness(24)};using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream("Privacy.txt"))using(var r=new StreamReader(s))panel.Children.Add(Text(r.ReadToEnd(),14));Dialog("隐私声明",panel,600,720).ShowDialog();}
        /// <summary>
        /// Builds the sign-in dialog when signed out and the account dialog when signed in. welcome
        /// marks first-run onboarding; renderPath draws the dialog to a PNG instead of showing it.
        /// </summary>
        private void Account(bool welcome=false,string renderPath=null) {
            // Refused during a sync, because signing in or out swaps the store that the sync is
            // writing.
            if(syncBusy) { MessageBox.Show("正在同步，请稍后打开账号设置"); return; }
            // busy is local to this dialog. It blocks repeated clicks and stops the dialog from
            // closing while a login or logout is awaited.
            var panel=new StackPanel{Margin=new Thickness(30)};TextBlock status=Text("",13);var dialog=Dialog(cloud.session==null?"欢迎使用小催清单":"账号与同步",panel,520,750);bool busy=false;
            if(cloud.session==null){
                panel.Children.Add(Text("小催清单",30));panel.Children.Add(Text("没做完，再提醒。",14));panel.Children.Add(new Border{Height=20});
                panel.Children.Add(Text("让重要的小事，都有回应。",23));panel.Children.Add(Text("登录后，在手机和电脑间同步任务。\n也可以先离线使用，提醒功能照常可用。",14));
                var credentials=new StackPanel{Margin=new Thickness(0,12,0,0)};var name=Input(credentials,"账号","");credentials.Children.Add(Text("密码（至少12位）",12));var password=new PasswordBox{Padding=new Thickness(9)};credentials.Children.Add(password);
                // The invitation field stays collapsed until registration is toggled on.
                var invitationPanel=new StackPanel{Visibility=Visibility.Collapsed};var invite=Input(invitationPanel,"注册邀请码","");credentials.Children.Add(invitationPanel);
                bool registration=false;
                // On success: open the account's own Store, remember the session, switch store,
                // let Cloud choose its mode, close any alert tied to the old data, clear the
                // password, then close, render and sync. busy is cleared before Close so the
                // Closing handler does not cancel it.
                Func<Session,Task> accept=async session=>{var local=new Store(cloud.AccountPath(session));cloud.Remember(session);store=local;cloud.ChooseMode();if(alert!=null)alert.Close();password.Clear();busy=false;dialog.Close();Render();await Sync();};
                // Consent starts unchecked, and both sign-in paths test it first.
                var consent=new CheckBox{Content=Text("我已阅读并同意隐私声明，知悉登录同步的数据存储于新加坡。",12),Margin=new Thickness(0,12,0,0),IsChecked=false};panel.Children.Add(consent);panel.Children.Add(Button("查看隐私声明",Privacy));
                // Returns false and explains in the status line when consent is missing.
                Func<bool> consented=()=>{if(consent.IsChecked==true)return true;status.Text="请先阅读并同意隐私声明；也可以选择离线使用";return false;};
                // Phone sign-in opens only when nothing is busy and consent is given. It hands
                // over accept, so it finishes through the same path as password login.
                var oauth=Button("华为帐号 · 手机授权",()=>{if(!busy&&consented())PhoneLogin(dialog,accept);});oauth.FontSize=16;oauth.Height=50;oauth.Background=Green;oauth.Foreground=Brushes.White;panel.Children.Add(oauth);
                panel.Children.Add(Text("使用已登录华为帐号的手机确认，让电脑直接进入同一账号。需要鸿蒙手机端 0.9.3 或更新版本。",12));
                var login=Button("登录",()=>{});
                // The same handler serves login and registration; registration and the invite code
                // decide which one it is. Errors go to the status line, and busy is reset in
                // finally.
                login.Click+=async(s,e)=>{if(busy||!consented())return;busy=true;status.Text="正在登录…";try{var session=await cloud.Login(Cloud.ServiceOrigin,name.Text,password.Password,invite.Text,registration);await accept(session);}catch(Exception ex){status.Text=Cloud.Message(ex.Message);}finally{busy=false;}};credentials.Children.Add(login);
                // toggle is declared as null first so its own lambda can relabel it. Toggling is
                // ignored while busy.
                Button toggle=null;toggle=Button("使用邀请码注册",()=>{if(busy)return;registration=!registration;invitationPanel.Visibility=registration?Visibility.Visible:Visibility.Collapsed;login.Content=registration?"注册并登录":"登录";toggle.Content=registration?"已有账号，去登录":"使用邀请码注册";});credentials.Children.Add(toggle);
                panel.Children.Add(new Expander{Header="使用账号密码",Content=credentials,Margin=new Thickness(0,16,0,16)});
                // Going offline just closes the dialog. For the welcome dialog, the Closing
                // handler then calls ChooseMode.
                panel.Children.Add(status);panel.Children.Add(Button("暂不登录，离线使用",()=>{if(!busy)dialog.Close();}));panel.Children.Add(Text("之后可随时从侧栏登录。登录不会自动上传原有本机任务。",12));
            } else {
                // Signed-in layout: username, last sync status, manual sync, guest import and
                // logout.
                panel.Children.Add(Text("当前账号："+cloud.session.username,22));status.Text=cloud.status;panel.Children.Add(status);
                var sync=Button("立即同步",()=>{});sync.Click+=async(s,e)=>{await Sync();status.Text=cloud.status;};panel.Children.Add(sync);
                panel.Children.Add(Button("导入本机任务到此账号",()=>{
                    if(MessageBox.Show("将本机任务、备注和完成记录上传到此账号？原数据保留。","导入",MessageBoxButton.YesNo)!=MessageBoxResult.Yes)return;
                    // Reads guest.json through a separate Store and merges it into the account
                    // like Import does: existing ids win, and calendars are matched by year. Then
                    // it syncs.
                    try{var local=new Store(guestPath).data.state;store.Change(d=>{foreach(var r in local.rules)if(!d.rules.Any(x=>x.id==r.id))d.rules.Add(r);foreach(var o in local.instances)if(!d.instances.Any(x=>x.id==o.id))d.instances.Add(o);foreach(var h in local.history)if(!d.history.Any(x=>x.id==h.id))d.history.Add(h);foreach(var c in local.calendars)if(!d.calendars.Any(x=>x.year==c.year))d.calendars.Add(c);});Sync();}catch(Exception e){status.Text=Cloud.Message(e.Message);}}));
                // Logout is refused during a sync. After Cloud.Logout succeeds the guest store is
                // loaded and the alert closed. A failure leaves the dialog open with the message.
                var logout=Button("退出账号，回到本机",()=>{});logout.Click+=async(s,e)=>{if(syncBusy||busy)return;busy=true;try{await cloud.Logout();store=new Store(guestPath);if(alert!=null)alert.Close();busy=false;dialog.Close();Render();}catch(Exception ex){status.Text=Cloud.Message(ex.Message);}finally{busy=false;}};panel.Children.Add(logout);
            }
            if(cloud.session!=null)panel.Children.Add(Button("隐私声明",Privacy));
            // In render mode the scroller is detached from the dialog, laid out at 520×750 and
            // saved as a PNG. The dialog is never shown, and the closing and onboarding logic
            // below is skipped.
            if(renderPath!=null){var renderHost=(ScrollViewer)dialog.Content;dialog.Content=null;renderHost.Resources=window.Resources;renderHost.Background=Brushes.White;
                TextElement.SetFontFamily(renderHost,window.FontFamily);TextElement.SetFontSize(renderHost,14.0);renderHost.Measure(new Size(520,750));renderHost.Arrange(new Rect(0,0,520,750));renderHost.UpdateLayout();
                var bitmap=new RenderTargetBitmap(520,750,96,96,PixelFormats.Pbgra32);bitmap.Render(renderHost);var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using(var output=File.Create(renderPath))encoder.Save(output);return;}
            // Closing is cancelled while busy. For the welcome dialog, closing calls ChooseMode;
            // if that throws, the dialog stays open with the error.
            dialog.Closing+=(s,e)=>{if(busy)e.Cancel=true;else if(welcome)try{cloud.ChooseMode();}catch(Exception ex){status.Text=Cloud.Message(ex.Message);e.Cancel=true;}};
            // onboardingOpen is true only for the welcome dialog, and finally resets it even if
            // ShowDialog throws.
            onboardingOpen=welcome;try{dialog.ShowDialog();}finally{onboardingOpen=false;}
        }
        /// <summary>
        /// Uses the saved offset for the current scrollKey, otherwise 0. The week view defaults to
        /// 448, which is 7 × 64, the minimum hour-row height, so it opens near the 07:00 row when
        /// rows keep that height.
        /// </summary>
        private void RestoreScroll(){if(contentScroll!=null){double o;if(!scrollOffsets.TryGetValue(scrollKey,out o)){o=filter=="calendar"&&calendarMode=="week"?448:0;}contentScroll.ScrollToVerticalOffset(o);}}
        /// <summary>
        /// Registers the scroller as contentScroll so the next Render saves its offset. The offset
        /// is restored on Loaded because it cannot be applied before layout.
        /// </summary>
        private ScrollViewer Scroller(UIElement content){var scroll=new ScrollViewer{Content=content,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};contentScroll=scroll;scroll.Loaded+=(s,e)=>RestoreScroll();return scroll;}
        private static Brush Paint(string hex) { return (Brush)new BrushConverter().ConvertFromString(hex); }
        /// <summary>
        /// Monday-based week start: Sunday (0) gives (0+6)%7 = 6 days back, Monday gives 0,
        /// Wednesday (3) gives 2.
        /// </summary>
        private static DateTime WeekStart(DateTime day) { return day.Date.AddDays(-(((int)day.DayOfWeek+6)%7)); }
        private static TextBlock Label(string value,int size=13,Brush color=null) { var t=Text(value,size);t.Foreground=color??Ink;t.Margin=new Thickness(0);return t; }
        private static void Place(Grid g,UIElement e,int row,int col) { Grid.SetRow(e,row);Grid.SetColumn(e,col);g.Children.Add(e); }
        private Button ActionButton(string text,Action action,bool primary=false) { var b=Button(text,action);b.Margin=new Thickness(0,4,0,4);b.HorizontalContentAlignment=HorizontalAlignment.Center;
            if(primary){b.Background=Green;b.Foreground=Brushes.White;}return b; }
        /// <summary>
        /// Turns a repeat key into its display name, or returns the key itself when it is unknown.
        /// </summary>
        private string Repeat(Rule r) { int i=Array.IndexOf(RepeatKeys,r.repeat);return i>=0?RepeatNames[i]:r.repeat; }
        /// <summary>
        /// The first reminder is the due time moved by Engine.Allowed under the rule.
        /// </summary>
        private string FirstReminder(Occurrence o) { Rule rule=store.data.state.rules.First(x=>x.id==o.ruleId);return Engine.Date(Engine.Allowed(o.due,rule)).ToString("yyyy-MM-dd HH:mm"); }
        /// <summary>
        /// -1 stands for "never delivered" when no delivery is recorded.
        /// </summary>
        private string NextReminder(Occurrence o) { long delivered;if(!store.data.delivered.TryGetValue(o.id,out delivered))delivered=-1;return Engine.NextReminderText(o,store.data.state.rules.First(x=>x.id==o.ruleId),delivered,Engine.Now()); }
        private string ReminderTimes(Occurrence o) { return "首次提醒 "+FirstReminder(o)+"\n下次提醒 "+NextReminder(o); }
        /// <summary>
        /// Today shows "14:05", tomorrow "明天 14:05", another day this year "3/8 14:05", and another
        /// year "2025/3/8 14:05".
        /// </summary>
        private static string CompactTime(long at,long now) { DateTime d=Engine.Date(at),today=Engine.Date(now).Date;
            string prefix=d.Date==today?"":d.Date==today.AddDays(1)?"明天 ":d.ToString(d.Year==today.Year?"M/d ":"yyyy/M/d ");return prefix+d.ToString("HH:mm"); }
        /// <summary>
        /// Shows the due time and, when Engine.NextFire returns a positive time in a different
        /// 60000-unit bucket, the next ring in green brackets. The tooltip carries both full times.
        /// </summary>
        private TextBlock CompactTimes(Occurrence o) { long now=Engine.Now();long delivered;Rule r=store.data.state.rules.First(x=>x.id==o.ruleId);if(!store.data.delivered.TryGetValue(o.id,out delivered))delivered=-1;long next=Engine.NextFire(o,r,delivered,now);TextBlock t=Label(CompactTime(o.due,now),11,Muted);
            if(next > 0 && o.due / 60000 != next / 60000)t.Inlines.Add(new Run("（"+CompactTime(next,now)+"）"){Foreground=Green});t.ToolTip=ReminderTimes(o);return t; }
        /// <summary>
        /// Connects the sidebar, period navigation, view-mode buttons, the completed toggle,
        /// resizing and keyboard shortcuts to the shared view fields.
        /// </summary>
        private void WireViews() {
            string[] buttons={"TodayButton","UpcomingButton","AllButton","CalendarButton","CompletedButton","HistoryButton"};string[] modes={"today","upcoming","all","calendar","completed","history"};
            // mode is copied into a loop-local variable so each handler keeps its own value.
            // Switching views clears the task selection.
            for(int i=0;i<buttons.Length;i++){string mode=modes[i];Find<Button>(buttons[i]).Click+=(s,e)=>{filter=mode;selectedTask="";Render();};}
            Find<Button>("PreviousPeriod").Click+=(s,e)=>Shift(-1);Find<Button>("NextPeriod").Click+=(s,e)=>Shift(1);
                Find<Button>("ReturnToday").Click+=(s,e)=>ChooseDate(DateTime.Today);
            // item is a foreach variable, so each button captures its own mode.
            foreach(var item in new[]{ "month","week","day" })Find<Button>(item=="month"?"MonthMode":item=="week"?"WeekMode":"DayMode").Click+=(s,e)=>{calendarMode=item;Render();};
            Find<CheckBox>("ShowCompleted").Click+=(s,e)=>Render();
            // Below 800 pixels of height the mini calendar hides. The month view is re-rendered
            // later through the dispatcher, because Month picks its chips per cell from the window
            // height.
            window.SizeChanged+=(s,e)=>{Find<StackPanel>("MiniCalendar").Visibility=window.ActualHeight<800?Visibility.Collapsed:Visibility.Visible;if(filter=="calendar"&&calendarMode=="month")window.Dispatcher.BeginInvoke((Action)Render);};
            // Ctrl+N opens a new task and Ctrl+F focuses and selects the search box. Only Ctrl
            // alone counts; Ctrl+Shift is ignored.
            window.PreviewKeyDown+=(s,e)=>{
                if(Keyboard.Modifiers==ModifierKeys.Control&&e.Key==Key.N){e.Handled=true;Edit(null);}
                else if(Keyboard.Modifiers==ModifierKeys.Control&&e.Key==Key.F){e.Handled=true;Find<TextBox>("SearchBox").Focus();Find<TextBox>("SearchBox").SelectAll();}};
        }
        /// <summary>
        /// Makes sure occurrences exist for months navigated far ahead.
        /// </summary>
        private void ExtendCalendar() {
            // through is the first day of the month after visibleMonth, plus 7 days.
            DateTime through=visibleMonth.AddMonths(1).AddDays(7);
            // Nothing happens while through is within 90 days of today. For example, viewing the
            // month four months ahead puts through more than 90 days out.
            if(through<=DateTime.Today.AddDays(90)) return;
            // Engine.Ensure gets through minus 90 days as its reference time, and the document is
            // validated in the same change, so an invalid result throws and is reported.
            try{store.Change(d=>{Engine.Ensure(d,Engine.Stamp(through.AddDays(-90)));Engine.ValidateDocument(d);});}
                catch(Exception e){MessageBox.Show(Cloud.Message(e.Message),"日历暂未扩展");}
        }
        /// <summary>
        /// Moves the calendar by n periods and clears the task selection.
        /// </summary>
        private void Shift(int n) {
            selectedTask="";
            // Month mode steps visibleMonth by n and selects its first day. Week and day modes
            // step selectedDate by 7 or 1 days and realign visibleMonth; for example, the 30th
            // plus one week lands on the 6th of the next month.
            if(calendarMode=="month"){visibleMonth=visibleMonth.AddMonths(n);selectedDate=visibleMonth;}
            else{selectedDate=selectedDate.AddDays(n*(calendarMode=="week"?7:1));visibleMonth=new DateTime(selectedDate.Year,selectedDate.Month,1);}
            ExtendCalendar();Render();
        }
        /// <summary>
        /// Also switches to the calendar view and extends it when needed.
        /// </summary>
        private void ChooseDate(DateTime date) { selectedDate=date.Date;visibleMonth=new DateTime(date.Year,date.Month,1);selectedTask="";filter="calendar";ExtendCalendar();Render(); }
        /// <summary>
        /// Active occurrences for the list and calendar views, filtered by the search box.
        /// </summary>
        private List<Occurrence> Matching(bool completed) {
            string q=Find<TextBox>("SearchBox").Text.Trim();var state=store.data.state;var rules=state.rules.ToDictionary(r=>r.id);
            // Drops occurrences whose rule is missing or archived. Keeps pending ones, and done
            // ones only when completed is true. An empty query matches everything; otherwise title
            // or rule note must contain it, ignoring case. Sorted by due time.
            return state.instances.Where(o=>rules.ContainsKey(o.ruleId)&&!rules[o.ruleId].archived&&(o.status=="pending"||(completed&&o.status=="done"))&&
                (q.Length==0||o.title.IndexOf(q,StringComparison.OrdinalIgnoreCase)>=0||rules[o.ruleId].note.IndexOf(q,StringComparison.OrdinalIgnoreCase)>=0)).OrderBy(o=>o.due).ToList();
        }
        /// <summary>
        /// Rebuilds the whole screen from the store and view fields.
        /// </summary>
        private void Render() {
            // Skips calls before the window exists and nested calls made while drawing.
            if(window==null||drawing)return;
            // The outgoing view's offset is saved under its old key before the key is recomputed;
            // Scroller sets contentScroll again.
            if(contentScroll!=null)scrollOffsets[scrollKey]=contentScroll.VerticalOffset;contentScroll=null;
            // For example, the week view keys as "calendar|week|<Monday yyyy-MM-dd>|<search>" and
            // the today list as "today||<search>", so each period and each search keeps its own
            // scroll position.
            scrollKey=filter+"|"+(filter=="calendar"?calendarMode+"|"+(calendarMode=="week"?WeekStart(selectedDate):calendarMode=="month"?visibleMonth:selectedDate).ToString("yyyy-MM-dd"):"")+"|"+Find<TextBox>("SearchBox").Text;
            // drawing is cleared in finally, so an exception cannot leave Render blocked.
            drawing=true;
            try {
            var state=store.data.state;
            var calendar=filter=="calendar";
            // The today count includes overdue pending occurrences, since any due date up to today
            // counts.
            var active=Matching(false);var today=active.Count(o=>Engine.Date(o.due).Date<=DateTime.Today);
            var buttons=new[]{"TodayButton","UpcomingButton","AllButton","CalendarButton","CompletedButton","HistoryButton"};
            var modes=new[]{"today","upcoming","all","calendar","completed","history"};
            var labels=new[]{"今天","最近 7 天","全部任务","日历","已完成","操作记录"};
            var icons=new[]{"\uE787","\uE823","\uE8A5","\uE163","\uE930","\uE81C"};
            for(int i=0;i<buttons.Length;i++) { var b=Find<Button>(buttons[i]);var row=new DockPanel();
                var icon=Label(icons[i],15,filter==modes[i]?Green:Muted);icon.FontFamily=new FontFamily("Segoe MDL2 Assets");icon.Width=25;icon.VerticalAlignment=VerticalAlignment.Center;row.Children.Add(icon);
                // Count badges appear only on the today (0) and all tasks (2) buttons.
                var count=Label(i==2?active.Count.ToString():i==0?today.ToString():"",11,Muted);DockPanel.SetDock(count,Dock.Right);row.Children.Add(count);row.Children.Add(Label(labels[i]));
                b.Content=row;
                b.Background=filter==modes[i]?Soft:Brushes.Transparent;AutomationProperties.SetName(b,labels[i]); }
            Find<TextBlock>("DateLabel").Text=calendar?"每一天，都安排得从容":DateTime.Now.ToString("yyyy年M月d日  dddd");
            // An unknown filter gives index -1, which Math.Max turns into the first label.
            Find<TextBlock>("PageTitle").Text=calendar?visibleMonth.ToString("yyyy年 M月"):labels[Math.Max(0,Array.IndexOf(modes,filter))];
            Find<TextBlock>("SummaryLabel").Text=calendar?"任务日历":today+" 项今日待办";
            Find<TextBlock>("AccountLabel").Text=cloud.session==null?"本机模式":cloud.session.username;
            Find<TextBlock>("SyncLabel").Text=cloud.status;Find<Button>("SyncButton").IsEnabled=!syncBusy;Find<Button>("SyncButton").Content=syncBusy?"同步中…":"立即同步";
                Find<Button>("SyncButton").ToolTip=cloud.session==null?"登录账号后同步任务":cloud.status;
            // The period tools and view-mode buttons show only in the calendar view, and the list
            // hint only outside it.
            Find<StackPanel>("CalendarTools").Visibility=Find<StackPanel>("ViewModes").Visibility=calendar?Visibility.Visible:Visibility.Collapsed;Find<TextBlock>("ListHint").Visibility=calendar?Visibility.Collapsed:Visibility.Visible;
            Find<TextBlock>("PeriodLabel").Text=calendarMode=="month"?visibleMonth.ToString("M月"):calendarMode=="day"?selectedDate.ToString("M月d日 dddd"):WeekStart(selectedDate).ToString("M.d")+" — "+WeekStart(selectedDate).AddDays(6).ToString("M.d");
            foreach(var item in new[]{"month","week","day"})Find<Button>(item=="month"?"MonthMode":item=="week"?"WeekMode":"DayMode").Background=calendarMode==item?Soft:Brushes.Transparent;
            { Mini();var host=Find<Grid>("ContentHost");host.Children.Clear();
                // The calendar includes done occurrences only when ShowCompleted is ticked.
                if(calendar) { var all=Matching(Find<CheckBox>("ShowCompleted").IsChecked==true);
                    // Day mode reuses Agenda for the selected date with a heading and no date
                    // groups.
                    if(calendarMode=="month")Month(host,all);else if(calendarMode=="week")Week(host,all);else Agenda(host,all.Where(o=>Engine.Date(o.due).Date==selectedDate).ToList(),true); }
                else if(filter=="history")HistoryView(host);
                else { var rows = filter=="completed" ? Matching(true).Where(o=>o.status=="done").OrderByDescending(o=>o.due).ToList() : Matching(false).Where(o=>filter=="all" || (filter=="today" ? Engine.Date(o.due).Date<=DateTime.Today : Engine.Date(o.due).Date>=DateTime.Today && Engine.Date(o.due).Date<DateTime.Today.AddDays(7))).ToList();
                    // The rows above: completed lists done occurrences newest first; today holds
                    // pending items due up to today, overdue included; upcoming covers today and
                    // the six days after; all keeps every pending item.
                    Agenda(host,rows,false); } Details(); }
            } finally{drawing=false;}
        }
        /// <summary>
        /// Sidebar month picker. Every click goes through ChooseDate, which also switches to the
        /// calendar view.
        /// </summary>
        private void Mini() {
            var host=Find<StackPanel>("MiniCalendar");host.Children.Clear();
            var head=new DockPanel{Margin=new Thickness(6,0,0,8)};
            var next=ActionButton("›",()=>ChooseDate(visibleMonth.AddMonths(1)));next.Padding=new Thickness(5,0,5,0);next.MinHeight=24;DockPanel.SetDock(next,Dock.Right);head.Children.Add(next);
            var prev=ActionButton("‹",()=>ChooseDate(visibleMonth.AddMonths(-1)));prev.Padding=new Thickness(5,0,5,0);prev.MinHeight=24;DockPanel.SetDock(prev,Dock.Right);head.Children.Add(prev);
            var month=Label(visibleMonth.ToString("yyyy年 M月"),11,Muted);month.VerticalAlignment=VerticalAlignment.Center;head.Children.Add(month);host.Children.Add(head);
            var cells=new UniformGrid{Columns=7};
            foreach(var d in new[]{"一","二","三","四","五","六","日"}) { var t=Label(d,10,Muted);t.TextAlignment=TextAlignment.Center;t.Margin=new Thickness(0,0,0,4);cells.Children.Add(t); }
            // 42 cells, six weeks from the Monday of the week holding the 1st, cover any month.
            var first=WeekStart(visibleMonth);
            // date is a fresh variable in each iteration, so each button selects its own day. Days
            // outside the month are greyed.
            for(int i=0;i<42;i++) { var date=first.AddDays(i);var b=ActionButton(date.Day.ToString(),()=>ChooseDate(date));b.Padding=new Thickness(0);b.Margin=new Thickness(0);b.Height=24;b.MinHeight=24;b.FontSize=10;b.Foreground=date.Month==visibleMonth.Month?Ink:Paint("#849086");
                // The today highlight wins over the selection highlight.
                if(date==DateTime.Today){b.Background=Green;b.Foreground=Brushes.White;}else if(date==selectedDate)b.Background=Soft;AutomationProperties.SetName(b,date.ToString("yyyy年M月d日"));cells.Children.Add(b); }
            host.Children.Add(cells);
        }
        /// <summary>
        /// Month grid: a weekday header row, then 6 × 7 day cells, each showing up to max chips and
        /// an overflow button.
        /// </summary>
        private void Month(Grid host,List<Occurrence> rows) {
            var g=new Grid();for(int i=0;i<7;i++)g.ColumnDefinitions.Add(new ColumnDefinition());g.RowDefinitions.Add(new RowDefinition{Height=new GridLength(27)});for(int i=0;i<6;i++)g.RowDefinitions.Add(new RowDefinition());
            var days=new[]{"周一","周二","周三","周四","周五","周六","周日"};for(int i=0;i<7;i++){var h=Label(days[i],11,Muted);h.HorizontalAlignment=HorizontalAlignment.Center;Place(g,h,0,i);}            
            // max is 1 when the window is shorter than 800 pixels, otherwise 2, which includes
            // ActualHeight 0 before the first layout. Occurrences are grouped by their local due
            // date.
            int max=window.ActualHeight>0&&window.ActualHeight<800?1:2;var by=rows.GroupBy(o=>Engine.Date(o.due).Date).ToDictionary(x=>x.Key,x=>x.ToList());var first=WeekStart(visibleMonth);
            for(int i=0;i<42;i++){DateTime date=first.AddDays(i);
                var cell=new DockPanel{LastChildFill=true};
                // "+" opens Edit at the cell's midnight; Edit turns that into 09:00, or now plus 5
                // minutes for today.
                var head=new DockPanel();var add=ActionButton("+",()=>Edit(null,date));add.Padding=new Thickness(3,0,3,0);add.Margin=new Thickness(0);add.MinHeight=23;add.FontSize=12;add.ToolTip="在 "+date.ToString("M月d日")+" 新建任务";DockPanel.SetDock(add,Dock.Right);head.Children.Add(add);
                var n=ActionButton(date.Day.ToString(),()=>{selectedDate=date;selectedTask="";Render();});n.Margin=new Thickness(0);n.Padding=new Thickness(4,0,4,0);n.MinHeight=24;n.FontSize=12;n.HorizontalContentAlignment=HorizontalAlignment.Left;n.Foreground=date.Month==visibleMonth.Month?Ink:Muted;if(date==DateTime.Today){n.Background=Green;n.Foreground=Brushes.White;}
                head.Children.Add(n);DockPanel.SetDock(head,Dock.Top);cell.Children.Add(head);
                List<Occurrence> list;if(!by.TryGetValue(date,out list))list=new List<Occurrence>();var chips=new StackPanel{Margin=new Thickness(0,4,0,0)};
                foreach(var o in list.Take(max))chips.Children.Add(Chip(o));
                if(list.Count>max){var more=ActionButton("另有 "+(list.Count-max)+" 项",()=>{selectedDate=date;selectedTask="";Render();});more.FontSize=10;more.Padding=new Thickness(3,0,3,0);more.Margin=new Thickness(0);more.MinHeight=20;chips.Children.Add(more);}
                // The selected cell gets a stronger border and fill; days of other months get a
                // faint background.
                cell.Children.Add(chips);var border=new Border{Child=cell,Padding=new Thickness(5),BorderBrush=date==selectedDate?Paint("#6C947C"):Line,BorderThickness=new Thickness(.5),Background=date==selectedDate?Paint("#F0F6ED"):date.Month==visibleMonth.Month?Brushes.White:Paint("#FAFBF9"),ClipToBounds=true};
                // Reacts only when the click landed on the border itself, not on its buttons or
                // text.
                border.MouseLeftButtonDown+=(s,e)=>{if(e.OriginalSource==border){selectedDate=date;selectedTask="";Render();}};
                Place(g,border,i/7+1,i%7);
            }
            host.Children.Add(g);
        }
        /// <summary>
        /// Compact occurrence button used in calendar cells and the day summary. Clicking it
        /// selects the task and its date.
        /// </summary>
        private Button Chip(Occurrence o) {
            Rule r=store.data.state.rules.First(x=>x.id==o.ruleId);var time=Engine.Date(o.due);var label=Label(time.ToString("HH:mm")+"  "+o.title,11);
            label.TextWrapping=TextWrapping.NoWrap;label.TextTrimming=TextTrimming.CharacterEllipsis;if(o.status=="done")label.TextDecorations=TextDecorations.Strikethrough;
            var b=ActionButton("",()=>{selectedTask=o.id;selectedDate=Engine.Date(o.due).Date;Render();});b.Content=label;b.HorizontalContentAlignment=HorizontalAlignment.Stretch;b.Padding=new Thickness(6,4,5,4);b.Margin=new Thickness(0,0,0,3);b.MinHeight=23;
            // Done is grey. One-off, holiday-based and all other repeats each have their own tint.
            b.Background=o.status=="done"?Paint("#F0F1EF"):r.repeat=="once"?Paint("#EAF0F7"):r.repeat=="holiday"?Paint("#F8EFD9"):Soft;
            b.BorderBrush=o.id==selectedTask?Green:Brushes.Transparent;b.ToolTip=o.title+"\n"+ReminderTimes(o);AutomationProperties.SetName(b,o.title+" "+Engine.Date(o.due).ToString("M月d日 HH:mm"));return b;
        }
        /// <summary>
        /// Week view: a day header row over a 24-hour grid, with chips placed by the hour of their
        /// due time.
        /// </summary>
        private void Week(Grid host,List<Occurrence> rows) {
            var first=WeekStart(selectedDate);var panel=new DockPanel();
            // The 48-pixel left margin lines the day buttons up with the time column below.
            var days=new Grid{Margin=new Thickness(48,0,0,0),Height=42};
            for(int d=0;d<7;d++) { days.ColumnDefinitions.Add(new ColumnDefinition());DateTime day=first.AddDays(d);var b=ActionButton(day.ToString("ddd d"),()=>{selectedDate=day;selectedTask="";Render();});b.FontSize=11;b.Padding=new Thickness(2);b.Background=day==DateTime.Today?Soft:Brushes.Transparent;Place(days,b,0,d); }
            DockPanel.SetDock(days,Dock.Top);panel.Children.Add(days);
            var grid=new Grid();grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(48)});for(int d=0;d<7;d++)grid.ColumnDefinitions.Add(new ColumnDefinition());
            // Auto height with a 64-pixel minimum lets an hour row grow when it holds several
            // chips.
            for(int h=0;h<24;h++)grid.RowDefinitions.Add(new RowDefinition{Height=new GridLength(64,GridUnitType.Auto),MinHeight=64});
            for(int h=0;h<24;h++) { var label=Label(h.ToString("00")+":00",10,Muted);label.Margin=new Thickness(0,4,0,0);Place(grid,label,h,0);
                // Each of the 168 hour slots scans rows for occurrences due on that date and hour.
                for(int d=0;d<7;d++) { DateTime slot=first.AddDays(d).AddHours(h);var cell=rows.Where(o=>Engine.Date(o.due).Date==slot.Date && Engine.Date(o.due).Hour==slot.Hour).ToList();
                    var stack=new StackPanel();foreach(var item in cell)stack.Children.Add(Chip(item));
                    var b=new Border{Child=stack,Padding=new Thickness(3),BorderBrush=Line,BorderThickness=new Thickness(0,0,1,1),Background=slot.Date==DateTime.Today?Paint("#FAFCF8"):Brushes.White};
                    // The chips remain clickable; double-clicking the blank track creates a task at the matching hour.
                    b.MouseLeftButtonDown+=(s,e)=>{if(e.ClickCount==2){Edit(null,slot);e.Handled=true;}};b.ToolTip="双击空白处在 "+slot.ToString("M月d日 HH:mm")+" 新建任务";Place(grid,b,h,d+1);} }
            // Scroller brings back the saved offset, or the 448 default for this view.
            var scroll=Scroller(grid);panel.Children.Add(scroll);host.Children.Add(panel);
        }
        /// <summary>
        /// List used by the list views and by the calendar's day mode. day switches from date group
        /// headers to a single heading.
        /// </summary>
        private void Agenda(Grid host,List<Occurrence> rows,bool day) {
            var panel=new StackPanel();
            if(day){var heading=Label(selectedDate.ToString("M月d日 dddd"),18);heading.Margin=new Thickness(2,0,0,20);panel.Children.Add(heading);}
            DateTime? last=null;
            // At most 300 rows are drawn; a note below explains the cut.
            foreach(var o in rows.Take(300)) { var date=Engine.Date(o.due).Date;
                // A header is added whenever the date changes, which assumes rows arrive sorted by
                // due time. Past dates are labeled as overdue.
                if(!day && date!=last) { last=date;var header=Label(date<DateTime.Today?date.ToString("M月d日")+" · 逾期待办":date==DateTime.Today?"今天":date.ToString("M月d日 dddd"),12,Muted);header.Margin=new Thickness(3,14,0,8);panel.Children.Add(header); }
                panel.Children.Add(TaskRow(o));
            }
            // The empty state's button plans on the selected day in day view and passes no date
            // otherwise.
            if(rows.Count==0) {
                var empty=new StackPanel{Margin=new Thickness(30,75,30,30)};
                empty.Children.Add(Label(Find<TextBox>("SearchBox").Text.Length>0?"没有找到匹配的任务":"把时间，留给重要的事",22));
                var hint=Label("添加一个任务，安排日期与提醒。\n完成之前，必达会按你设定的间隔再提醒。",13,Muted);hint.Margin=new Thickness(0,14,0,18);empty.Children.Add(hint);
                empty.Children.Add(ActionButton("新建任务",()=>Edit(null,day?selectedDate:new DateTime?()),true));
                panel.Children.Add(empty);
            }
            if(rows.Count>300)panel.Children.Add(Label("显示前 300 项，请使用搜索或日历定位其余任务。",11,Muted));
            host.Children.Add(Scroller(panel));
        }
        private FrameworkElement TaskRow(Occurrence o) {
            Rule r=store.data.state.rules.First(x=>x.id==o.ruleId);
            var row=new DockPanel{Margin=new Thickness(10,10,10,10)};
            // The check button marks done only pending occurrences; done rows ignore clicks.
            var check=ActionButton(o.status=="done"?"✓":"○",()=>{if(o.status=="pending")Act(o.id,"done");});
            check.Width=32;check.Padding=new Thickness(0);check.FontSize=20;check.Margin=new Thickness(0,0,9,0);check.VerticalAlignment=VerticalAlignment.Top;check.ToolTip=o.status=="done"?"已完成":"标记完成";
            DockPanel.SetDock(check,Dock.Left);row.Children.Add(check);
            var body=new StackPanel();
            var title=Label(o.title,15);title.MaxHeight=42;title.LineHeight=21;title.TextTrimming=TextTrimming.CharacterEllipsis;
            if(o.status=="done")title.TextDecorations=TextDecorations.Strikethrough;
            var titleRow=new DockPanel();
            // The quantity badge turns red when the balance is below zero.
            if(r.quantityEnabled){var quantity=Label(Quantity.Text(store.data.state,r),11,Quantity.Balance(store.data.state,r)<0?Paint("#A04B38"):Green);quantity.MaxWidth=115;quantity.TextWrapping=TextWrapping.NoWrap;quantity.TextTrimming=TextTrimming.CharacterEllipsis;quantity.Margin=new Thickness(8,2,0,0);DockPanel.SetDock(quantity,Dock.Right);titleRow.Children.Add(quantity);}
            titleRow.Children.Add(title);body.Children.Add(titleRow);
            var meta=new DockPanel{Margin=new Thickness(0,7,0,0)};
            var times=CompactTimes(o);DockPanel.SetDock(times,Dock.Right);meta.Children.Add(times);
            // The status text checks in order: done, any other non-pending status, paused, then
            // the repeat name.
            var detail=Label(o.status=="done"?"已完成":o.status!="pending"?"已结束":o.paused?"已暂停":Repeat(r),11,Muted);detail.TextWrapping=TextWrapping.NoWrap;detail.TextTrimming=TextTrimming.CharacterEllipsis;detail.Margin=new Thickness(0,0,8,0);
            meta.Children.Add(detail);body.Children.Add(meta);
            var pick=ActionButton("",()=>{selectedTask=o.id;selectedDate=Engine.Date(o.due).Date;Render();});pick.Content=body;pick.HorizontalContentAlignment=HorizontalAlignment.Stretch;pick.Margin=new Thickness(0);pick.Padding=new Thickness(0);
            row.Children.Add(pick);return new Border{Child=row,Background=o.id==selectedTask?Paint("#F1F6EE"):Brushes.White,BorderBrush=Line,BorderThickness=new Thickness(0,0,0,1)};
        }
        /// <summary>
        /// Operation log, newest first, capped at 200 entries.
        /// </summary>
        private void HistoryView(Grid host) {
            var panel=new StackPanel();
            string q=Find<TextBox>("SearchBox").Text.Trim();
            // Filters on the title only. An empty query matches every entry because IndexOf with
            // an empty string returns 0.
            foreach(var h in store.data.state.history.Where(h=>h.title.IndexOf(q,StringComparison.OrdinalIgnoreCase)>=0).OrderByDescending(h=>h.at).Take(200)) { var row=new StackPanel{Margin=new Thickness(12)};row.Children.Add(Label(h.title,14));row.Children.Add(Label(h.action+" · "+Engine.Date(h.at).ToString("M月d日 HH:mm"),11,Muted));panel.Children.Add(new Border{Child=row,BorderBrush=Line,BorderThickness=new Thickness(0,0,0,1)}); }
            if(panel.Children.Count==0)panel.Children.Add(Label("完成、推迟等操作会记录在这里。",13,Muted));
            host.Children.Add(Scroller(panel));
        }
        /// <summary>
        /// Right-hand pane: the selected task's details and actions, or a summary of the selected
        /// day.
        /// </summary>
        private void Details() {
            var panel=Find<StackPanel>("DetailHost");panel.Children.Clear();Document state=store.data.state;
            Occurrence task=state.instances.FirstOrDefault(o=>o.id==selectedTask);
            // With no matching task, shows the selected day's occurrences, done ones included, and
            // an add button for that day.
            if(task==null) {
                panel.Children.Add(Label(selectedDate.ToString("M月d日 dddd"),19));var dayRows=Matching(true).Where(o=>Engine.Date(o.due).Date==selectedDate).ToList();
                var note=Label(dayRows.Count+" 项安排  ·  "+dayRows.Count(o=>o.status=="done")+" 项已完成",11,Muted);note.Margin=new Thickness(0,10,0,20);panel.Children.Add(note);
                foreach(var o in dayRows.Take(100))panel.Children.Add(Chip(o));
                if(dayRows.Count==0)panel.Children.Add(Label("这一天还没有任务。\n选中日历日期，就可以开始安排。",13,Muted));
                panel.Children.Add(ActionButton("＋ 添加到这一天",()=>Edit(null,selectedDate),true));return;
            }
            Rule r=state.rules.First(x=>x.id==task.ruleId);
            panel.Children.Add(Label("任务详情",11,Muted));var title=Label(task.title,21);title.Margin=new Thickness(0,16,0,18);panel.Children.Add(title);
            // Shown whenever the rule has a quantity id, even if quantity tracking was later
            // turned off, so existing records stay reachable.
            if(!string.IsNullOrEmpty(r.quantityId))panel.Children.Add(ActionButton(Quantity.Text(state,r)+" · 数量与记录",()=>QuantityDetails(task.id),false));
            // The sound name is looked up by the ringtone's position in Engine.Tones.
            DetailLine(panel,"首次提醒",FirstReminder(task));DetailLine(panel,"下次提醒",NextReminder(task));DetailLine(panel,"重复",Repeat(r));DetailLine(panel,"状态",task.status=="done"?"已完成":task.status=="pending"?task.paused?"已暂停":"未完成":"已结束");DetailLine(panel,"提醒",r.intervalMinutes+" 分钟后再次提醒");DetailLine(panel,"声音",r.sound?Engine.ToneNames[Array.IndexOf(Engine.Tones,r.ringtone)]+" · "+r.ringSeconds+" 秒":"仅显示提醒");
            if(r.note.Length>0){var notes=Label(r.note,13);notes.Margin=new Thickness(0,20,0,18);panel.Children.Add(notes);}if(task.detail.Length>0)panel.Children.Add(Label(task.detail,12,Muted));
            if(task.status=="pending") { panel.Children.Add(ActionButton("标记完成",()=>Act(task.id,"done"),true));panel.Children.Add(ActionButton("推迟…",()=>Act(task.id,"snooze")));panel.Children.Add(ActionButton(task.paused?"恢复本次提醒":"暂停本次提醒",()=>Act(task.id,"pause")));panel.Children.Add(ActionButton("跳过这一次",()=>Act(task.id,"skip"))); }
            // Deleting archives the whole rule through Engine.Archive. Check then refreshes the
            // alert, and the view and sync follow.
            panel.Children.Add(ActionButton("编辑任务",()=>Edit(r)));panel.Children.Add(ActionButton("删除整个系列",()=>{if(MessageBox.Show("删除此任务及其后续提醒？已有历史保留。","删除任务",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes)return;store.Change(x=>Engine.Archive(x,r.id));selectedTask="";StopSound();Check();Render();Sync();}));
        }
        /// <summary>
        /// Balance, refill or calibrate, undo of the last completion, and the change log for a
        /// task's quantity.
        /// </summary>
        private void QuantityDetails(string id) {
            var state=store.data.state;var task=state.instances.First(x=>x.id==id);var r=state.rules.First(x=>x.id==task.ruleId);
            var panel=new StackPanel{Margin=new Thickness(24)};panel.Children.Add(Label(r.title,20));panel.Children.Add(Label(Quantity.Text(state,r),26,Quantity.Balance(state,r)<0?Paint("#A04B38"):Green));
            panel.Children.Add(Text("每次完成扣减 "+Quantity.Fmt(r.quantityPerDone)+r.quantityUnit+"；推迟、跳过不会扣减。",12));
            if(Quantity.Balance(state,r)<0)panel.Children.Add(Text("记录数量不足，请核对实物后校准。",13));
            var dialog=Dialog("数量与记录",panel,600,740);var error=Label("",12,Paint("#A04B38"));
            // Applies a change, then closes, renders, syncs and reopens this dialog so it shows
            // fresh numbers. A thrown change keeps the dialog open with the error.
            Action<Action<Document>> change=action=>{try{store.Change(action);dialog.Close();Render();Sync();QuantityDetails(id);}catch(Exception e){error.Text=e.Message;}};
            if(r.quantityEnabled&&!r.archived) {
                var mode=new ComboBox{ItemsSource=new[]{"补充数量","校准实际剩余"},SelectedIndex=0};panel.Children.Add(mode);
                // Starts at the rule's usual refill amount, or 1 when none is set.
                var value=Input(panel,"数量（支持三位小数）",Quantity.Fmt(r.quantityRefill>0?r.quantityRefill:1));
                // Switching mode refills the box: the refill default for adding, or the current
                // balance (never below 0) for calibrating.
                mode.SelectionChanged+=(s,e)=>value.Text=Quantity.Fmt(mode.SelectedIndex==0?(r.quantityRefill>0?r.quantityRefill:1):Math.Max(0,Quantity.Balance(store.data.state,r)));
                // Parsed with the invariant culture, so "1.5" works and "1,5" fails with an error
                // message.
                panel.Children.Add(ActionButton("确认数量变更",()=>{try{var n=double.Parse(value.Text,CultureInfo.InvariantCulture);change(doc=>Quantity.Change(doc,r.id,mode.SelectedIndex==0?"add":"adjust",n,Engine.Now()));}catch(Exception e){error.Text=e.Message;}},true));
            }
            // Undo is offered only for a done occurrence with a recorded quantity entry on a rule
            // that is not archived.
            if(task.status=="done"&&Quantity.Last(state,id)!=null&&!r.archived)panel.Children.Add(ActionButton("撤销本次完成并恢复数量",()=>change(doc=>Quantity.Undo(doc,id,Engine.Now()))));
            panel.Children.Add(error);panel.Children.Add(Label("数量变更记录",17));foreach(var row in Quantity.History(state,r))panel.Children.Add(Text(row,13));dialog.ShowDialog();
        }
        private void DetailLine(StackPanel p,string name,string value) {
            var row=new StackPanel{Margin=new Thickness(0,0,0,14)};row.Children.Add(Label(name,10,Muted));var v=Label(value,13);v.Margin=new Thickness(0,4,0,0);row.Children.Add(v);p.Children.Add(row);
        }
        /// <summary>
        /// Sample data for render runs only, added to the temporary store.
        /// </summary>
        private void SeedPreview() {
            string[] titles={"整理本周项目计划","产品方案评审","阅读 30 分钟","预约牙齿检查","团队周会","备份重要文件","买一束鲜花","提交阶段总结"};
            // Item i is due days[i] days from today at hours[i]:00; for example, item 3 is due in
            // three days at 10:00, and item 2 repeats daily.
            int[] days={0,0,1,3,5,8,10,13};int[] hours={9,14,20,10,10,16,18,15};
            for(int i=0;i<titles.Length;i++) { var d=DateTime.Today.AddDays(days[i]).AddHours(hours[i]);
                var r=new Rule{id="preview"+i,title=titles[i],note=i==1?"确认交互流程与本周交付范围。\n会议前整理需要讨论的三个问题。":"",firstDue=Engine.Stamp(d),repeat=i==2?"daily":"once",ringtone="telephone"};store.data.state.rules.Add(r); }
            // After Ensure builds occurrences, the first one is marked done so the preview shows a
            // finished row.
            Engine.Ensure(store.data.state,Engine.Now());store.data.state.instances.First().status="done";
            // Selects the occurrence of the sample rule "preview1", so the preview shows a filled
            // details pane.
            selectedTask=store.data.state.instances.First(o=>o.ruleId=="preview1").id;
        }
        /// <summary>
        /// Editor for new and existing rules. planned presets the date and time.
        /// </summary>
        private void Edit(Rule original,DateTime? planned=null) {
            // A midnight start means "date only": today becomes now plus 5 minutes, another day
            // becomes 09:00. A week slot such as 14:00 is kept.
            DateTime start=planned??(filter=="calendar"?selectedDate:DateTime.Now.AddMinutes(5));if(start.TimeOfDay==TimeSpan.Zero)start=start.Date==DateTime.Today?DateTime.Now.AddMinutes(5):start.Date.AddHours(9);
            // Existing rules are edited as a JSON deep copy, so cancelling leaves the original
            // untouched.
            Rule r=original==null?new Rule{firstDue=Engine.Stamp(start)}:Store.Json.Deserialize<Rule>(Store.Json.Serialize(original));var panel=new StackPanel{Margin=new Thickness(26)};
            panel.Children.Add(Label(original==null?"安排一件重要的事":"编辑任务",22));panel.Children.Add(new Border{Height=18});
            var title=Input(panel,"任务名称",r.title);
            var note=Input(panel,"备注",r.note);note.AcceptsReturn=true;note.Height=72;note.TextWrapping=TextWrapping.Wrap;
            panel.Children.Add(Text("日期与时间",12));var when=new Grid{Margin=new Thickness(0,0,0,12)};when.ColumnDefinitions.Add(new ColumnDefinition());when.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(115)});
            var date=new DatePicker{SelectedDate=Engine.Date(r.firstDue).Date,SelectedDateFormat=DatePickerFormat.Short};
            var time=new TextBox{Text=Engine.Date(r.firstDue).ToString("HH:mm"),Margin=new Thickness(12,0,0,0)};Place(when,date,0,0);Place(when,time,0,1);panel.Children.Add(when);
            panel.Children.Add(Text("重复方式",12));var repeat=new ComboBox{ItemsSource=RepeatNames,SelectedIndex=Array.IndexOf(RepeatKeys,r.repeat)};panel.Children.Add(repeat);
            // Checkbox i maps to weekday number i, from 1 (Monday) to 7 (Sunday).
            var daysPanel=new WrapPanel();var checks=new List<CheckBox>();for(int i=1;i<=7;i++) { var c=new CheckBox{Content="周"+new[]{"一","二","三","四","五","六","日"}[i-1],IsChecked=r.weekdays.Contains(i)};checks.Add(c);daysPanel.Children.Add(c); }panel.Children.Add(daysPanel);
            var everyPanel=new StackPanel();var every=Input(everyPanel,"间隔天数（1—365）",r.everyDays.ToString());panel.Children.Add(everyPanel);
            var holidaysPanel=new StackPanel();var holidayChecks=new List<CheckBox>();var holidaysRow=new WrapPanel();for(int i=0;i<Engine.HolidayIds.Length;i++){var c=new CheckBox{Content=Engine.HolidayNames[i],IsChecked=r.holidayIds.Contains(Engine.HolidayIds[i]),Tag=Engine.HolidayIds[i]};holidayChecks.Add(c);holidaysRow.Children.Add(c);}holidaysPanel.Children.Add(holidaysRow);
            var lead=Input(holidaysPanel,"提前几天",r.leadDays.ToString());var offset=Input(holidaysPanel,"出发日期偏移天数（负数为提前）",r.departureOffset.ToString());
            var returns=new CheckBox{Content="同时提醒返程",IsChecked=r.returnTrip};holidaysPanel.Children.Add(returns);panel.Children.Add(holidaysPanel);
            // Combo index 2 (weekly) shows weekdays, 3 and 4 show the day interval, and 5
            // (holiday) shows the holiday options.
            Action change=()=>{daysPanel.Visibility=repeat.SelectedIndex==2?Visibility.Visible:Visibility.Collapsed;everyPanel.Visibility=repeat.SelectedIndex==3||repeat.SelectedIndex==4?Visibility.Visible:Visibility.Collapsed;holidaysPanel.Visibility=repeat.SelectedIndex==5?Visibility.Visible:Visibility.Collapsed;};
            repeat.SelectionChanged+=(s,e)=>change();change();
            var interval=Input(panel,"未完成时，每隔多少分钟再提醒（5—1440）",r.intervalMinutes.ToString());
            var windowStart=Input(panel,"每天允许提醒的开始时刻（HH:mm）",Clock(r.windowStart));var end=Input(panel,"每天允许提醒的结束时刻（HH:mm，可填24:00）",Clock(r.windowEnd));
            var sound=new CheckBox{Content="播放铃声",IsChecked=r.sound};panel.Children.Add(sound);
            var tone=new ComboBox{ItemsSource=Engine.ToneNames,SelectedIndex=Array.IndexOf(Engine.Tones,r.ringtone)};panel.Children.Add(tone);
            var seconds=Input(panel,"响铃时长（5—60 秒）",r.ringSeconds.ToString());
            panel.Children.Add(ActionButton("试听 5 秒",()=>{try{Play(Engine.Tones[tone.SelectedIndex],5);}catch(Exception e){MessageBox.Show(e.Message);}}));
            panel.Children.Add(Text("每日任务可选择今天已经过去的时间，今天从下一个半小时点开始提醒。",11));
            var quantityPanel=new StackPanel{Margin=new Thickness(8)};
            var quantityEnabled=new CheckBox{Content="启用数量管理",IsChecked=r.quantityEnabled};quantityPanel.Children.Add(quantityEnabled);
            var quantityFields=new StackPanel{Visibility=r.quantityEnabled?Visibility.Visible:Visibility.Collapsed};quantityPanel.Children.Add(quantityFields);
            quantityEnabled.Checked+=(s,e)=>quantityFields.Visibility=Visibility.Visible;quantityEnabled.Unchecked+=(s,e)=>quantityFields.Visibility=Visibility.Collapsed;
            // The starting quantity can be edited only before a quantity record exists; after that
            // it shows the balance read-only.
            var quantityInitial=Input(quantityFields,string.IsNullOrEmpty(r.quantityId)?"初始数量":"当前数量（到详情中补充或校准）",string.IsNullOrEmpty(r.quantityId)?"0":Quantity.Fmt(Quantity.Balance(store.data.state,r)));
            quantityInitial.IsReadOnly=!string.IsNullOrEmpty(r.quantityId);var quantityUnit=Input(quantityFields,"单位（片、个、份、斤、千克、毫升、次等）",r.quantityUnit);
            var quantityPerDone=Input(quantityFields,"每次完成扣减（支持三位小数）",Quantity.Fmt(r.quantityPerDone));var quantityRefill=Input(quantityFields,"常用补充数量（0 表示不设置）",Quantity.Fmt(r.quantityRefill));
            quantityFields.Children.Add(Text("仅完成时扣减，每天沿用剩余量；关闭后保留已有记录。",12));panel.Children.Add(new Expander{Header="高级选项 · 数量管理",Content=quantityPanel,Margin=new Thickness(0,8,0,12)});
            var error=Text("",14);error.Foreground=Paint("#A04B38");panel.Children.Add(error);
            var dialog=Dialog(original==null?"新建任务":"编辑任务",panel,570,780);
            panel.Children.Add(ActionButton("保存任务",()=>{
                try {
                    // The new first due time is the chosen date plus the parsed minute of the day.
                    if(date.SelectedDate==null)throw new Exception("请选择日期");int minute=ParseClock(time.Text,false);r.firstDue=Engine.Stamp(date.SelectedDate.Value.Date.AddMinutes(minute));r.timeMinutes=minute;r.title=title.Text.Trim();r.note=note.Text;r.repeat=RepeatKeys[repeat.SelectedIndex];
                    r.intervalMinutes=int.Parse(interval.Text);r.everyDays=int.Parse(every.Text);r.windowStart=ParseClock(windowStart.Text,false);r.windowEnd=ParseClock(end.Text,true);
                    // When no weekday is ticked and the repeat is not weekly, Monday is stored.
                    r.ringSeconds=int.Parse(seconds.Text);r.ringtone=Engine.Tones[tone.SelectedIndex];r.sound=sound.IsChecked==true;r.weekdays=checks.Select((c,i)=>new{c,i}).Where(x=>x.c.IsChecked==true).Select(x=>x.i+1).ToList();if(r.weekdays.Count==0&&r.repeat!="weekly")r.weekdays.Add(1);r.holidayIds=holidayChecks.Where(c=>c.IsChecked==true).Select(c=>(string)c.Tag).ToList();
                    r.leadDays=int.Parse(lead.Text);r.departureOffset=int.Parse(offset.Text);r.returnTrip=returns.IsChecked==true;r.quantityEnabled=quantityEnabled.IsChecked==true;r.quantityUnit=quantityUnit.Text.Trim();r.quantityPerDone=double.Parse(quantityPerDone.Text,CultureInfo.InvariantCulture);r.quantityRefill=double.Parse(quantityRefill.Text,CultureInfo.InvariantCulture);
                    // Holiday repeats need at least one imported or synced calendar.
                    Engine.Validate(r);if(r.repeat=="holiday"&&store.data.state.calendars.Count==0)throw new Exception("请先导入或同步年度假期日历");long now=Engine.Now();
                    // Past first times are rejected, except a daily rule for today, whose passed
                    // occurrence is handled in the change below.
                    if(r.repeat!="holiday"&&r.firstDue<=now){if(r.repeat!="daily"||Engine.Date(r.firstDue).Date!=DateTime.Today)throw new Exception("请选择未来时间；每日任务可选择今天已经过去的时刻");}
                    // Everything happens in one change: quantity setup, archiving the original,
                    // and adding the rule under a fresh id, so an edit replaces the series. For
                    // the half-hour step, 14:10 is minute 850, and (850/30+1)*30 = 870, which is
                    // 14:30; 14:30 itself moves to 15:00.
                    store.Change(d=>{Quantity.Setup(d,r,double.Parse(quantityInitial.Text,CultureInfo.InvariantCulture),now);if(original!=null)Engine.Archive(d,original.id);r.id=Engine.Id();r.archived=false;d.rules.Add(r);Engine.Ensure(d,now);
                        // Today's already-passed daily occurrence rings next at the following half-hour mark.
                        if(r.repeat=="daily")foreach(var o in d.instances.Where(o=>o.ruleId==r.id&&o.due<=now&&Engine.Date(o.due).Date==DateTime.Today))o.next=Engine.Allowed(Engine.At(now,((DateTime.Now.Hour*60+DateTime.Now.Minute)/30+1)*30),r);Engine.Log(d,r.title,"保存提醒",now);});selectedDate=Engine.Date(r.firstDue).Date;visibleMonth=new DateTime(selectedDate.Year,selectedDate.Month,1);selectedTask=store.data.state.instances.Where(o=>o.ruleId==r.id).Select(o=>o.id).FirstOrDefault()??"";StopSound();dialog.Close();Render();Sync();
                } catch(Exception e){error.Text=Cloud.Message(e is FormatException?"请检查数字及时间格式，例如 09:00":e.Message);error.BringIntoView();}
            },true));
            // Closing the editor stops any preview tone.
            dialog.Closed+=(s,e)=>StopSound();dialog.ShowDialog();
        }
        /// <summary>
        /// Minutes of the day to text: 545 gives "09:05", and 1440 gives "24:00".
        /// </summary>
        private static string Clock(int n) { return (n/60).ToString("00")+":"+(n%60).ToString("00"); }
        /// <summary>
        /// Only an end time accepts "24:00" (1440). Everything else must be an exact "HH:mm" from
        /// 00:00 to 23:59, or it throws.
        /// </summary>
        private static int ParseClock(string value,bool end) { if(end&&value.Trim()=="24:00")return 1440;DateTime d;if(!DateTime.TryParseExact(value.Trim(),"HH:mm",CultureInfo.InvariantCulture,DateTimeStyles.None,out d))throw new Exception("时间请填写 HH:mm，例如 09:00");return d.Hour*60+d.Minute; }
        /// <summary>
        /// Device sign-in: the app asks the service for an 8-digit code, the user confirms it on
        /// the phone, and polling picks up the resulting session and hands it to accept.
        /// </summary>
        private void PhoneLogin(Window owner,Func<Session,Task> accept) {
            var panel=new StackPanel{Margin=new Thickness(30)};
            panel.Children.Add(Label("用手机上的账号登录电脑",23));
            var lead=Label("手机已使用华为帐号登录？授权后，电脑会直接进入同一个账号，已有云端清单自动同步。",13,Muted);
            lead.Margin=new Thickness(0,12,0,20);panel.Children.Add(lead);
            // The default device name is cut to 80 characters.
            var defaultDevice="Windows · "+Environment.MachineName;TextBox device=Input(panel,"这台电脑的名称",defaultDevice.Length>80?defaultDevice.Substring(0,80):defaultDevice);
            var code=Label("正在获取登录码…",32,Green);code.FontFamily=new FontFamily("Consolas");code.TextAlignment=TextAlignment.Center;code.Margin=new Thickness(0,24,0,14);panel.Children.Add(code);
            var countdown=Label("",12,Muted);countdown.TextAlignment=TextAlignment.Center;panel.Children.Add(countdown);
            var steps=Label("1  将鸿蒙手机端升级至 0.9.3 并登录华为帐号\n\n2  手机：设置 → 账号与同步 → 授权电脑登录\n\n3  输入上面的 8 位登录码，核对后点“允许登录”",13);
            steps.Margin=new Thickness(0,26,0,20);panel.Children.Add(steps);
            panel.Children.Add(Label("登录码只在你自己的手机应用中输入。确认前请核对电脑名称；确认后此电脑可读取、修改当前账号的云端清单。",11,Muted));
            var status=Label("",12);status.Margin=new Thickness(0,16,0,10);panel.Children.Add(status);
            Window dialog=Dialog("华为帐号 · 手机授权",panel,540,720);dialog.Owner=owner;
            // request is the live code request. closed, busy and claiming keep ticks, refreshes
            // and the dialog close from overlapping.
            DeviceLoginStart request=null;bool closed=false,busy=false,claiming=false;DateTime deadline=DateTime.MinValue,lastPoll=DateTime.MinValue;
            // Cancelling is best effort; any error is ignored.
            Func<DeviceLoginStart,Task> cancel=async old=>{if(old!=null)try{await cloud.Send<object>(Cloud.ServiceOrigin,"/v1/auth/device/cancel",new{id=old.id,proof=old.proof},"");}catch{}};
            Button refresh=null;
            // Fetches a new code. It does nothing while a fetch, a poll or a claim is running.
            Func<Task> begin=async()=>{
                if(busy||claiming)return;
                busy=true;refresh.IsEnabled=false;
                // The previous request is dropped and cancelled before a new one starts.
                var previous=request;request=null;await cancel(previous);
                try{
                    status.Text="正在连接同步服务…";
                    var started=await cloud.Send<DeviceLoginStart>(Cloud.ServiceOrigin,"/v1/auth/device/start",new{device=device.Text.Trim()},"");
                    // If the dialog closed while the start request was running, the new code is
                    // cancelled at once.
                    if(closed){await cancel(started);return;}
                    // The code must be exactly 8 digits and the proof non-empty.
                    if(!Regex.IsMatch(started.code,"^[0-9]{8}$")||string.IsNullOrEmpty(started.proof))throw new Exception("登录码格式无效，请重试");
                    // The deadline is taken from expiresIn in UTC, and the code is shown as two
                    // groups of four.
                    request=started;deadline=DateTime.UtcNow.AddSeconds(started.expiresIn);code.Text=started.code.Substring(0,4)+"  "+started.code.Substring(4);
                    status.Text="等待手机确认，完成后电脑将自动登录。";device.IsReadOnly=true;
                }catch(Exception e){status.Text=Cloud.Message(e.Message);code.Text="暂未取得登录码";}
                finally{busy=false;refresh.IsEnabled=true;}
            };
            // Refresh is enabled again only in begin's finally block.
            refresh=ActionButton("重新获取登录码",async()=>await begin());panel.Children.Add(refresh);
            panel.Children.Add(ActionButton("取消",()=>dialog.Close()));
            // Ticks every second for the countdown; polling is throttled separately.
            var timer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(1)};
            timer.Tick+=async(s,e)=>{
                if(closed||request==null||busy||claiming)return;
                // For example, 125 seconds left shows "2:05".
                int left=(int)(deadline-DateTime.UtcNow).TotalSeconds;
                countdown.Text=left<=0?"登录码已过期，请重新获取":"有效期剩余 "+(left/60)+":"+(left%60).ToString("00");
                // An expired code is cancelled and ticks go quiet until refreshed.
                if(left<=0){var expired=request;request=null;await cancel(expired);return;}
                // Polls at most once every 3 seconds.
                if((DateTime.UtcNow-lastPoll).TotalSeconds<3)return;
                lastPoll=DateTime.UtcNow;busy=true;var pending=request;
                try{
                    var result=await cloud.Send<OAuthResult>(Cloud.ServiceOrigin,"/v1/auth/device/poll",new{id=pending.id,proof=pending.proof},"");
                    if(result.status=="ready"&&result.session!=null){
                        result.session.server=Cloud.ServiceOrigin;
                        // A session for a closed dialog or a replaced request is logged out
                        // straight away, not used.
                        if(closed||request!=pending){await cloud.Send<object>(Cloud.ServiceOrigin,"/v1/auth/logout",new{},result.session.token);return;}
                        // claiming blocks further ticks and refreshes, and the timer stops for
                        // good.
                        claiming=true;request=null;timer.Stop();Exception failure=null;
                        // The dialog closes before accept runs, so the closed flag is set during
                        // the claim.
                        try{dialog.Close();await accept(result.session);}catch(Exception ex){failure=ex;}
                        // If accept fails, the new server session is logged out and the user told.
                        if(failure!=null){await cloud.Send<object>(Cloud.ServiceOrigin,"/v1/auth/logout",new{},result.session.token);MessageBox.Show(Cloud.Message(failure.Message),"登录未完成");}
                    }
                    else if(result.status!="pending"){request=null;code.Text=result.status=="expired"?"登录码已过期":"请求已结束";status.Text=result.status=="denied"?"手机已拒绝或电脑已取消，可重新获取登录码。":"请重新获取登录码后再试。";}
                }catch(Exception ex){status.Text=Cloud.Message(ex.Message);}
                finally{busy=false;}
            };
            // Polling starts together with the first code request once the dialog is shown.
            dialog.Loaded+=async(s,e)=>{timer.Start();await begin();};
            // Closing marks the flow closed, stops polling and cancels any code still open.
            dialog.Closed+=async(s,e)=>{closed=true;timer.Stop();var open=request;request=null;await cancel(open);};
            dialog.ShowDialog();
        }
    }
}
