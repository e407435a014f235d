/*
 * Offers the selected catalog models for a batch download of manufacturer front images, and turns
 * free-text device descriptions into SKU candidates. The window builds one checkbox row per
 * distinct image key, each paired with a DeviceImageFetch.Wanted request. Clicking the load button
 * hands the checked requests to DeviceImageFetch.RunAsync on a pool thread and collects its
 * results in a locked list. Once the fetch has finished it writes them with DeviceImages.SaveUser
 * back on the UI thread. DeviceKeys yields candidates in priority order and drops repeats
 * case-insensitively, so an earlier stage always wins.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using ValsaNex.Core;
using ValsaNex.Features.Scan;
namespace ValsaNex.Features.Graph;

/// <summary>Batch-Dialog: lädt die Frontbilder der aligneten Hersteller (VisioCafe/HPE-Aruba,
/// techspecs.ui.com) für die gewählten Katalogmodelle in den Datenordner. Bilder aus den Paketen
/// werden im Datenordner zwischengelegt. Online, nur öffentliche Bildabrufe.</summary>
public sealed class DeviceImageFetchWindow:Window{
/// <summary>
/// Each row pairs a checkbox with its prepared request, and RunAsync reads only the rows whose box
/// is checked.
/// </summary>
readonly List<(CheckBox cb,DeviceImageFetch.Wanted w)> _rows=new();
readonly TextBox _log;
readonly Button _go,_close;
readonly TextBlock _err;
/// <summary>
/// Stays null until the first run; both the close button and the Closed event cancel it through a
/// null-conditional call.
/// </summary>
CancellationTokenSource? _cts;
public DeviceImageFetchWindow(IEnumerable<DeviceTarget> targets){
_log=new TextBox{IsReadOnly=true,FontFamily=new System.Windows.Media.FontFamily("Cascadia Mono, Consolas"),FontSize=11.5,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,TextWrapping=TextWrapping.Wrap,MinHeight=120};
_go=ScanUi.Button(Lang.T("Laden"),true,120);
_close=ScanUi.Button(Lang.T("Schliessen"),false,110);
_err=ScanUi.Error();
ScanUi.Theme(this);
Title=Lang.T("Gerätebilder automatisch laden");Width=1100;Height=720;MinWidth=700;MinHeight=420;
WindowStartupLocation=WindowStartupLocation.CenterOwner;ShowInTaskbar=false;
var root=new DockPanel{Margin=new Thickness(18,14,18,14)};
var header=new StackPanel();
header.Children.Add(ScanUi.Title(Lang.T("Gerätebilder von den Herstellern laden")));
header.Children.Add(new TextBlock{TextWrapping=TextWrapping.Wrap,Opacity=.8,Margin=new Thickness(0,0,0,8),Text=Lang.T("Lädt öffentliche Frontbilder (nur HTTPS-GET auf www.visiocafe.com bzw. techspecs.ui.com/cdn.ecomm.ui.com, keine Daten über Ihre Systeme). HPE/Aruba: offizielle Visio-Schablonen (Pakete ca. 50–80 MB je Paket, werden im Datenordner zwischengespeichert). Ziel: Datenordner „Gerätebilder“ – geht den mitgelieferten Bildern vor. Ohne passendes Frontbild bleibt die gezeichnete Front („kein offizielles Frontbild gefunden“).")});
header.Children.Add(_err);
DockPanel.SetDock(header,Dock.Top);root.Children.Add(header);
var actions=new StackPanel();
actions.Children.Add(new TextBlock{Text="Gerätebilder stammen von den Herstellern (VisioCafe/HPE-Aruba, techspecs.ui.com, Herstellerseiten), Nutzung laut Freigabe der Hersteller; Quellen je Bild im Manifest Gerätebilder\\manifest.json",TextWrapping=TextWrapping.Wrap,Opacity=.65,FontSize=11.5,Margin=new Thickness(0,8,0,8)});
var bar=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right};
bar.Children.Add(_go);_go.Margin=new Thickness(0,0,8,0);
bar.Children.Add(_close);
actions.Children.Add(bar);
DockPanel.SetDock(actions,Dock.Bottom);root.Children.Add(actions);

var grid=new Grid();
grid.RowDefinitions.Add(new RowDefinition{Height=new GridLength(3,GridUnitType.Star)});
grid.RowDefinitions.Add(new RowDefinition{Height=new GridLength(6)});
grid.RowDefinitions.Add(new RowDefinition{Height=new GridLength(2,GridUnitType.Star)});
var list=new StackPanel();
// Targets without a SKU are skipped, and SKUs that map to the same image key case-insensitively
// collapse into one row, where the first target wins.
foreach(var t in targets.Where(t=>!string.IsNullOrEmpty(t.Sku)).GroupBy(t=>DeviceImages.KeyFor(t.Sku),StringComparer.OrdinalIgnoreCase).Select(x=>x.First())){
var vendor=DeviceImageFetch.VendorOf(t.Sku+" "+t.Name);
// The vendor is detected from SKU and name together; UniFi requests search by SKU, all others by
// model name.
var w=new DeviceImageFetch.Wanted(DeviceImages.KeyFor(t.Sku),vendor,vendor=="unifi"?t.Sku:t.Name,t.Blocks,t.Kind);
var info=DeviceImages.Get(t.Sku);
// Display text only; the request itself does not carry this source string.
string src=vendor=="hpe-aruba"?"https://www.visiocafe.com/downloads/hp/"+DeviceImageFetch.HpePacks[0]+" (bzw. weitere HPE-Pakete)":vendor=="unifi"?"https://techspecs.ui.com/unifi/…/"+DeviceImageFetch.UiSlug(t.Sku):"keine Bildquelle für diesen Hersteller";
// An empty vendor string leaves the box unchecked and disabled, so that model can never be
// requested.
var cb=new CheckBox{IsChecked=vendor.Length>0,IsEnabled=vendor.Length>0,Margin=new Thickness(0,2,0,2),Content=new TextBlock{Text=$"{t.Sku} – {t.Name}{(t.Kind=="module"?Lang.T(" (Modul)"):"")}   ·   {src}{(info!=null?Lang.F("   ·   vorhanden: {0}",info.Bundled?"mitgeliefert":"eigenes"):"")}",TextWrapping=TextWrapping.Wrap}};
list.Children.Add(cb);_rows.Add((cb,w));
}
if(_rows.Count==0)list.Children.Add(new TextBlock{Text=Lang.T("Keine Katalogmodelle gefunden."),Opacity=.7});
grid.Children.Add(new Border{BorderBrush=Theme.Line,BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(4),Padding=new Thickness(8),Child=new ScrollViewer{Content=list,VerticalScrollBarVisibility=ScrollBarVisibility.Auto}});
Grid.SetRow(_log,2);grid.Children.Add(_log);
root.Children.Add(grid);
Content=root;
// Any exception is caught inside RunAsync, so the async void handler does not rethrow into the
// dispatcher.
_go.Click+=async(_,_)=>{await RunAsync();};
// Cancelling before Close stops a running fetch, and Closed repeats this for closing via the title
// bar.
_close.Click+=(_,_)=>{_cts?.Cancel();Close();};
Closed+=(_,_)=>{_cts?.Cancel();};
}

/// <summary>
/// The fetch calls this as its log callback from pool threads, so the text is queued to the UI
/// thread without blocking the worker.
/// </summary>
void AppendLog(string s)=>Dispatcher.BeginInvoke(()=>{_log.AppendText(s+Environment.NewLine);_log.ScrollToEnd();});

async Task RunAsync(){
// With nothing checked, the method returns before the button or the token are touched.
var wanted=_rows.Where(r=>r.cb.IsChecked==true).Select(r=>r.w).ToList();
if(wanted.Count==0)return;
// The button stays disabled for the whole run and is re-enabled in finally, which prevents
// overlapping runs.
_go.IsEnabled=false;_cts=new CancellationTokenSource();
var saves=new List<(DeviceImageInfo info,byte[] front,byte[] rear)>();
try{
var cache=Path.Combine(DeviceImages.UserFolder,"_Cache");
// The save callback locks the list because it may run on worker threads and returns true for every
// result. Writing happens only after Task.Run completes, so on cancellation the collected images
// are never saved.
var list=await Task.Run(()=>DeviceImageFetch.RunAsync(wanted,cache,(i,f,r)=>{lock(saves)saves.Add((i,f,r));return true;},AppendLog,_cts.Token,30));
foreach(var s in saves)DeviceImages.SaveUser(s.info,s.front,s.rear);
// For example, 5 of 7 Ok results logs "5 von 7"; the two failures are then listed with their
// messages.
AppendLog($"Fertig: {list.Count(r=>r.Ok)} von {list.Count} Modellen mit Bild.");
foreach(var r in list.Where(r=>!r.Ok))AppendLog($"  {r.Key}: kein offizielles Frontbild gefunden ({r.Message})");
}catch(OperationCanceledException){AppendLog("Abgebrochen.");}
catch(Exception ex){ScanUi.ShowError(_err,ex.Message);}
finally{_go.IsEnabled=true;}
}
}

public static class DeviceKeys{
// Markt-Kuerzel -> CPE-Plattform.
public static readonly Dictionary<string,string>UniFiCodes=new(StringComparer.OrdinalIgnoreCase){
["US24PRO"]="usw-pro-24-poe",["US24PRO2"]="usw-pro-24",["US48PRO"]="usw-pro-48-poe",["US48PRO2"]="usw-pro-48",
["USL8LP"]="usw-lite-8-poe",["USL8LPB"]="usw-lite-8-poe",["USL16LP"]="usw-lite-16-poe",["USL16LPB"]="usw-lite-16-poe",
["USL24"]="usw-24",["USL24P"]="usw-24-poe",["USL48"]="usw-48",["USL48P"]="usw-48-poe",
["USL24PB"]="usw-24-poe",["USL48PB"]="usw-48-poe",["USL16P"]="usw-16-poe",
["USL8A"]="usw-aggregation",["USF5P"]="usw-flex",["USMINI"]="usw-flex-mini",["USAGGPRO"]="usw-pro-aggregation",
["USXG24"]="usw-enterprisexg-24",["US624P"]="usw-enterprise-24-poe",["US648P"]="usw-enterprise-48-poe",
["USWPXG48P"]="usw-pro-xg-48-poe",["USPXG48P"]="usw-pro-xg-48-poe",["USWPXG24P"]="usw-pro-xg-24-poe",["USPXG24P"]="usw-pro-xg-24-poe",
["USPXG8P"]="usw-pro-xg-8-poe",["USWPXG8P"]="usw-pro-xg-8-poe",["USPXG10P"]="usw-pro-xg-10-poe",["USWPXG10P"]="usw-pro-xg-10-poe",
["ECSAGG"]="ecs-aggregation",
["UDMPRO"]="udm-pro",["UDMPROSE"]="udm-se",["UDMPROMAX"]="udm-pro-max",["UDR"]="udr",["UCGMAX"]="ucg-max",["UCGULTRA"]="ucg-ultra",
["UXGPRO"]="uxg-pro",["UDM"]="udm",["UDRULT"]="ucg-ultra",["UCGF"]="ucg-fiber",["UCGFIBER"]="ucg-fiber",["UDR7"]="udr7",
["UX"]="ux",["UX7"]="ux7",["UXG"]="uxg-lite",["UXGLITE"]="uxg-lite",["UXGFIBER"]="uxg-fiber",["UXGMAX"]="uxg-max",
["UCGINDUSTRIAL"]="ucg-industrial",["EFG"]="efg",
["U6PRO"]="u6-pro",["UAP6MP"]="u6-pro",["U6LR"]="u6-lr",["UALR6"]="u6-lr",["UALR6V2"]="u6-lr",["UALR6V3"]="u6-lr",
["U6LITE"]="u6-lite",["UAL6"]="u6-lite",["U6PLUS"]="u6-plus",["U6ENT"]="u6-enterprise",["U6M"]="u6-mesh",
["U7PRO"]="u7-pro",["U7PROMAX"]="u7-pro-max",["U7PROXGS"]="u7-pro-xgs"
};
// Langform (DREAM-MACHINE-PRO-MAX o.ä.) -> CPE-Plattform.
static readonly (string longName,string key)[]GatewayNames={
("DREAM-MACHINE-PRO-MAX","UDM-PRO-MAX"),("DREAM-MACHINE-SPECIAL-EDITION","UDM-SE"),("DREAM-MACHINE-SE","UDM-SE"),("DREAM-MACHINE-PRO","UDM-PRO"),("DREAM-MACHINE","UDM"),("DREAM-ROUTER-7","UDR7"),
("DREAM-ROUTER","UDR"),("CLOUD-GATEWAY-INDUSTRIAL","UCG-INDUSTRIAL"),("CLOUD-GATEWAY-FIBER","UCG-FIBER"),("CLOUD-GATEWAY-ULTRA","UCG-ULTRA"),
("CLOUD-GATEWAY-MAX","UCG-MAX"),("ENTERPRISE-FORTRESS-GATEWAY","EFG"),("NEXT-GENERATION-GATEWAY-PRO","UXG-PRO"),("GATEWAY-FIBER","UXG-FIBER"),
("GATEWAY-LITE","UXG-LITE"),("GATEWAY-MAX","UXG-MAX"),("GATEWAY-PRO","UXG-PRO"),("EXPRESS-7","UX7"),("EXPRESS","UX")};
/// <summary>
/// Runs of characters other than A–Z, 0–9 and + become a single dash, and dashes at the edges are
/// trimmed. For example, " USW Pro 24 PoE " becomes "USW-PRO-24-POE", and null becomes "".
/// </summary>
public static string Norm(string s)=>Regex.Replace((s??"").Trim().ToUpperInvariant(),"[^A-Z0-9+]+","-").Trim('-');
/// <summary>SKU-Kandidaten einer Beschreibung, bestmoegliche Zuordnung zuerst: Modell-SKUs,
/// UniFi-Marktkuerzel, Klammerinhalte und bereinigte Beschreibung als UniFi-Bezeichnung,
/// Langform-Gateways, zuletzt der gesamte normalisierte Text.</summary>
public static IEnumerable<string>Candidates(string text){
// This set is shared by all stages, so a value already produced earlier is never yielded again.
var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
// Null or blank text yields no candidates.
var t=(text??"").Trim();if(t.Length==0)yield break;
// 1) echte Modell-SKUs
foreach(var s in SwitchModels.Skus(t))if(seen.Add(s))yield return s;
// 2) UniFi-Marktkuerzel
var plain=Regex.Replace(t,@"(?i)\b(Ubiquiti|UniFi)\b"," ").Trim();
// Tokens split on whitespace, parentheses, comma, slash, semicolon and pipe, but not on dashes.
// Removing non-alphanumerics turns "US-24-PRO" into "US24PRO", which yields "USW-PRO-24-POE".
foreach(var tok in Regex.Split(plain,@"[\s(),/;|]+").Where(x=>x.Length>=2)){
var key=Regex.Replace(tok,"[^A-Za-z0-9]","");
if(UniFiCodes.TryGetValue(key,out var ucode))if(seen.Add(ucode.ToUpperInvariant()))yield return ucode.ToUpperInvariant();
}
// 3) erst Klammerinhalte, danach die bereinigte Beschreibung als UniFi-Bezeichnung
var bracketed=new List<string>();
// Bracket contents are tried first, then the text with every bracketed part blanked out.
foreach(Match bm in Regex.Matches(plain,@"\(([^)]+)\)"))bracketed.Add(bm.Groups[1].Value);
bracketed.Add(Regex.Replace(plain,@"\([^)]*\)"," "));
foreach(var part in bracketed){
var normPart=Norm(part);
// The normalized part must start with a known prefix followed by a word boundary. "UDM Pro"
// becomes "UDM-PRO" and matches, but "U6LR" does not; stage 2 covers that one instead.
if(normPart.Length>=2&&UniFiName.IsMatch(normPart.Replace('-',' ')))if(seen.Add(normPart))yield return normPart;
}
// 4) Langform-Gateway wie "UniFi Dream Machine Pro Max" -> UDM-PRO-MAX
var hay="-"+Norm(plain)+"-";
// The list puts longer names first, because "-DREAM-MACHINE-PRO-MAX-" also contains
// "-DREAM-MACHINE-PRO-". The break keeps only the first hit, so "UniFi Dream Machine Pro Max"
// yields just UDM-PRO-MAX.
foreach(var(ln,key)in GatewayNames){
if(hay.Contains("-"+ln+"-",StringComparison.Ordinal)){if(seen.Add(key))yield return key;break;}
}
// 5) letzter Versuch: gesamter normalisierter Text
if(Norm(t)is{Length:>0}n&&seen.Add(n))yield return n;
}
/// <summary>Beste Aufloesung der Beschreibung oder ""</summary>
public static string Primary(string text)=>Candidates(text).FirstOrDefault()??"";
/// <summary>Typische UniFi-Bezeichnungen beginnen mit US/U6/U7/UXG/UDM/…</summary>
static readonly Regex UniFiName=new(@"^(USW|USL|U6|U7|UAP|UDM|UDR|UCG|UXG|EF|ECS|UVC|UP|UNVR|UNAS|UK|UX)\b",RegexOptions.IgnoreCase|RegexOptions.Compiled);
}
