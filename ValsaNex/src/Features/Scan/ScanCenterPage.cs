/*
 * Shows every scan area that ScanCenter.LoadAsync returns as a page of themed sections, with state
 * counts, filter buttons, expandable rows and setup tiles. Outside events (job, scan-center, vault
 * and summary changes) call Request, which marks the page dirty and restarts a 350 ms debounce
 * timer. When the timer fires, ReloadAsync fetches the areas and calls Build. Build redraws the
 * whole list from the cached _areas, and so do filter and row clicks without a reload. _open
 * (expanded rows), _filter and _anchors are shared between Build, Row and TestShowGroup, and a
 * one-second timer refreshes only the header while the page is visible.
 */
using ValsaNex.Core;
using ValsaNex.Features.Inventory;
using ValsaNex.Features.Linux;
using ValsaNex.Features.Vault;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using ICO = ValsaNex.Core.Icons;
namespace ValsaNex.Features.Scan {
[Page("scans","Scan-Center","\uE895",40,Group="Start")]
public sealed partial class ScanCenterPage:UserControl,IPage,ISmokePage{
/// <summary>
/// _sig stores the running-scan signature from the last Build, so Jobs.Changed can skip an
/// immediate rebuild when nothing started or stopped.
/// </summary>
readonly StackPanel _root,_list=new();string _sig="";
readonly TextBlock _summary,_counts;
readonly WrapPanel _filters;
readonly ProgressBar _allBar;
readonly Button _all,_cancelAll;
/// <summary>
/// _debounce merges a burst of requests into one reload 350 ms after the last request; _tick
/// redraws the header each second so the elapsed run-all time keeps counting.
/// </summary>
readonly DispatcherTimer _debounce,_tick;
/// <summary>
/// Keys of expanded rows; they survive every Build because only the row click and TestShowGroup
/// change them, and running areas are added but never removed automatically.
/// </summary>
readonly HashSet<string> _open=new();
/// <summary>
/// Cleared and refilled on each Build; maps area keys and vendor-group keys to their row or tile so
/// TestShowGroup can scroll to them.
/// </summary>
readonly Dictionary<string,FrameworkElement> _anchors=new();
string _filter="all";
/// <summary>
/// _dirty starts true so the first time the page becomes visible it loads; _loading keeps two
/// ReloadAsync calls from overlapping.
/// </summary>
bool _dirty=true,_loading;List<ScanCenter.Area> _areas=new();
public ScanCenterPage(){
_root=new StackPanel{Margin=new Thickness(0,0,14,12)};
_summary=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,0),FontSize=13};
_counts=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,10,0,6),FontSize=13};
_filters=new WrapPanel{Margin=new Thickness(0,0,0,6)};
// Kopf mit allen Aktionen - ganz oben.
var head=new StackPanel{Margin=new Thickness(0,0,0,6)};
head.Children.Add(Icons.Titled("\uE895",new TextBlock{Text="Scan-Center",Style=(Style)Application.Current.FindResource("PageTitle")}));
head.Children.Add(new TextBlock{Text=
Lang.T("Alle Scans an einem Ort: Zustand, letzter Lauf und Start mit den gespeicherten Einstellungen – ein Klick auf eine Zeile zeigt Zugänge, Auswahl und alle Knöpfe. Alle Scans lesen nur; Kennwörter kommen aus dem Tresor. Andere Seiten können während der Scans normal genutzt werden."),
Style=(Style)Application.Current.FindResource("Muted")});
_allBar=new ProgressBar{Height=4,IsIndeterminate=true,Margin=new Thickness(0,6,0,0),Visibility=Visibility.Collapsed};
_all=ScanUi.Button(Lang.T("Alles neu scannen …"),true,190);
_cancelAll=ScanUi.Button(Lang.T("Alle abbrechen"),false,130);
_debounce=new DispatcherTimer{Interval=System.TimeSpan.FromMilliseconds(350)};
_tick=new DispatcherTimer{Interval=System.TimeSpan.FromSeconds(1)};
var acts=new WrapPanel{Margin=new Thickness(0,10,0,0)};
// The text given to ScanUi.Button is replaced by this panel, which puts the icon in front of the
// same label.
var allContent=new StackPanel{Orientation=Orientation.Horizontal};
allContent.Children.Add(new TextBlock{Text="\uE895",FontFamily=ICO.Font,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(0,0,8,0)});
allContent.Children.Add(new TextBlock{Text=Lang.T("Alles neu scannen …")});
_all.Content=allContent;
_all.Margin=new Thickness(0,0,8,6);_cancelAll.Margin=new Thickness(0,0,8,6);
acts.Children.Add(_all);acts.Children.Add(_cancelAll);
var wizard=ScanUi.Button(Lang.T("Einrichtungsassistent …"),false,170);
wizard.Margin=new Thickness(0,0,8,6);
var jobsB=ScanUi.Button(Lang.T("Laufende Scans …"),false,140);
jobsB.Margin=new Thickness(0,0,8,6);
acts.Children.Add(wizard);acts.Children.Add(jobsB);
head.Children.Add(acts);
head.Children.Add(_allBar);head.Children.Add(_summary);head.Children.Add(_counts);head.Children.Add(_filters);
_root.Children.Add(head);
_root.Children.Add(_list);
Content=new ScrollViewer{Content=_root,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,
HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
// All handlers are wired once here; none are detached, and every rebuild reuses them.
_all.Click+=async(_,_)=>await ScanCenter.ConfirmAndRunAllAsync(Window.GetWindow(this));
_cancelAll.Click+=async(_,_)=>{
if(MessageBox.Show(Window.GetWindow(this),Lang.T("Alle laufenden Scans abbrechen? Bereits übernommene Ergebnisse bleiben erhalten."),
Lang.T("Alle abbrechen"),MessageBoxButton.YesNo,MessageBoxImage.Question)==MessageBoxResult.Yes)await ScanCenter.CancelAllAsync();
};
// Request runs after the wizard closes even when no ScanStartup instance exists, so the page
// reloads in either case.
wizard.Click+=async(_,_)=>{if(ScanStartup.Instance!=null)await ScanStartup.Instance.ShowWizardAsync(null);Request();};
jobsB.Click+=(_,_)=>JobsWindow.ShowAll(Window.GetWindow(this));
_debounce.Tick+=async(_,_)=>{_debounce.Stop();await ReloadAsync();};
_tick.Tick+=(_,_)=>UpdateHeader();
// Rebuilds from the cached areas right away only when the running set changes, for example
// "ad|False" becoming "ad,vm|False"; a fresh load is requested either way.
Jobs.Changed+=_=>{if(Sig()!=_sig){if(IsVisible)Build();Request();}};
// BeginInvoke moves the work onto the UI dispatcher before the page touches its controls; the
// immediate Build shows the new state before the debounced reload replaces _areas.
ScanCenter.Changed+=()=>Dispatcher.BeginInvoke(new System.Action(()=>{if(IsVisible)Build();Request();}));
CredentialVault.Changed+=()=>Dispatcher.BeginInvoke(new System.Action(Request));
AppState.SummaryChanged+=()=>Dispatcher.BeginInvoke(new System.Action(Request));
// Request does nothing but set _dirty while the page is hidden, so this is where changes made
// while hidden get loaded; the header timer runs only while visible.
IsVisibleChanged+=(_,_)=>{
if(IsVisible&&_dirty)Request();
if(IsVisible){_tick.Start();return;}_tick.Stop();
};
}
/// <summary>
/// Only marks the data stale; the reload happens when the page next becomes visible or the next
/// Request fires while it is visible.
/// </summary>
public void Invalidate(){_dirty=true;}
internal void TestShowFirewalls()=>TestShowGroup("firewalls");
// Aufklappen + Hereinscrollen einer Karte bzw. Gruppe.
internal void TestShowGroup(string key){
var g=VendorGroups.All.FirstOrDefault(x=>x.Key==key);
var keys=g==null?new List<string>{key}
:_areas.Where(a=>g.Has(a.Key)&&Used(a)).Select(a=>a.Key).ToList();
if(keys.Count>0&&keys.Count(_open.Add)>0){_filter="all";Build();}
if(!(_anchors.TryGetValue(key,out var el)&&Content is ScrollViewer svv))return;
// Forces layout so that rows created by the Build above have positions before TransformToAncestor
// measures them.
svv.UpdateLayout();
var pos=el.TransformToAncestor(_root).Transform(new Point(0,0));
// Scrolls so the target sits 8 px below the top edge, clamped at 0 for elements near the top.
svv.ScrollToVerticalOffset(System.Math.Max(0,pos.Y-8));
}
public async Task ShowAsync(object? arg){
await ReloadAsync();
// Strips the five-character "card:" prefix, so "card:firewalls" targets the key "firewalls".
if(arg is string s&&s.StartsWith("card:"))TestShowGroup(s[5..]);
}
// Smoke: zwei Ansichten nacheinander prüfen.
public IEnumerable<object?> SmokeArgs(){yield return"card:virt";yield return"card:firewalls";}
/// <summary>
/// Stop followed by Start restarts the full 350 ms interval, so a steady stream of requests keeps
/// postponing the reload.
/// </summary>
void Request(){_dirty=true;if(!IsVisible)return;_debounce.Stop();_debounce.Start();}
async Task ReloadAsync(){
// A reload that arrives during a load only sets _dirty; _dirty is cleared before loading, so
// changes that arrive while loading set it again and trigger the follow-up request below.
if(_loading){_dirty=true;return;}_loading=true;_dirty=false;
// On failure the message is logged and the previous _areas and list stay on screen unchanged.
try{_areas=await ScanCenter.LoadAsync();Build();}
catch(System.Exception ex){Log.Write("Scan-Center: "+ex.Message);}
finally{_loading=false;}
// Während des Ladens eingegangene Änderungen holen jetzt nach.
if(_dirty&&IsVisible)Request();
}
/// <summary>
/// The cancel-all button is enabled while any single scan runs or a run-all is active; starting a
/// run-all is blocked while one is already active.
/// </summary>
void UpdateHeader(){
bool any=ScanCenter.Keys.Any(k=>ScanCenter.IsRunning(k));
_cancelAll.IsEnabled=any||ScanCenter.RunAllActive;
_all.IsEnabled=!ScanCenter.RunAllActive;
_allBar.Visibility=ScanCenter.RunAllActive?Visibility.Visible:Visibility.Collapsed;
var t=ScanCenter.RunAllSummary;
// Minutes are whole total minutes and seconds the remainder, so 3725 s elapsed shows as " · seit
// 62:05".
if(ScanCenter.RunAllActive)t+=Lang.F(" · seit {0}:{1:00}",(int)(System.DateTime.Now-ScanCenter.RunAllStarted).TotalMinutes,(System.DateTime.Now-ScanCenter.RunAllStarted).Seconds);
_summary.Text=t;_summary.Visibility=t.Length>0?Visibility.Visible:Visibility.Collapsed;
// Colour rule: an active run-all shows Info; otherwise a RunAllOk of true shows Ok, false shows
// High, and null shows ForeMuted.
_summary.Foreground=!ScanCenter.RunAllActive&&ScanCenter.RunAllOk!=true?(ScanCenter.RunAllOk==false?Theme.High:Theme.ForeMuted)
:ScanCenter.RunAllActive?Theme.Info:Theme.Ok;
}
/// <summary>
/// Running keys in ScanCenter.Keys order, then "|" and the run-all flag, for example "ad,vm|True".
/// </summary>
static string Sig()=>string.Join(",",ScanCenter.Keys.Where(ScanCenter.IsRunning))+"|"+ScanCenter.RunAllActive;
// Bereiche, die in diesem Setup keine Rolle spielen, stehen kompakt im Einrichtungsteil -
// nicht als Liste mit "nicht verwendet" am Kopf.
static bool Used(ScanCenter.Area a)=>a.Configured||a.Last.Length>0||ScanCenter.IsRunning(a.Key)||a.Key is"ad"or"scan";
/// <summary>
/// Only used areas that are not running can need action: they need it when not ready or when their
/// last run failed.
/// </summary>
static bool NeedsAction(ScanCenter.Area a)=>Used(a)&&!ScanCenter.IsRunning(a.Key)?(!a.Ready||a.LastOk==false):false;
/// <summary>
/// Ready means used and not needing action, so a running area counts as ready.
/// </summary>
static bool IsReady(ScanCenter.Area a)=>Used(a)&&!NeedsAction(a);
/// <summary>
/// An unknown filter value behaves like "all".
/// </summary>
bool Visible(ScanCenter.Area a)=>_filter switch{"action"=>NeedsAction(a),"ready"=>IsReady(a),"off"=>!Used(a),_=>true};
/// <summary>Baut die Liste auf und zeigt an, was Handlung braucht oder bereit ist.</summary>
void Build(){
// The signature is captured before drawing, so Jobs.Changed compares against what is actually on
// screen.
_sig=Sig();UpdateHeader();
_list.Children.Clear();_anchors.Clear();
var owner=Window.GetWindow(this);
// Automatisch aufklappen, was gerade läuft.
foreach(var a in _areas)if(ScanCenter.IsRunning(a.Key))_open.Add(a.Key);
// AD und Scan zählen auch als eingerichtet, wenn noch nichts gelesen wurde.
// Anbietergruppen (z.B. mehrere Firewall-Marken): immer nur EIN Teil zählen -
// zeigt eine Gruppe gar nichts, bleibt ein Platzhalter stehen.
var all=new List<ScanCenter.Area>();
// Holds vendor-group keys that already have a placeholder in the counts.
var grouped=new HashSet<string>();
foreach(var a in _areas){
var vg=VendorGroups.OfArea(a.Key);
// An unused member of a vendor group is counted only when no member of its group is used, and then
// only the first such member stands in for the group. When any member is used, the unused ones
// drop out of the counts, so a three-vendor group with one used member counts just that one.
if(vg!=null&&!Used(a)){
if(!_areas.Any(x=>vg.Has(x.Key)&&Used(x))&&grouped.Add(vg.Key))all.Add(a);
}else all.Add(a);
}
// The counts come from the de-duplicated list, while the sections below read _areas directly and
// apply the same grouping rules themselves.
int ready=all.Count(IsReady),action=all.Count(NeedsAction),off=all.Count(a=>!Used(a)),running=all.Count(a=>ScanCenter.IsRunning(a.Key));
_counts.Inlines.Clear();
// Puts a separator before every part except the first, and sets a part bold only when its count is
// above zero and its colour is not the muted one.
void step(int n,string text,Brush b){
if(_counts.Inlines.Count>0)_counts.Inlines.Add(new Run("   ·   "){Foreground=Theme.ForeMuted});
_counts.Inlines.Add(new Run($"{n} {text}"){Foreground=b,
FontWeight=n>0&&b!=Theme.ForeMuted?FontWeights.SemiBold:FontWeights.Normal});
}
if(running>0)step(running,Lang.T("läuft"),Theme.Info);
step(ready,Lang.T("bereit"),ready>0?Theme.Ok:Theme.ForeMuted);
// When Lang.IsEn is true the translated label is lowercased; otherwise the German text is used as
// written.
step(action,Lang.IsEn?Lang.T("Handlung nötig").ToLowerInvariant():"Handlung nötig",action>0?Theme.High:Theme.ForeMuted);
step(off,Lang.T("nicht eingerichtet"),Theme.ForeMuted);
_filters.Children.Clear();
// Each filter button is highlighted when it matches _filter; a click only changes the filter and
// redraws from the cached areas.
foreach(var(key,name,count)in new[]{("all","Alle",all.Count),("action","Handlung nötig",action),("ready","Bereit",ready),("off","Nicht eingerichtet",off)}){
var b=ScanUi.Button($"{name} ({count})",_filter==key,0);
b.Margin=new Thickness(0,0,8,4);b.Padding=new Thickness(12,3,12,3);
b.Click+=(_,_)=>{_filter=key;Build();};
_filters.Children.Add(b);
}
// Zuerst das, was gerade zählt: eingerichtete Bereiche je Themenfeld gruppiert.
// Themenfelder in fester Reihenfolge.
foreach(var(title,keys)in Sections){
// Rows follow the order of the keys in Sections; keys that are missing from _areas, unused, or
// hidden by the filter are dropped.
var inSec=keys.Select(k=>_areas.FirstOrDefault(a=>a.Key==k)).Where(a=>a!=null&&Used(a)&&Visible(a)).ToList();
// Anbietergruppen (Firewalls): mehrere Marken ersetzen sich gegenseitig - im
// Haupt steht der Menü-Knopf darüber.
var groupsHere=VendorGroups.All.Where(g=>keys.Any(g.Has)&&_areas.Any(a=>g.Has(a.Key)&&Used(a))).ToList();
// A section with no visible rows is skipped entirely, together with its group buttons.
if(inSec.Count==0)continue;
var sec=new StackPanel{Margin=new Thickness(0,12,0,0)};
var head=new DockPanel{Margin=new Thickness(2,0,0,6)};
// Aktionsknöpfe gehören zum Thema - rechts im Feldkopf, nicht im Fuß.
var secActs=new StackPanel{Orientation=Orientation.Horizontal};
foreach(var g in groupsHere){
var fws=_areas.Where(a=>g.Has(a.Key)).ToList();
var all0=fws.Where(Used).ToList();
// "Run whole group" appears only with more than one used member; it is enabled when one of them is
// ready and idle and no run-all is active.
if(all0.Count>1){
var alle=SmallLink(g.AllText,()=>ScanCenter.RunGroupAsync(g));
alle.IsEnabled=all0.Any(a=>a.Ready&&!ScanCenter.IsRunning(a.Key))&&!ScanCenter.RunAllActive;
secActs.Children.Add(alle);
}
// The add link appears while the group still has unused vendors; its menu opens below the link
// itself.
if(all0.Count<fws.Count){
var add=SmallLink(g.AddText+" …",null);
add.Click+=(_,_)=>AddMenu(g,add,fws,owner).IsOpen=true;
secActs.Children.Add(add);
}
}
// The actions are docked right before the title is added, so the title, as the last child, fills
// the remaining width.
DockPanel.SetDock(secActs,Dock.Right);head.Children.Add(secActs);
head.Children.Add(new TextBlock{Text=Lang.D(title).ToUpperInvariant(),FontSize=11.5,
FontWeight=FontWeights.SemiBold,Foreground=Theme.ForeMuted,VerticalAlignment=VerticalAlignment.Center});
sec.Children.Add(head);
var wrap=new Border{CornerRadius=new CornerRadius(8),BorderThickness=new Thickness(1),
BorderBrush=Theme.Line,Background=Theme.Card};
var stack=new StackPanel();
for(int i=0;i<inSec.Count;i++){
// The last flag lets Row drop the bottom border of the final row inside the rounded card.
var row=Row(inSec[i],owner,i==inSec.Count-1);
stack.Children.Add(row);_anchors[inSec[i].Key]=row;
var grp0=VendorGroups.OfArea(inSec[i].Key);
// The first row of a group in section order becomes the group's scroll target; ContainsKey keeps
// later rows from replacing it.
if(grp0!=null&&!_anchors.ContainsKey(grp0.Key))_anchors[grp0.Key]=row; // ein Team, ein Zieleinstieg
}
wrap.Child=stack;sec.Children.Add(wrap);
_list.Children.Add(sec);
}
// Setup tiles appear only under the "all" and "off" filters.
if(_filter is"all"or"off"){
var rest=new WrapPanel();
// Anbieter einer Gruppe ergänzen sich nicht - je Gruppe höchstens ein Platzhalter.
var shownGroups=new HashSet<string>();
// Themen-Reihenfolge wie im Hauptteil - Platzhalter folgen der Feldordnung.
foreach(var(_,keys)in Sections)foreach(var ak in keys){
// Only keys listed in Sections are drawn, so an area whose key is not in Sections is counted above
// but gets neither a row nor a tile.
var a=_areas.FirstOrDefault(x=>x.Key==ak);
if(a==null||Used(a))continue;
var grp=VendorGroups.OfArea(ak);
if(grp!=null){
// Skips the group when any member is already shown as a row, and shows at most one tile per group.
if(_areas.Any(x=>grp.Has(x.Key)&&Used(x)))continue; // Team ist schon im Hauptteil
if(!shownGroups.Add(grp.Key))continue;
var fws=_areas.Where(x=>grp.Has(x.Key)).ToList();
// tile is declared before it is assigned so the click lambda can use the Border as the menu's
// placement target.
Border? tile=null;
tile=Tile(grp.Glyph,grp.Title,string.Join(" · ",grp.Vendors.Select(v=>v.Short??v.Title)),
grp.AddText+" …",()=>{if(tile!=null)AddMenu(grp,tile,fws,owner).IsOpen=true;return Task.CompletedTask;});
rest.Children.Add(tile);_anchors[grp.Key]=tile;
continue;
}
var st=ScanStartup.Instance;
// Linux uses its own setup opener when one is set. Otherwise a "settings" action, or a non-"setup"
// action with a registered job opener, opens the job, and everything else opens the wizard at the
// area's step.
var t=Tile(a.Glyph,a.Title,a.Reason,Lang.T("Einrichten …"),()=>a.Key=="linux"&&LinuxStartup.OpenSetup is{} setup?setup():a.Action=="settings"
||(a.Action!="setup"&&Jobs.HasOpener(a.Key))?Jobs.OpenAsync(a.Key)
:st!=null?st.ShowWizardAsync(a.WizardStep):Task.CompletedTask);
rest.Children.Add(t);_anchors[ak]=t;
}
if(rest.Children.Count>0){
var sec=new StackPanel{Margin=new Thickness(0,16,0,0)};
sec.Children.Add(new TextBlock{Text=Lang.T("NOCH NICHT EINGERICHTET"),FontSize=11.5,FontWeight=FontWeights.SemiBold,
Foreground=Theme.ForeMuted,Margin=new Thickness(2,0,0,6)});
sec.Children.Add(rest);_list.Children.Add(sec);
}
}
// With nothing drawn, the "action" filter shows an all-done message and every other filter shows a
// plain empty notice.
if(_list.Children.Count==0)
_list.Children.Add(new TextBlock{Text=_filter=="action"
?Lang.T("✓  Nichts zu tun – alle eingerichteten Scans sind bereit.")
:Lang.T("Keine Scans in dieser Auswahl."),
Margin=new Thickness(2,14,0,0),Foreground=Theme.ForeMuted,FontSize=13});
}
// Themenfelder in fester Reihenfolge mit ihren Bereichen.
static readonly (string Section,string[] Keys)[] Sections={
("Server & Identität",new[]{"ad","scan","linux","bmc"}),
("Netzwerk & Sicherheit",new[]{"net","unifi","scc","sophos","pfsense"}),
("Virtualisierung & Speicher",new[]{"vm","proxmox","hyperv","storage","veeamrest"}),
("Cloud-Dienste",new[]{"entra","duo","printix"}),
};
// Kleiner Knopf im Feldkopf einer Gruppe.
static Button SmallLink(string text,System.Func<Task>? act){
var b=ScanUi.Button(text,false,0);
b.Margin=new Thickness(8,0,0,0);
b.Padding=new Thickness(10,2,10,2);b.FontSize=12;
if(act!=null)b.Click+=async(_,_)=>{
try{await act();}catch(System.Exception ex){Log.Write("Scan-Center: "+ex.Message);}
};
return b;
}
/// <summary>
/// Tiles are 250 px wide, so the wrap panel flows them into columns; the description is cut at
/// about two lines and shown in full in its tooltip.
/// </summary>
Border Tile(string glyph,string title,string text,string button,System.Func<Task> act){
var wrap=new Border{Width=250,MinHeight=96,Padding=new Thickness(12,10,12,10),
Margin=new Thickness(0,0,10,10),CornerRadius=new CornerRadius(8),BorderThickness=new Thickness(1),
BorderBrush=Theme.Line,Background=Theme.Card};
var stack=new StackPanel();
var head=new TextBlock{FontWeight=FontWeights.SemiBold,FontSize=13.5,TextTrimming=TextTrimming.CharacterEllipsis};
head.Inlines.Add(new Run(glyph+"  "){FontFamily=ICO.Font,Foreground=Theme.ForeMuted});
head.Inlines.Add(new Run(title));
stack.Children.Add(head);
if(!string.IsNullOrEmpty(text))stack.Children.Add(new TextBlock{Text=text,FontSize=12,Opacity=0.75,
TextWrapping=TextWrapping.Wrap,MaxHeight=34,TextTrimming=TextTrimming.CharacterEllipsis,
Margin=new Thickness(0,3,0,0),ToolTip=text});
var b=ScanUi.Button(button,false,0);
b.Margin=new Thickness(0,8,0,0);
b.Padding=new Thickness(12,3,12,3);b.HorizontalAlignment=HorizontalAlignment.Left;
// The page reloads after the action whether it succeeded or failed.
b.Click+=async(_,_)=>{try{await act();}catch(System.Exception ex){Log.Write("Scan-Center: "+ex.Message);}Request();};
stack.Children.Add(b);
wrap.Child=stack;
return wrap;
}
/// <summary>Eine Zeile: Zustandspunkt, Name, Chip, Hauptknopf und Pfeil;
/// ein Klick auf die Zeile klappt die Details auf oder zu.</summary>
FrameworkElement Row(ScanCenter.Area a,Window owner,bool last){
bool running=ScanCenter.IsRunning(a.Key);
bool open=_open.Contains(a.Key);
var outer=new StackPanel();
var row=new Border{Padding=new Thickness(12,9,10,9),Background=Brushes.Transparent,Cursor=Cursors.Hand,
BorderThickness=new Thickness(0,0,0,last&&!open?0:1),BorderBrush=Theme.Line};
var grid=new Grid();
foreach(var w in new[]{GridLength.Auto,new GridLength(1,GridUnitType.Star),
GridLength.Auto,GridLength.Auto,GridLength.Auto})
grid.ColumnDefinitions.Add(new ColumnDefinition{Width=w});
// Dot colour: Info while running, Ok when no action is needed, Crit when the last run failed, and
// High for any other action case.
var db=new Ellipse{Width=9,Height=9,Margin=new Thickness(0,6,10,0),VerticalAlignment=VerticalAlignment.Top,
Fill=running?Theme.Info:(!NeedsAction(a)?Theme.Ok:a.LastOk==false?Theme.Crit:Theme.High)};
grid.Children.Add(db);
var text=new StackPanel{VerticalAlignment=VerticalAlignment.Center};
var head=new TextBlock{FontSize=14,FontWeight=FontWeights.SemiBold,TextTrimming=TextTrimming.CharacterEllipsis};
head.Inlines.Add(new Run(a.Glyph+"  "){FontFamily=ICO.Font,Foreground=Theme.Accent});
head.Inlines.Add(new Run(a.Title));
text.Children.Add(head);
var sub=new TextBlock{FontSize=12.5,TextTrimming=TextTrimming.CharacterEllipsis,Margin=new Thickness(0,1,0,0)};
if(a.Inventory.Length>0)sub.Inlines.Add(new Run(a.Inventory)
{Foreground=Theme.ForeMuted});
if(a.Last.Length>0){
if(sub.Inlines.Count>0)sub.Inlines.Add(new Run("  ·  ")
{Foreground=Theme.ForeMuted});
sub.Inlines.Add(new Run(a.Last)
{Foreground=a.LastOk==false?Theme.High:Theme.ForeMuted});
}
// The reason appears in the subtitle only when there is neither inventory nor last-run text, and
// it is highlighted when the area is not ready.
if(sub.Inlines.Count==0&&a.Reason.Length>0)
sub.Inlines.Add(new Run(a.Reason)
{Foreground=a.Ready?Theme.ForeMuted:Theme.High});
// Trim removes the blank lines left when inventory or last-run text is empty.
sub.ToolTip=(a.Inventory+"\n"+a.Last+(a.Reason.Length>0?"\n"+a.Reason:"")).Trim();
if(sub.Inlines.Count>0)text.Children.Add(sub);
// Nur in der Zeile, die gerade läuft (Fortschrittsstreifen); der aufgeklappte Bereich trägt darüber hinaus.
if(running&&!open)text.Children.Add(new ProgressBar{Height=3,IsIndeterminate=true,Margin=new Thickness(0,5,0,0)});
Grid.SetColumn(text,1);grid.Children.Add(text);
// While running, the chip is taken from a temporary Area that carries only the "läuft" info chip.
var chip=ScanAllWindow.ChipOf(running?new ScanCenter.Area{Chip=Lang.T("läuft"),ChipKind="info"}:a);
chip.VerticalAlignment=VerticalAlignment.Center;Grid.SetColumn(chip,2);grid.Children.Add(chip);
var primary=PrimaryButton(a,owner,running);
if(primary!=null){
primary.Margin=new Thickness(12,0,0,0);
primary.Padding=new Thickness(12,3,12,3);primary.MinWidth=120;primary.VerticalAlignment=VerticalAlignment.Center;
Grid.SetColumn(primary,3);grid.Children.Add(primary);
}
// Pfeil sichert die Fläche rechts als Klickziel.
var chev=new TextBlock{Text=open?"\uE70E":"\uE70D",FontFamily=ICO.Font,FontSize=12,Foreground=Theme.ForeMuted,
Margin=new Thickness(12,0,2,0),VerticalAlignment=VerticalAlignment.Center,
ToolTip=open?Lang.T("Details zuklappen"):Lang.T("Details: Zugänge, Auswahl, alle Knöpfe")};
Grid.SetColumn(chev,4);grid.Children.Add(chev);
row.Child=grid;
row.MouseEnter+=(_,_)=>row.Background=Theme.Line;
row.MouseLeave+=(_,_)=>row.Background=Brushes.Transparent;
// Toggles the row and redraws; a click that starts inside any button is ignored, so pressing the
// primary button does not also expand or collapse the row.
row.MouseLeftButtonUp+=(_,e)=>{
// Der rechte Knopf führt selbst aus - die ganze Zeile darf nebenbei nichts auslösen.
if(e.OriginalSource is DependencyObject d&&Grids.FindParent<ButtonBase>(d)!=null)return;
if(!_open.Remove(a.Key))_open.Add(a.Key);
Build();
};
outer.Children.Add(row);
if(open){
var frame=new Border{Padding=new Thickness(31,4,12,12),BorderThickness=new Thickness(0,0,0,last?0:1),
BorderBrush=Theme.Line,Background=Theme.Back.Clone() is{}ib?WithOpacity(ib,0.35):null};
frame.Child=Details(a,owner,running);
outer.Children.Add(frame);
}
return outer;
}
/// <summary>
/// Works on a clone so the shared theme brush is left untouched; Freeze makes the copy read-only.
/// </summary>
static Brush WithOpacity(Brush b,double o){var c=b.Clone();c.Opacity=o;c.Freeze();return c;}
/// <summary>
/// The primary button depends on a.Action: login, unlock, setup, scan or settings; any other value
/// returns null, and Row then leaves column 3 empty.
/// </summary>
Button? PrimaryButton(ScanCenter.Area a,Window owner,bool running){
var st=ScanStartup.Instance;
// Every primary button logs a failure and shows it in a warning dialog, then requests a reload
// either way.
Button brief(string text,System.Func<Task> fn){
var btn=ScanUi.Button(text,true,0);
btn.Click+=async(_,_)=>{
try{await fn();}catch(System.Exception ex){Log.Write("Scan-Center: "+ex.Message);MessageBox.Show(owner,ex.Message,a.Title,MessageBoxButton.OK,MessageBoxImage.Warning);}
Request();};
return btn;
}
switch(a.Action){
case"login":return brief(Lang.T("Anmelden …"),()=>st!=null?st.ShowLoginAsync():Task.CompletedTask);
case"unlock":return brief(Lang.T("Tresor entsperren …"),()=>
VaultService.EnsureUnlocked(owner)?VaultService.ApplyToEngineAsync():Task.CompletedTask);
case"setup":return brief(Lang.T("Einrichten …"),()=>a.Key=="linux"&&LinuxStartup.OpenSetup is{} setup?
setup():st!=null?st.ShowWizardAsync(a.WizardStep):Task.CompletedTask);
case"scan":{
// The key is added to _open before the scan starts, so the next Build shows this row expanded.
var b=brief(a.Key=="ad"?Lang.T("AD lesen"):Lang.T("Scannen"),async()=>{
_open.Add(a.Key);// Was Sie starten, ist aufgeklappt.
await ScanCenter.RunOneAsync(a.Key);});
// When disabled, the tooltip gives the first matching cause: an active run-all, then this scan
// already running, then the area's reason, then a generic text. ShowOnDisabled is needed because
// WPF hides tooltips on disabled controls by default.
b.IsEnabled=a.Ready&&!running&&!ScanCenter.RunAllActive;
if(!b.IsEnabled){
ToolTipService.SetShowOnDisabled(b,true);
b.ToolTip=ScanCenter.RunAllActive?Lang.T("„Alles neu scannen“ läuft – einzelne Scans sind gesperrt, bis er fertig ist.")
:running?Lang.T("Dieser Scan läuft bereits.")
:a.Reason.Length>0?a.Reason:Lang.T("Noch nicht bereit.");
}
return b;}
case"settings":return brief(a.Key=="ad"?Lang.T("Konto …"):Lang.T("Einstellungen …"),()=>OpenSettings(a));
}
return null;
}
/// <summary>
/// "ad" opens the login, "scan" runs ScanAllAsync, and every other key opens its job; the first two
/// do nothing when there is no ScanStartup instance.
/// </summary>
static async Task OpenSettings(ScanCenter.Area a){
var st=ScanStartup.Instance;
switch(a.Key){
case"ad":if(st!=null)await st.ShowLoginAsync();break;
case"scan":if(st!=null)await st.ScanAllAsync();break;
default:await Jobs.OpenAsync(a.Key);break;
}
}
/// <summary>Anbieter einer Gruppe hinzufügen oder öffnen.</summary>
ContextMenu AddMenu(VendorGroup g,FrameworkElement target,List<ScanCenter.Area> fws,Window owner){
var menu=new ContextMenu{PlacementTarget=target,Placement=PlacementMode.Bottom};
foreach(var v in g.Vendors){
var key=v.Key;var step=v.StepKey;
var area=fws.FirstOrDefault(a=>a.Key==key);
var head=new StackPanel();
head.Children.Add(new TextBlock{Text=v.Title,FontWeight=FontWeights.SemiBold});
// The suffix appears only when the matching area reports Configured as true; vendors with no area
// among fws get none.
head.Children.Add(new TextBlock{Text=v.Access+(area?.Configured==true?Lang.T(" · bereits eingerichtet – weitere Adresse im Dialog"):""),
FontSize=11.5,Opacity=0.75});
var item=new MenuItem{Header=head,Icon=FirewallVendors.Icon(v,16)};
item.Click+=async(_,_)=>{try{
if(area?.Configured==true&&Jobs.HasOpener(key))await Jobs.OpenAsync(key);
else if(ScanStartup.Instance!=null)await ScanStartup.Instance.ShowWizardAsync(step);
}catch(System.Exception ex){Log.Write("Scan-Center: "+ex.Message);}Request();};
menu.Items.Add(item);
}
return menu;
}
/// <summary>Aufgeklappter Bereich einer Zeile: Zugänge, Hinweis, Laufstatus,
/// Auswahl und alle Knöpfe.</summary>
StackPanel Details(ScanCenter.Area a,Window owner,bool running){
var outer=new StackPanel();
if(a.Uses.Count>0){
var lines=new StackPanel{Margin=new Thickness(0,4,0,0)};
foreach(var line in a.Uses)lines.Children.Add(new TextBlock{Text="• "+line,FontSize=12.5,
TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,1,0,1)});
outer.Children.Add(lines);
}
if(a.Reason.Length>0&&!running)outer.Children.Add(new TextBlock{Text=a.Reason,FontSize=12.5,
TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,6,0,0),
Foreground=a.Ready?Theme.ForeMuted:Theme.High});
var panel=new RunStatePanel{Margin=new Thickness(0,8,0,0),InPage=true,
RunningNote=a.Key=="hyperv"?Lang.T("Läuft als Windows-Scan der Hyper-V-Hosts im Hintergrund – andere Seiten bleiben nutzbar.")
:Lang.T("Läuft im Hintergrund – andere Seiten bleiben nutzbar. „Abbrechen“ beendet nur diesen Bereich.")};
outer.Children.Add(panel);
var bp=new WrapPanel{Margin=new Thickness(0,8,0,0)};
var st=ScanStartup.Instance;
// The scope and NTFS-depth pickers are offered only for the "scan" area, and only once it is
// ready.
if(a.Key=="scan"&&a.Ready){
// Umfang: welche Windows-Server die Jobliste bekommt (ScanCenter.WinMode).
var mode=new ComboBox{MinWidth=170,Margin=new Thickness(0,0,8,4),ToolTip=Lang.T("Welche Windows-Server gescannt werden")};
foreach(var(key,text)in new[]{("active","nur aktive Server"),("all","alle Server"),("marked","markierte Server")})
mode.Items.Add(new ComboBoxItem{Content=text,Tag=key});
// A stored mode that matches no item falls back to the first item, "active".
mode.SelectedItem=mode.Items.OfType<ComboBoxItem>().FirstOrDefault(i=>(string?)i.Tag==ScanCenter.WinMode)??mode.Items[0];
mode.SelectionChanged+=(_,_)=>{
if(mode.SelectedItem is not ComboBoxItem c)return;
ScanCenter.WinMode=(string)c.Tag;
// Changes are always kept in ScanCenter.WinMode, but only "active" and "all" are also sent through
// AppState.TryCall.
if(ScanCenter.WinMode!="marked")AppState.TryCall("scanCenterSet",new{mode=ScanCenter.WinMode},false);
Request();};
bp.Children.Add(mode);
// NTFS-Tiefe für "Berechtigungen": Rechte je Freigabe ab Wurzel bis Ebene N.
var depth=new ComboBox{MinWidth=170,Margin=new Thickness(0,0,8,4),
ToolTip=Lang.T("NTFS-Rechte der Freigaben für „Berechtigungen“: Wurzel immer vollständig, darunter bis zur gewählten Ebene nur Ordner mit eigenen Rechten bzw. unterbrochener Vererbung. Tiefer = länger auf grossen Dateiservern.")};
foreach(var(n,text)in new[]{(0,"NTFS: nur Wurzel"),(1,"NTFS: bis Ebene 1"),(2,"NTFS: bis Ebene 2"),
(3,"NTFS: bis Ebene 3"),(4,"NTFS: bis Ebene 4"),(5,"NTFS: bis Ebene 5")})
depth.Items.Add(new ComboBoxItem{Content=text,Tag=n});
// An unknown stored depth falls back to item index 3, which is depth 3.
depth.SelectedItem=depth.Items.OfType<ComboBoxItem>().FirstOrDefault(i=>(int)i.Tag==ScanCenter.NtfsDepth)??depth.Items[3];
depth.SelectionChanged+=(_,_)=>{
if(depth.SelectedItem is not ComboBoxItem c)return;
ScanCenter.NtfsDepth=(int)c.Tag;
AppState.TryCall("scanCenterSet",new{ntfsDepth=ScanCenter.NtfsDepth},false);
Request();};
bp.Children.Add(depth);
}
// Anzeige- und Einstellungsknöpfe.
Button act(string text,System.Func<Task> fn){
var b=ScanUi.Button(text,false,0);
b.Margin=new Thickness(0,0,8,4);b.Padding=new Thickness(12,4,12,4);
b.Click+=async(_,_)=>{
try{await fn();}catch(System.Exception ex){Log.Write("Scan-Center: "+ex.Message);MessageBox.Show(owner,ex.Message,a.Title,MessageBoxButton.OK,MessageBoxImage.Warning);}
Request();};
bp.Children.Add(b);
return b;
}
// Skipped when the primary button is already the settings button, so the same action does not
// appear twice.
if(a.Action!="settings")act(a.Key switch{"ad"=>Lang.T("Konto …"),"scan"=>Lang.T("Optionen …"),_=>Lang.T("Einstellungen …")},
()=>OpenSettings(a));
// Hidden when the primary button is already the setup action.
if(a.Key=="linux"&&a.Action!="setup")act(Lang.T("Zugang einrichten …"),async()=>{
if(LinuxStartup.OpenSetup!=null)await LinuxStartup.OpenSetup();});
if(a.Key is"scan"or"linux"){
// The inventory dialog opens preset to "Linux" for the linux area and to "Windows" for scan;
// nothing happens when no opener is registered.
act(Lang.T("Server hinzufügen …"),async()=>{if(InventoryStartup.OpenAddWith!=null)await InventoryStartup.OpenAddWith(a.Key=="linux"?"Linux":"Windows",null);});
act(Lang.T("Netzwerk durchsuchen …"),async()=>{if(InventoryStartup.OpenDiscovery!=null)await InventoryStartup.OpenDiscovery();});
}
// Configured areas reopen the wizard at their vendor-group key when they belong to a group,
// otherwise at their own wizard step.
if(a.Configured)act(Lang.T("Assistent …"),()=>{if(st!=null){var grp=VendorGroups.OfArea(a.Key);return st.ShowWizardAsync(grp?.Key??a.WizardStep);}return Task.CompletedTask;});
var cancel=ScanUi.Button(Lang.T("Abbrechen"),false,0);
cancel.Margin=new Thickness(0,0,8,4);cancel.Padding=new Thickness(12,4,12,4);
// The cancel button gets no handler here; what it does is set up by panel.BindButtons.
bp.Children.Add(cancel);panel.BindButtons(null,cancel);
outer.Children.Add(bp);
// The "ad" area has no job to follow, so the panel only shows a local running state while
// ScanCenter.AdRunning is true.
if(a.Key=="ad"){
if(ScanCenter.AdRunning)panel.BeginLocal(Lang.T("AD lesen"),Lang.T("Lese Active Directory (Server, DCs, GPOs, Struktur, Gruppen) …"));
}else{
var kind=ScanCenter.JobKind(a.Key);
var ji=Jobs.Get(kind);
// Other areas show their job while it is active or when it finished within the last 30 minutes; a
// job finished 10 minutes ago is shown, one finished 45 minutes ago is not.
if(ji!=null&&(ji.Active||(ji.Finished>System.DateTime.Now.AddMinutes(-30))))panel.Track(kind,false);
}
return outer;
}
}}
