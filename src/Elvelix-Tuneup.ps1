# Tune-up engine, run by TuneupWindow under Windows PowerShell 5.1 (PowerShell 7 runs it too).
#   -Plan -ResultFile <file>: reads the PC and writes one JSON object (drive, space, SSD,
#       start-up programs that are switched on).
#   -Run -Steps A,B -StatusFile <file> -OutputRoot <folder> [-DisableStartupFile <file>]:
#       does the chosen steps, appends one JSON object a line to the status file while it
#       works and writes the report (JSON and HTML) into the output folder.
# Never done: registry cleaning, driver updates, deleting documents or downloads, turning off
# antivirus, services or Windows Update, restarting the PC.
param(
    [switch]$Plan,
    [string]$ResultFile,
    [switch]$Run,
    [string[]]$Steps,
    [string]$StatusFile,
    [string]$OutputRoot,
    [string]$DisableStartupFile
)

$ErrorActionPreference = 'Stop'
$drive = $env:SystemDrive
$runKey = 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Run'
$approvedKey = 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run'
# The usual start-up programs the Tune-up offers to turn off, matched on the Run value's name.
$usualStartup = 'Spotify|Steam|Discord|Skype|EpicGames|Origin|uTorrent|BitTorrent'
$names = @{
    Temp = 'Temporary files'; Browser = 'Browser cache'; RecycleBin = 'Recycle Bin'
    WindowsUpdate = 'Old Windows Update files'; Startup = 'Start-up programs'; Ssd = 'Optimise SSD'
    BigDownloads = 'Big old downloads'
}
$startupOff = @()
$bigDownloads = @()

function Test-Server {
    # Only Windows answers this; elsewhere it counts as no server.
    try { return (Get-CimInstance Win32_OperatingSystem).ProductType -ne 1 } catch { return $false }
}

function Test-Ssd {
    try {
        $disk = Get-Partition -DriveLetter $drive.TrimEnd(':') | Get-Disk
        return [bool](Get-PhysicalDisk | Where-Object { $_.DeviceId -eq [string]$disk.Number -and $_.MediaType -eq 'SSD' })
    } catch { return $false }
}

function Get-Free {
    try { return ([IO.DriveInfo]::new($drive)).AvailableFreeSpace } catch { return 0 }
}

function Format-Size([double]$bytes) {
    $units = 'B', 'KB', 'MB', 'GB', 'TB'
    $u = 0
    while ($bytes -ge 1024 -and $u -lt $units.Count - 1) { $bytes /= 1024; $u++ }
    if ($u -eq 0) { return '{0:0} B' -f $bytes }
    return ('{0:0.#} ' -f $bytes) + $units[$u]
}

# The Run values of the usual start-up programs that Task Manager does not mark as off.
function Get-Startup {
    try {
        $key = Get-Item -LiteralPath $runKey
        $approved = Get-Item -LiteralPath $approvedKey -ErrorAction SilentlyContinue
    } catch { return }
    foreach ($name in $key.GetValueNames()) {
        if ($name -notmatch $usualStartup) { continue }
        $mark = $null
        if ($approved) { $mark = $approved.GetValue($name) }
        # Task Manager's mark is off when its first byte is odd.
        if ($mark -and ($mark[0] -band 1)) { continue }
        [ordered]@{ name = $name; exe = [string]$key.GetValue($name); id = $name }
    }
}

function Write-Status($o) {
    [IO.File]::AppendAllText($StatusFile, (ConvertTo-Json -InputObject $o -Compress -Depth 5) + "`n")
}

function Result($status, $detail, [double]$freed) { @{ status = $status; detail = $detail; freed = $freed } }

function Cleaned([double]$freed) {
    if ($freed -gt 0) { return Result 'done' ('Freed ' + (Format-Size $freed)) $freed }
    Result 'done' 'Nothing to clean' 0
}

# Deletes the files under the folders that were last written more than $days days ago and
# returns the bytes freed; files in use are skipped.
function Remove-OldFiles($dirs, [double]$days) {
    $cut = (Get-Date).AddDays(-$days)
    $freed = 0
    foreach ($d in $dirs) {
        if (-not (Test-Path -LiteralPath $d)) { continue }
        foreach ($f in Get-ChildItem -LiteralPath $d -File -Recurse -Force -ErrorAction SilentlyContinue) {
            if ($f.LastWriteTime -ge $cut) { continue }
            try { Remove-Item -LiteralPath $f.FullName -Force; $freed += $f.Length } catch { }
        }
    }
    $freed
}

# ---------- steps ----------
function Step-Temp {
    Cleaned (Remove-OldFiles @($env:TEMP, (Join-Path $env:windir 'Temp'), (Join-Path $env:LOCALAPPDATA 'CrashDumps'),
        (Join-Path $env:LOCALAPPDATA 'Microsoft\Windows\WER'), (Join-Path $env:ProgramData 'Microsoft\Windows\WER')) 1)
}

function Step-Browser {
    $dirs = @(foreach ($cache in 'Google\Chrome\User Data\*\Cache', 'Microsoft\Edge\User Data\*\Cache',
            'BraveSoftware\Brave-Browser\User Data\*\Cache', 'Mozilla\Firefox\Profiles\*\cache2') {
        Get-ChildItem -Path (Join-Path $env:LOCALAPPDATA $cache) -Directory -Force -ErrorAction SilentlyContinue | ForEach-Object FullName
    })
    if ($dirs.Count -eq 0) { return Result 'skipped' 'No browser cache found' 0 }
    Cleaned (Remove-OldFiles $dirs 0)
}

function Step-RecycleBin {
    $cut = (Get-Date).AddDays(-30).ToFileTime()
    $freed = 0
    foreach ($info in Get-ChildItem -Path (Join-Path $drive '$Recycle.Bin\*\$I*') -File -Force -ErrorAction SilentlyContinue) {
        # Each deleted item has an $I file (its size at byte 8, when it was deleted at byte 16)
        # and its content under the same name with $R.
        $b = [IO.File]::ReadAllBytes($info.FullName)
        if ($b.Length -lt 24 -or [BitConverter]::ToInt64($b, 16) -ge $cut) { continue }
        $item = Join-Path $info.DirectoryName ('$R' + $info.Name.Substring(2))
        try {
            if (Test-Path -LiteralPath $item) { Remove-Item -LiteralPath $item -Recurse -Force }
            Remove-Item -LiteralPath $info.FullName -Force
            $freed += [BitConverter]::ToInt64($b, 8)
        } catch { }
    }
    Cleaned $freed
}

function Step-WindowsUpdate {
    Cleaned ((Remove-OldFiles @(Join-Path $env:windir 'SoftwareDistribution\Download') 10) +
        (Remove-OldFiles @(Join-Path $env:windir 'ServiceProfiles\NetworkService\AppData\Local\Microsoft\Windows\DeliveryOptimization\Cache') 0))
}

function Step-Startup {
    $ids = @()
    if ($DisableStartupFile) { $ids = @(Get-Content -LiteralPath $DisableStartupFile -Encoding UTF8 | Where-Object { $_ }) }
    if ($ids.Count -eq 0) { return Result 'skipped' 'None chosen' 0 }
    if (-not (Test-Path -LiteralPath $approvedKey)) { New-Item -Path $approvedKey -Force | Out-Null }
    # Task Manager's own mark: 3 (off), then when it was turned off, so it can be switched back
    # on there.
    $mark = [byte[]]((3, 0, 0, 0) + [BitConverter]::GetBytes((Get-Date).ToFileTime()))
    foreach ($id in $ids) {
        New-ItemProperty -LiteralPath $approvedKey -Name $id -PropertyType Binary -Value $mark -Force | Out-Null
        $script:startupOff += $id
    }
    Result 'done' "$($ids.Count) turned off" 0
}

function Step-Ssd {
    if (-not (Test-Ssd)) { return Result 'skipped' 'Hard disk, skipped' 0 }
    Optimize-Volume -DriveLetter $drive.TrimEnd(':') -ReTrim
    Result 'done' 'TRIM done' 0
}

function Step-BigDownloads {
    $cut = (Get-Date).AddDays(-90)
    $big = @(Get-ChildItem -LiteralPath (Join-Path $env:USERPROFILE 'Downloads') -File -Recurse -Force -ErrorAction SilentlyContinue |
        Where-Object { $_.Length -gt 500MB -and $_.LastWriteTime -lt $cut })
    if ($big.Count -eq 0) { return Result 'done' 'None found' 0 }
    $script:bigDownloads = @($big | ForEach-Object { [ordered]@{ path = $_.FullName; size = Format-Size $_.Length; modified = $_.LastWriteTime.ToString('yyyy-MM-dd') } })
    Result 'listed' ('{0} file{1} ({2}), listed in the report' -f $big.Count, ('s' * [int]($big.Count -ne 1)), (Format-Size ($big | Measure-Object Length -Sum).Sum)) 0
}

# ---------- plan ----------
if ($Plan) {
    if (Test-Server) { Write-Output 'This is Windows Server: the Tune-up is for PCs.'; exit 1 }
    $d = [IO.DriveInfo]::new($drive)
    $pc = [ordered]@{
        drive = $drive; freeBytes = $d.AvailableFreeSpace; totalBytes = $d.TotalSize
        ssd = (Test-Ssd); startup = @(Get-Startup)
    }
    [IO.File]::WriteAllText($ResultFile, (ConvertTo-Json -InputObject $pc -Depth 5))
    exit 0
}

# ---------- run ----------
if (-not $Run) { Write-Output 'Use -Plan or -Run.'; exit 1 }
$started = Get-Date
try {
    if (Test-Server) { throw 'this is Windows Server: the Tune-up is for PCs.' }
    $freeBefore = Get-Free
    $cleaned = 0
    $results = @()
    # Under -File the keys arrive as one comma-joined string.
    foreach ($k in @($Steps | ForEach-Object { $_ -split ',' } | Where-Object { $_ })) {
        Write-Status ([ordered]@{ t = 'step'; key = $k })
        # A step that fails is reported and the run goes on.
        try { $r = & "Step-$k" } catch { $r = Result 'failed' ('Failed: ' + $_.Exception.Message) 0 }
        $cleaned += $r.freed
        $line = [ordered]@{ t = 'stepdone'; key = $k; name = $names[$k]; status = $r.status; detail = $r.detail; size = '' }
        if ($r.freed -gt 0) { $line.size = Format-Size $r.freed }
        Write-Status $line
        $results += $line
    }

    $finished = Get-Date
    $span = $finished - $started
    New-Item -ItemType Directory -Force -Path $OutputRoot | Out-Null
    $stamp = $started.ToString('yyyyMMdd-HHmm')
    $done = [ordered]@{
        t = 'done'; html = Join-Path $OutputRoot "tuneup-$stamp.html"; json = Join-Path $OutputRoot "tuneup-$stamp.json"
        durationText = '{0} min {1} s' -f [math]::Floor($span.TotalMinutes), $span.Seconds
        cleaned = Format-Size $cleaned; freeBefore = Format-Size $freeBefore; freeAfter = Format-Size (Get-Free)
        startupOff = @($startupOff)
    }
    $report = [ordered]@{
        tool = 'Elvelix TrueTest Tune-up'; computer = $env:COMPUTERNAME
        started = $started.ToString('s'); finished = $finished.ToString('s'); durationText = $done.durationText
        cleaned = $done.cleaned; freeBefore = $done.freeBefore; freeAfter = $done.freeAfter
        startupOff = $done.startupOff; steps = $results
        bigDownloads = $bigDownloads
    }
    [IO.File]::WriteAllText($done.json, (ConvertTo-Json -InputObject $report -Depth 5))

    function Html($text) { [Net.WebUtility]::HtmlEncode([string]$text) }
    $rows = ($results | ForEach-Object { "<tr><td>$(Html $_.name)</td><td>$(Html $_.detail)</td><td>$(Html $_.size)</td></tr>" }) -join "`n"
    $files = ($bigDownloads | ForEach-Object { "<li>$(Html $_.path) ($(Html $_.size), $(Html $_.modified))</li>" }) -join "`n"
    if ($files) { $files = "<h2>Big old downloads (nothing was deleted)</h2>`n<ul>$files</ul>" }
    $off = 'none'
    if ($startupOff.Count -gt 0) { $off = Html ($startupOff -join ', ') }
    [IO.File]::WriteAllText($done.html, @"
<!DOCTYPE html>
<html><head><meta charset="utf-8"><title>Tune-up report</title></head>
<body style="font-family: Segoe UI, sans-serif">
<h1>Tune-up report</h1>
<p>$(Html $env:COMPUTERNAME) &middot; $(Html $report.started) &middot; took $(Html $done.durationText)</p>
<p>Space cleaned: $(Html $done.cleaned) &middot; $(Html $drive) free: $(Html $done.freeBefore) &rarr; $(Html $done.freeAfter) &middot; start-up turned off: $off</p>
<table border="1" cellpadding="6" cellspacing="0">
<tr><th>Step</th><th>Result</th><th>Cleaned</th></tr>
$rows
</table>
$files
</body></html>
"@)
    Write-Status $done
} catch {
    Write-Status ([ordered]@{ t = 'error'; text = 'The Tune-up stopped: ' + $_.Exception.Message })
    exit 1
}
