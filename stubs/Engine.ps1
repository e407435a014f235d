# Engine.ps1 - STAND-IN for the PowerShell scan engine of the ALNOLIA System Health Checker.
# It is not the engine: it commands no machine and scans nothing. It only speaks the engine's
# protocol so the app starts: one JSON command a line on stdin ({"id":N,"cmd":"...","args":...});
# replies on stdout, each line prefixed with RS (0x1E): {"event":"ready"} first, then
# {"id":N,"ok":true,"data":...} for "hello" and {"id":N,"ok":false,"error":"..."} for every other
# command. The app finds it through VALSANEX_ENGINE (full path) or as Engine.ps1 next to the exe
# or in a folder above it.
$ErrorActionPreference = 'Stop'
$utf8 = New-Object System.Text.UTF8Encoding $false
[Console]::InputEncoding = $utf8
[Console]::OutputEncoding = $utf8
$RS = [char]0x1E

function Send($obj) {
    [Console]::Out.WriteLine($RS + (ConvertTo-Json $obj -Compress -Depth 6))
    [Console]::Out.Flush()
}

# What the app reads from hello: profile scan folder and its saved scans, defaults for scans
# and the Windows sign-in.
function Hello {
    $prof = if ($env:VALSANEX_PROFILEDIR) { $env:VALSANEX_PROFILEDIR } else { $PSScriptRoot }
    $scanDir = Join-Path $prof 'Scans'
    # PowerShell on Linux has no Get-CimInstance; under 'Stop' calling it would end the script.
    $cs = if (Get-Command Get-CimInstance -ErrorAction SilentlyContinue) { Get-CimInstance Win32_ComputerSystem -ErrorAction SilentlyContinue }
    @{
        dataDir       = if ($env:VALSANEX_DATADIR) { $env:VALSANEX_DATADIR } else { $prof }
        scanDir       = $scanDir
        scans         = @()
        activeDays    = 90
        parallel      = 8
        defaultDomain = if ($env:USERDNSDOMAIN) { $env:USERDNSDOMAIN.ToLowerInvariant() } else { '' }
        partOfDomain  = [bool]$cs.PartOfDomain
        windowsUser   = "$env:USERDOMAIN\$env:USERNAME"
    }
}

Send @{ event = 'ready' }
while ($null -ne ($line = [Console]::In.ReadLine())) {
    if ($line.Trim().Length -eq 0) { continue }
    try { $req = ConvertFrom-Json $line } catch { [Console]::Error.WriteLine("unreadable command: $line"); continue }
    if ($req.cmd -eq 'hello') { Send @{ id = $req.id; ok = $true; data = (Hello) } }
    else { Send @{ id = $req.id; ok = $false; error = "Platzhalter-Engine (stubs/Engine.ps1): den Befehl '$($req.cmd)' gibt es hier nicht." } }
}
