/*
 * Holds a fixed catalog of read-only PowerShell queries for a diagnostic agent and turns validated
 * user input into each script's argument list. Each catalog script is a shared prelude joined to a
 * query body. The AD prelude reads optional credentials from stdin, checks the server name,
 * resolves the default naming context and defines LDAP search helpers. The Graph prelude reads a
 * bearer token from stdin, compares its tid claim with the profile tenant and defines paging GET
 * helpers. Callers pick an entry with Find or ByScript, build its arguments with Arguments, and
 * can compare script text against the values from Hashes.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static ALNOLIA.HealthAgent.Approval;
using ValsaNex.Core;

namespace ValsaNex.Features.Assistant;

/// <summary>
/// Geprüfte Abfragen (Katalog) des Agenten, nur lesend: AD per LDAP, Ereignisprotokoll (Get-WinEvent je DC)
/// und Microsoft Graph. Für jede Abfrage gibt es einen Nachweis des Skript-Quelltexts (Hashes).
/// </summary>
public static class AgentQueries
{
    /// <summary>
    /// Allows 2 to 80 characters in total: a letter or digit, then 1 to 79 letters, digits, spaces
    /// or any of . _ @ ' -. For example "Jo" passes, "J" is too short, and "*admin" fails because
    /// of its first character. Characters such as * ( ) can never reach the scripts, and the AD
    /// body escapes the name with Esc as well.
    /// </summary>
    private static readonly Regex NameRx = new(@"^[\p{L}\p{N}][\p{L}\p{N} ._@'\-]{1,79}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Allows 1 to 253 characters, starting with a letter or digit and followed only by letters,
    /// digits, dots and hyphens. The AD prelude checks $Server against the identical pattern, so
    /// the C# side and the script side reject the same names. For example "dc01.corp.local" passes
    /// and "-dc01" fails.
    /// </summary>
    private static readonly Regex HostRx = new(@"^[A-Za-z0-9][A-Za-z0-9.\-]{0,252}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Accepts either a GUID in 8-4-4-4-12 hex form or a host-style domain name. The Graph prelude
    /// compares the token's tid only when $Tenant has the GUID form, so a domain-name tenant passes
    /// here but is not checked against the token.
    /// </summary>
    private static readonly Regex TenantRx = new(
        @"^([0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}|[A-Za-z0-9][A-Za-z0-9.\-]{0,252})$",
        RegexOptions.CultureInvariant);

    /// <summary>Gemeinsamer, jeder AD-Abfrage vorangestellter Block: Anmeldedaten vom
    /// stdin, LDAP-Suche gegen denselben Server/dieselbe Domäne (rootDSE defaultNamingContext), Suchregeln
    /// mit Escapen der Nutzereingabe.</summary>
    private const string AdPrelude = @"# ALNOLIA Health Agent – geprüfte Abfrage der App (nur lesend, LDAP/Ereignisprotokoll). Zugang: JSON über stdin; leer = Konto des Dienstes.
param([string]$Server, [string]$Name, [int]$Hours = 72)
$ErrorActionPreference = 'Stop'
[Console]::OutputEncoding = [Text.Encoding]::UTF8
$raw = [Console]::In.ReadToEnd()
$U = $null; $P = $null
if ($raw -and $raw.Trim()) { $j = $raw | ConvertFrom-Json; if ($j.user) { $U = [string]$j.user; $P = [string]$j.password } }
$raw = $null; $j = $null
if ($Server -notmatch '^[A-Za-z0-9][A-Za-z0-9.\-]{0,252}$') { throw 'Ungültiger Server bzw. Domänenname.' }
function Entry([string]$path) { if ($U) { New-Object DirectoryServices.DirectoryEntry($path, $U, $P) } else { New-Object DirectoryServices.DirectoryEntry($path) } }
function Esc([string]$s) { $s -replace '\\', '\5c' -replace '\*', '\2a' -replace '\(', '\28' -replace '\)', '\29' -replace ""`0"", '\00' }
function FileT($v) { if ($null -eq $v) { return $null }; try { $n = [Int64]$v; if ($n -le 0 -or $n -ge [Int64]::MaxValue) { return $null }; [DateTime]::FromFileTimeUtc($n).ToString('o') } catch { $null } }
function Cn([string]$dn) { if ($dn -match '^CN=((?:\\,|[^,])+)') { $Matches[1] -replace '\\,', ',' } else { $dn } }
function V($r, [string]$k) { $x = $r.Properties[$k]; if ($x -and $x.Count) { $x[0] } else { $null } }
function Iso($v) { if ($v -is [DateTime]) { $v.ToUniversalTime().ToString('o') } else { $null } }
try { $rd = Entry ""LDAP://$Server/RootDSE""; $rd.psbase.RefreshCache([string[]]@('defaultNamingContext')); $base = [string]$rd.psbase.Properties['defaultNamingContext'].Value }
catch { throw ""LDAP-Verbindung zu $Server fehlgeschlagen: $($_.Exception.Message.Trim())"" }
if (-not $base) { throw ""Keine LDAP-Antwort von $Server (Name bzw. DNS, Port 389 und Anmeldung prüfen; ohne Zugang braucht das Dienstkonto ein Domänenkonto)."" }
function Search([string]$filter, [string[]]$props, [int]$max = 20) {
    $s = New-Object DirectoryServices.DirectorySearcher((Entry ""LDAP://$Server/$base""), $filter)
    $s.PageSize = 200; $s.SizeLimit = $max
    foreach ($p in $props) { [void]$s.PropertiesToLoad.Add($p) }
    try { @($s.FindAll()) } finally { $s.Dispose() }
}
";

    /// <summary>
    /// Escapes the name, then ORs exact matches on sAMAccountName, UPN, mail and sn with substring
    /// matches on displayName and cn, returning at most 20 users. FileT maps 0 and Int64.MaxValue
    /// to null, so a lockouttime of 0 gives locked = false and a never-expiring accountexpires
    /// gives expires = null. The enabled flag is false when bit 2 of useraccountcontrol is set. The
    /// ou value drops the first RDN, so "CN=Lab\, PC,OU=Staff,DC=corp,DC=local" yields
    /// "OU=Staff,DC=corp,DC=local". Only the first 60 groups are kept, each reduced to its CN.
    /// </summary>
    private const string AdUser = @"$n = Esc $Name.Trim()
$props = 'samaccountname', 'userprincipalname', 'displayname', 'mail', 'department', 'title', 'company', 'physicaldeliveryofficename', 'manager',
    'useraccountcontrol', 'lockouttime', 'lastlogontimestamp', 'pwdlastset', 'accountexpires', 'whencreated', 'memberof', 'distinguishedname', 'description'
$res = Search ""(&(objectCategory=person)(objectClass=user)(|(sAMAccountName=$n)(userPrincipalName=$n)(mail=$n)(sn=$n)(displayName=*$n*)(cn=*$n*)))"" $props 20
$users = foreach ($r in $res) {
    $uac = [int](V $r 'useraccountcontrol')
    [ordered]@{
        sam = V $r 'samaccountname'; upn = V $r 'userprincipalname'; name = V $r 'displayname'; mail = V $r 'mail'
        department = V $r 'department'; title = V $r 'title'; company = V $r 'company'; office = V $r 'physicaldeliveryofficename'
        manager = Cn ([string](V $r 'manager')); enabled = -not ($uac -band 2); locked = [bool](FileT (V $r 'lockouttime'))
        lastLogon = FileT (V $r 'lastlogontimestamp'); passwordLastSet = FileT (V $r 'pwdlastset'); expires = FileT (V $r 'accountexpires')
        created = Iso (V $r 'whencreated'); ou = ([string](V $r 'distinguishedname') -replace '^CN=(?:\\,|[^,])+,', ''); description = V $r 'description'
        groups = @($r.Properties['memberof'] | Select-Object -First 60 | ForEach-Object { Cn ([string]$_) })
    }
}
[ordered]@{ query = 'ad_user'; server = $Server; search = $Name; count = @($users).Count; users = @($users)
    note = 'lastLogon = lastLogonTimestamp (repliziert, bis ca. 14 Tage ungenau); genaue Anmeldungen: ad_user_logons.' } | ConvertTo-Json -Depth 4 -Compress";

    /// <summary>
    /// Matches the exact name or dNSHostName, or a substring of name or description, and returns at
    /// most 25 computers. The os field joins system and version, then trims the result, so a
    /// missing version leaves no trailing space. The enabled and ou fields are derived the same way
    /// as in ad_user.
    /// </summary>
    private const string AdComputer = @"$n = Esc $Name.Trim()
$props = 'name', 'dnshostname', 'operatingsystem', 'operatingsystemversion', 'lastlogontimestamp', 'pwdlastset', 'whencreated', 'description',
    'managedby', 'location', 'useraccountcontrol', 'distinguishedname'
$res = Search ""(&(objectCategory=computer)(|(name=$n)(dNSHostName=$n)(name=*$n*)(description=*$n*)))"" $props 25
$pcs = foreach ($r in $res) {
    [ordered]@{
        name = V $r 'name'; dns = V $r 'dnshostname'; os = (('{0} {1}' -f (V $r 'operatingsystem'), (V $r 'operatingsystemversion')).Trim())
        enabled = -not ([int](V $r 'useraccountcontrol') -band 2); lastLogon = FileT (V $r 'lastlogontimestamp'); passwordLastSet = FileT (V $r 'pwdlastset')
        created = Iso (V $r 'whencreated'); description = V $r 'description'; managedBy = Cn ([string](V $r 'managedby')); location = V $r 'location'
        ou = ([string](V $r 'distinguishedname') -replace '^CN=(?:\\,|[^,])+,', '')
    }
}
[ordered]@{ query = 'ad_computer'; server = $Server; search = $Name; count = @($pcs).Count; computers = @($pcs) } | ConvertTo-Json -Depth 4 -Compress";

    /// <summary>
    /// Repeats the 1 to 720 hour check from Arguments, then requires exactly one matching user.
    /// With zero or several matches it prints an error object with up to 10 candidates and stops
    /// before any log is read. The sAMAccountName is placed inside single quotes in the XPath, so
    /// any value containing quotes, angle brackets, ampersand or backtick is rejected first. Domain
    /// controllers come from a userAccountControl matching-rule search, and $Server is used when
    /// none is found. The window in milliseconds for 72 hours is 72 × 3600000 = 259200000. A DC
    /// without matching events is skipped silently, while other failures go into dcErrors.
    /// </summary>
    private const string AdLogons = @"if ($Hours -lt 1 -or $Hours -gt 720) { throw 'Zeitraum: 1 bis 720 Stunden.' }
$n = Esc $Name.Trim()
$found = @(Search ""(&(objectCategory=person)(objectClass=user)(|(sAMAccountName=$n)(userPrincipalName=$n)(mail=$n)(displayName=*$n*)))"" @('samaccountname', 'displayname', 'userprincipalname') 10)
if ($found.Count -ne 1) {
    [ordered]@{ query = 'ad_user_logons'; search = $Name; error = $(if ($found.Count) { 'Mehrere Benutzer gefunden - bitte genauer angeben (sAMAccountName oder UPN).' } else { 'Kein Benutzer gefunden.' })
        candidates = @($found | ForEach-Object { [ordered]@{ sam = V $_ 'samaccountname'; name = V $_ 'displayname'; upn = V $_ 'userprincipalname' } }) } | ConvertTo-Json -Depth 4 -Compress
    return
}
$sam = [string](V $found[0] 'samaccountname')
if ($sam -notmatch ""^[^'<>&`""]+$"") { throw 'Unerwarteter Kontoname.' }
$dcs = @(Search '(&(objectCategory=computer)(userAccountControl:1.2.840.113556.1.4.803:=8192))' @('dnshostname') 20 | ForEach-Object { [string](V $_ 'dnshostname') } | Where-Object { $_ })
if (-not $dcs.Count) { $dcs = @($Server) }
$cred = $null
if ($U) { $cred = New-Object Management.Automation.PSCredential($U, (ConvertTo-SecureString $P -AsPlainText -Force)) }
$ms = [Int64]$Hours * 3600000
$xp = ""*[System[(EventID=4624 or EventID=4768) and TimeCreated[timediff(@SystemTime) <= $ms]] and EventData[Data[@Name='TargetUserName']='$sam']]""
$ev = New-Object Collections.Generic.List[object]
$dcErr = [ordered]@{}
foreach ($dc in $dcs) {
    try {
        $a = @{ ComputerName = $dc; LogName = 'Security'; FilterXPath = $xp; MaxEvents = 400; ErrorAction = 'Stop' }
        if ($cred) { $a.Credential = $cred }
        foreach ($e in (Get-WinEvent @a)) {
            $x = [xml]$e.ToXml(); $d = @{}
            foreach ($i in $x.Event.EventData.Data) { $d[[string]$i.Name] = [string]$i.'#text' }
            $ip = ([string]$d['IpAddress']) -replace '^::ffff:', ''
            if ($ip -in '-', '::1', '127.0.0.1') { $ip = '' }
            $ws = [string]$d['WorkstationName']; if ($ws -eq '-') { $ws = '' }
            $ev.Add([pscustomobject]@{ time = $e.TimeCreated.ToUniversalTime().ToString('o'); dc = $dc; id = $e.Id; type = [string]$d['LogonType']; ws = $ws; ip = $ip })
        }
    }
    catch {
        if ($_.FullyQualifiedErrorId -like 'NoMatchingEventsFound*') { continue }
        $m = $_.Exception.Message
        $dcErr[$dc] = $(if ($m -match 'Zugriff verweigert|Access is denied|unauthorized|nicht autorisiert') { 'kein Leserecht auf das Sicherheitsprotokoll (Gruppe Event Log Readers / Ereignisprotokollleser)' } else { $m })
    }
}
$clients = foreach ($g in @($ev | Group-Object { if ($_.ws) { $_.ws.ToUpper() } elseif ($_.ip) { $_.ip } else { '(unbekannt)' } })) {
    $s = @($g.Group | Sort-Object time -Descending)
    [pscustomobject]@{ client = $g.Name; last = $s[0].time; first = $s[-1].time; logons = @($s | Where-Object { $_.id -eq 4624 }).Count
        kerberos = @($s | Where-Object { $_.id -eq 4768 }).Count; ips = @($s | Where-Object { $_.ip } | ForEach-Object { $_.ip } | Select-Object -Unique -First 5)
        logonTypes = @($s | Where-Object { $_.type } | ForEach-Object { $_.type } | Select-Object -Unique); dcs = @($s | ForEach-Object { $_.dc } | Select-Object -Unique); rdns = $null }
}
$clients = @($clients | Sort-Object last -Descending | Select-Object -First 25)
$k = 0
foreach ($c in $clients) { if ($c.client -match '^\d{1,3}(\.\d{1,3}){3}$' -and $k -lt 15) { $k++; try { $c.rdns = [Net.Dns]::GetHostEntry($c.client).HostName } catch { } } }
[ordered]@{ query = 'ad_user_logons'; server = $Server; hours = $Hours
    user = [ordered]@{ sam = $sam; name = V $found[0] 'displayname'; upn = V $found[0] 'userprincipalname' }
    dcs = $dcs; dcErrors = $dcErr; events = $ev.Count; clients = $clients
    recent = @($ev | Sort-Object time -Descending | Select-Object -First 30)
    note = '4624 = Anmeldung am DC (Typ 3 Netzwerk, 2 interaktiv, 10 RDP, 11 zwischengespeichert), 4768 = Kerberos-Ticket (TGT). client = Arbeitsstation bzw. IP des Geräts, rdns = Name aus dem DNS.' } | ConvertTo-Json -Depth 5 -Compress";

    /// <summary>Gemeinsamer, jeder Entra-Abfrage vorangestellter Block: JSON über stdin
    /// (Laufzeit-Tokenwert), Graph-GET-Helfer mit @odata.nextLink-Paging.</summary>
    private const string GraphPrelude = @"# ALNOLIA Health Agent – geprüfte Abfrage der App (nur lesend, Microsoft Graph GET). Token: JSON über stdin (password), gilt ca. 1 Stunde.
param([string]$Name, [int]$Days = 14, [string]$Tenant)
$ErrorActionPreference = 'Stop'
[Console]::OutputEncoding = [Text.Encoding]::UTF8
[Net.ServicePointManager]::SecurityProtocol = [Net.ServicePointManager]::SecurityProtocol -bor [Net.SecurityProtocolType]::Tls12
$raw = [Console]::In.ReadToEnd(); $T = $null
if ($raw -and $raw.Trim()) { $T = [string]($raw | ConvertFrom-Json).password }
$raw = $null
if (-not $T) { throw 'Kein Token übergeben.' }
# Token muss zum Tenant des Profils gehören (tid im Token)
$tid = ''
try { $pl = $T.Split('.')[1].Replace('-', '+').Replace('_', '/'); $pl += '=' * ((4 - $pl.Length % 4) % 4); $tid = [string](([Text.Encoding]::UTF8.GetString([Convert]::FromBase64String($pl)) | ConvertFrom-Json).tid) } catch { }
if ($Tenant -match '^[0-9a-fA-F]{8}-([0-9a-fA-F]{4}-){3}[0-9a-fA-F]{12}$' -and $tid -ne $Tenant) { throw ""Das Token gehört nicht zum Tenant dieses Profils ($Tenant) - Abfrage abgebrochen."" }
if ($Days -lt 1 -or $Days -gt 30) { throw 'Zeitraum: 1 bis 30 Tage.' }
$H = @{ Authorization = ""Bearer $T""; ConsistencyLevel = 'eventual' }
$T = $null
$errs = New-Object Collections.Generic.List[string]
function G([string]$path) {
    try { Invoke-RestMethod -Uri ('https://graph.microsoft.com' + $path) -Headers $H -Method Get -TimeoutSec 60 }
    catch { $code = ''; try { $code = [int]$_.Exception.Response.StatusCode } catch { }; $errs.Add(($path -split '\?')[0] + ': HTTP ' + $code); $null }
}
function All([string]$path, [int]$max = 500) {
    $items = @(); $r = G $path
    while ($r) { $items += @($r.value); if ($items.Count -ge $max -or -not $r.'@odata.nextLink') { break }; $r = G ($r.'@odata.nextLink' -replace '^https://graph\.microsoft\.com', '') }
    $items
}
function Q([string]$s) { $s.Replace(""'"", ""''"") }
function E([string]$s) { [Uri]::EscapeDataString($s) }
$since = (Get-Date).ToUniversalTime().AddDays(-$Days).ToString('yyyy-MM-ddTHH:mm:ssZ')
function Dev($d) { [ordered]@{ name = $d.displayName; os = (('{0} {1}' -f $d.operatingSystem, $d.operatingSystemVersion).Trim()); trustType = $d.trustType; compliant = $d.isCompliant; managed = $d.isManaged; lastSignIn = $d.approximateLastSignInDateTime } }
function MDev($m) { [ordered]@{ name = $m.deviceName; os = (('{0} {1}' -f $m.operatingSystem, $m.osVersion).Trim()); compliance = $m.complianceState; lastSync = $m.lastSyncDateTime; enrolled = $m.enrolledDateTime
    owner = $m.managedDeviceOwnerType; model = (('{0} {1}' -f $m.manufacturer, $m.model).Trim()); serial = $m.serialNumber; primaryUser = $m.userPrincipalName; primaryUserName = $m.userDisplayName } }
$mdSel = 'deviceName,operatingSystem,osVersion,complianceState,lastSyncDateTime,enrolledDateTime,managedDeviceOwnerType,manufacturer,model,serialNumber,userPrincipalName,userDisplayName,azureADDeviceId'
$devSel = 'id,displayName,operatingSystem,operatingSystemVersion,trustType,approximateLastSignInDateTime,isCompliant,isManaged,deviceId'
";

    /// <summary>
    /// A name containing @ is matched exactly against UPN or mail, with single quotes doubled by Q.
    /// Any other name is first tried as a $search on displayName with double quotes removed, then
    /// falls back to an onPremisesSamAccountName filter with $count=true, which relies on the
    /// ConsistencyLevel header set in the prelude. When not exactly one user is found, the error
    /// text tells apart several matches, Graph failures recorded in $errs, and no match. Sign-ins
    /// from the last $Days days (up to 1000) are grouped by deviceDetail.displayName, or by an
    /// OS-plus-browser label when it is empty. An entry counts as failed when its errorCode is not
    /// 0. Only the 20 most recent groups are kept.
    /// </summary>
    private const string EntraUser = @"$n = $Name.Trim()
$sel = 'id,displayName,userPrincipalName,mail,accountEnabled,department,jobTitle,onPremisesSamAccountName,onPremisesSyncEnabled'
if ($n -match '@') { $users = @(All ('/v1.0/users?$filter=' + (E (""userPrincipalName eq '"" + (Q $n) + ""' or mail eq '"" + (Q $n) + ""'"")) + '&$select=' + $sel) 10) }
else {
    $users = @(All ('/v1.0/users?$search=' + (E ('""displayName:' + $n.Replace('""', '') + '""')) + '&$select=' + $sel + '&$top=10') 10)
    if (-not $users.Count) { $users = @(All ('/v1.0/users?$filter=' + (E (""onPremisesSamAccountName eq '"" + (Q $n) + ""'"")) + '&$count=true&$select=' + $sel) 10) }
}
if ($users.Count -ne 1) {
    [ordered]@{ query = 'entra_user'; tenant = $tid; search = $Name; error = $(if ($users.Count) { 'Mehrere Benutzer gefunden - bitte genauer angeben (UPN).' } elseif ($errs.Count) { 'Abfrage bei Microsoft Graph fehlgeschlagen (siehe errors; 401 = Anmeldung ungültig, 403 = Recht fehlt).' } else { 'Kein Benutzer gefunden.' })
        candidates = @($users | ForEach-Object { [ordered]@{ name = $_.displayName; upn = $_.userPrincipalName; department = $_.department } }); errors = $errs } | ConvertTo-Json -Depth 4 -Compress
    return
}
$u = $users[0]; $id = [string]$u.id
$md = @(All ('/v1.0/users/' + $id + '/managedDevices?$select=' + $mdSel) 50)
$own = @(All ('/v1.0/users/' + $id + '/ownedDevices/microsoft.graph.device?$select=' + $devSel) 50)
$reg = @(All ('/v1.0/users/' + $id + '/registeredDevices/microsoft.graph.device?$select=' + $devSel) 50)
$si = @(All ('/v1.0/auditLogs/signIns?$filter=' + (E (""userId eq '"" + $id + ""' and createdDateTime ge "" + $since)) + '&$top=500') 1000)
$byDev = foreach ($g in @($si | Group-Object { $d = $_.deviceDetail; if ($d.displayName) { $d.displayName } else { '(ohne Gerät) ' + $d.operatingSystem + ' ' + $d.browser } })) {
    $s = @($g.Group | Sort-Object createdDateTime -Descending)
    [pscustomobject]@{ device = $g.Name; os = $s[0].deviceDetail.operatingSystem; trustType = $s[0].deviceDetail.trustType; compliant = $s[0].deviceDetail.isCompliant
        managed = $s[0].deviceDetail.isManaged; signIns = $s.Count; failed = @($s | Where-Object { $_.status.errorCode -ne 0 }).Count; last = $s[0].createdDateTime; first = $s[-1].createdDateTime
        ips = @($s | ForEach-Object { $_.ipAddress } | Where-Object { $_ } | Select-Object -Unique -First 5); apps = @($s | ForEach-Object { $_.appDisplayName } | Select-Object -Unique -First 8)
        locations = @($s | ForEach-Object { ('{0} {1}' -f $_.location.city, $_.location.countryOrRegion).Trim() } | Where-Object { $_ } | Select-Object -Unique -First 5) }
}
[ordered]@{ query = 'entra_user'; tenant = $tid; days = $Days
    user = [ordered]@{ name = $u.displayName; upn = $u.userPrincipalName; mail = $u.mail; enabled = $u.accountEnabled; department = $u.department; title = $u.jobTitle; sam = $u.onPremisesSamAccountName; synced = $u.onPremisesSyncEnabled }
    intuneDevices = @($md | ForEach-Object { MDev $_ }); ownedDevices = @($own | ForEach-Object { Dev $_ }); registeredDevices = @($reg | ForEach-Object { Dev $_ })
    signIns = $si.Count; signInsByDevice = @($byDev | Sort-Object last -Descending | Select-Object -First 20); errors = $errs
    note = 'intuneDevices = Geräte mit diesem Benutzer als primärem Benutzer; signInsByDevice = Anmeldungen je Gerät (deviceDetail) im Zeitraum. HTTP 403 = Recht fehlt (z. B. AuditLog.Read.All, Rolle).' } | ConvertTo-Json -Depth 5 -Compress";

    /// <summary>
    /// $e0 records the error count before the Intune startswith query. If that query adds an error,
    /// it is retried with an exact deviceName eq filter, and the first error stays in the errors
    /// output. Owners and registered users are loaded for each Entra device, but sign-ins are read
    /// only for devices with a deviceId when at most 5 devices matched. With 6 matches, for
    /// example, every signInUsers list stays empty and no audit-log calls are made.
    /// </summary>
    private const string EntraDevice = @"$n = $Name.Trim()
$e0 = $errs.Count
$md = @(All ('/v1.0/deviceManagement/managedDevices?$filter=' + (E (""startswith(deviceName,'"" + (Q $n) + ""')"")) + '&$select=' + $mdSel) 20)
if ($errs.Count -gt $e0) { $md = @(All ('/v1.0/deviceManagement/managedDevices?$filter=' + (E (""deviceName eq '"" + (Q $n) + ""'"")) + '&$select=' + $mdSel) 20) }
$dv = @(All ('/v1.0/devices?$filter=' + (E (""startswith(displayName,'"" + (Q $n) + ""')"")) + '&$select=' + $devSel + '&$top=20') 20)
$devs = foreach ($d in $dv) {
    $o = Dev $d
    $o.owners = @(All ('/v1.0/devices/' + $d.id + '/registeredOwners/microsoft.graph.user?$select=displayName,userPrincipalName') 10 | ForEach-Object { $_.userPrincipalName })
    $o.users = @(All ('/v1.0/devices/' + $d.id + '/registeredUsers/microsoft.graph.user?$select=displayName,userPrincipalName') 10 | ForEach-Object { $_.userPrincipalName })
    $o.signInUsers = @()
    if ($d.deviceId -and @($dv).Count -le 5) {
        $si = @(All ('/v1.0/auditLogs/signIns?$filter=' + (E (""deviceDetail/deviceId eq '"" + $d.deviceId + ""' and createdDateTime ge "" + $since)) + '&$top=500') 1000)
        $o.signInUsers = @($si | Group-Object userPrincipalName | ForEach-Object { $s = @($_.Group | Sort-Object createdDateTime -Descending); [ordered]@{ user = $_.Name; signIns = $s.Count; last = $s[0].createdDateTime } } | Sort-Object { $_.last } -Descending | Select-Object -First 10)
    }
    $o
}
[ordered]@{ query = 'entra_device'; tenant = $tid; search = $Name; days = $Days; intuneDevices = @($md | ForEach-Object { MDev $_ }); entraDevices = @($devs); errors = $errs
    note = 'primaryUser = primärer Benutzer in Intune; signInUsers = wer sich im Zeitraum auf diesem Gerät angemeldet hat (Entra-Anmeldeprotokoll).' } | ConvertTo-Json -Depth 5 -Compress";

    /// <summary>
    /// Key is what Find matches on. Kind is "ad" or "entra" and decides which argument layout
    /// Arguments builds. Script is the complete prelude-plus-body text that ByScript and Hashes
    /// work on. TimeoutSeconds is 120, 180 or 300 per entry.
    /// </summary>
    public sealed record Query(string Key, string Title, string Kind, string Description, string Script, int TimeoutSeconds);

    /// <summary>
    /// Same string as the Kind of the two Graph entries in All.
    /// </summary>
    public const string EntraReference = "entra";

    /// <summary>
    /// The five keys are distinct, so Find and ByScript each return at most one entry. Each Script
    /// concatenates the prelude that defines the helpers (Search, V, Esc or G, All, Q, E) used by
    /// its body, so a body cannot be paired with the other prelude.
    /// </summary>
    public static readonly IReadOnlyList<Query> All =
    [
        new("ad_user", Lang.T("AD-Benutzer"), "ad",
            Lang.T("Benutzer im AD suchen (sAMAccountName, UPN, Mail oder Teil des Namens): Konto aktiv/gesperrt, letzte Anmeldung (lastLogonTimestamp), Kennwort gesetzt, Abteilung, Vorgesetzter, OU, Gruppen."),
            AdPrelude + AdUser, 120),
        new("ad_computer", "AD-Computer", "ad",
            Lang.T("Computer im AD suchen (Name, DNS-Name, Teil der Beschreibung): Betriebssystem, letzte Anmeldung, aktiv, verwaltet von, Standort, OU. Liest keine LAPS-Kennwörter."),
            AdPrelude + AdComputer, 120),
        new("ad_user_logons", Lang.T("Anmeldungen eines Benutzers an den DCs"), "ad",
            Lang.T("Ereignisse 4624/4768 eines Benutzers im Sicherheitsprotokoll aller DCs (hours 1–720): an welchen Arbeitsstationen bzw. IPs er sich angemeldet hat. Braucht für das Konto die Gruppe „Event Log Readers“ (Ereignisprotokollleser) der Domäne."),
            AdPrelude + AdLogons, 300),
        new("entra_user", Lang.T("Entra-/Intune-Geräte eines Benutzers"), "entra",
            Lang.T("Benutzer in Entra ID: Intune-Geräte (primärer Benutzer), Besitzer-/registrierte Geräte und Anmeldungen der letzten days (1–30) je Gerät (Name, OS, konform, IP, Apps)."),
            GraphPrelude + EntraUser, 180),
        new("entra_device", Lang.T("Entra-/Intune-Gerät"), "entra",
            Lang.T("Gerät in Intune/Entra ID suchen (Name bzw. Anfang): primärer Benutzer, Konformität, letzte Synchronisation, Besitzer/registrierte Benutzer und wer sich in den letzten days (1–30) darauf angemeldet hat."),
            GraphPrelude + EntraDevice, 180),
    ];

    /// <summary>
    /// Compares keys ordinally and ignores case, so "AD_USER" finds ad_user. A null key becomes "",
    /// which matches no entry because no key is empty.
    /// </summary>
    public static Query? Find(string? key)
        => All.FirstOrDefault(q => q.Key.Equals(key ?? "", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Uses exact ordinal string equality on the whole script text, so a script that differs by
    /// even one whitespace character gives null.
    /// </summary>
    public static Query? ByScript(string script) => All.FirstOrDefault(q => q.Script == script);

    /// <summary>
    /// Applies Hash to each entry's Script and returns the values in the same order as All.
    /// </summary>
    public static string[] Hashes() => All.Select(q => Hash(q.Script)).ToArray();

    /// <summary>Prüft und normalisiert die Eingabe (Name bzw. Zeitraum, je Abfrage) und
    /// liefert die Argumente des Skripts.</summary>
    public static string[] Arguments(Query q, JsonObject input, string server, string? tenant = null)
    {
        // Only a JSON string is read. A missing name, a number or a null becomes "", which the
        // pattern check below rejects. The value is trimmed first, so "  Jo " is checked and
        // passed on as "Jo".
        var s = (input["name"] as JsonValue)?.TryGetValue<string>(out var n) == true ? n.Trim() : "";
        if (!NameRx.IsMatch(s))
            throw new InvalidOperationException(Lang.T("name: 2–80 Zeichen (Buchstaben, Ziffern, Leerzeichen, . _ @ ' -), beginnt mit Buchstabe oder Ziffer."));
        // Only "ad" selects the LDAP layout. Every other Kind falls through to the Graph layout
        // below.
        if (q.Kind == "ad")
        {
            // A null server becomes "" and fails the check, so the script never receives an empty
            // $Server.
            if (!HostRx.IsMatch(server ?? ""))
                throw new InvalidOperationException(Lang.T("loginTarget: DC bzw. Domänenname (z. B. dc01.firma.local oder firma.local)."));
            // Order matches the AD prelude's param block: $Server, $Name, $Hours. Hours defaults
            // to 72 when absent.
            return [server, s, Int("hours", 72, 1, 720).ToString()];
        }
        // A null tenant becomes "" and fails the check here, before any Graph argument is built.
        if (!TenantRx.IsMatch(tenant ?? ""))
            throw new InvalidOperationException(Lang.T("Kein bzw. ungültiger Entra-Tenant für dieses Profil."));
        // Order matches the Graph prelude's param block: $Name, $Days, $Tenant. The null-forgiving
        // operator holds because a null tenant has already failed the pattern check above.
        return [s, Int("days", 14, 1, 30).ToString(), tenant!];

        // Local helper that reads an optional integer from the same input object and enforces its
        // range.
        int Int(string key, int def, int min, int max)
        {
            // Anything that does not read as an int, including a missing key, falls back to the
            // default instead of failing. An explicit value is range-checked on the next line.
            var v = input[key] is JsonValue jv && jv.TryGetValue<int>(out var x) ? x : def;
            // For example, hours = 0 or days = 31 throws with a message such as "hours: 1–720.",
            // which names the key and its allowed range.
            if (v < min || v > max) throw new InvalidOperationException($"{key}: {min}–{max}.");
            return v;
        }
    }

    /// <summary>
    /// Same host that the Graph prelude prefixes to every request path in G.
    /// </summary>
    public const string GraphTarget = "graph.microsoft.com";
}
