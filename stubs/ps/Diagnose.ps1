# Stand-in for the Windows cmdlets and COM objects of the 점검·진단 screens (업그레이드 진단, 문제 기록
# 분석, 드라이버·장치 점검, 보안 점검), over the fake PC in $env:FAKEPC:
#   Get-WinEvent -FilterHashtable      events.json (DaysAgo or TimeCreated per entry)
#   Get-Partition, Get-Disk            cim/MSFT_Partition.json, cim/MSFT_Disk.json
#   Get-NetIPAddress                   cim/MSFT_NetIPAddress.json
#   Microsoft.Update.Session (COM), Microsoft.Update.UpdateColl, Get-HotFix
#                                      updates.json: History, HotFixes, Drivers (available driver updates);
#                                      installing a driver clears its device's problem in cim/Win32_PnPEntity.json
#   Get-MpComputerStatus, Set-MpPreference, Update-MpSignature, Start-MpScan, Get-MpThreat
#                                      defender.json, with Defender's row in cim/AntiVirusProduct.json
#   Get-/Set-NetFirewallProfile        registry SharedAccess\Parameters\FirewallPolicy\*Profile EnableFirewall
#   Set-SmbServerConfiguration, Get-/Disable-WindowsOptionalFeature
#                                      registry LanmanServer\Parameters SMB1, mrxsmb10 Start; features.json
#   Shell.Application (COM)            NameSpace(drive).Self.ExtendedProperty('System.Volume.BitLockerProtection')
#                                      from cim/Win32_EncryptableVolume.json
#   [Security.Principal.WindowsIdentity]::GetCurrent()   the fake PC's user (env USERNAME, its SID from accounts.json)

# The COM hook (Register-FakeComObject) lives in Shell.ps1, which sorts after this file.
if (-not (Get-Command Register-FakeComObject -CommandType Function -EA SilentlyContinue)) { . (Join-Path $PSScriptRoot 'Shell.ps1') }

# A record's time: now minus its DaysAgo, else its own date field.
function Get-FakeTime($o, [string]$Field) {
    if ($null -ne $o.DaysAgo) { return (Get-Date).AddDays(-[double]$o.DaysAgo) }
    if ($o.$Field) { [datetime]$o.$Field }
}

#region event log
function Get-WinEvent {
    [CmdletBinding()]
    param([Parameter(Mandatory)][hashtable[]]$FilterHashtable)
    $levels = @{ 1 = '위험'; 2 = '오류'; 3 = '경고'; 4 = '정보' }
    $all = foreach ($e in @(Read-FakePC 'events')) {
        if ($null -eq $e) { continue }
        $t = Get-FakeTime $e 'TimeCreated'
        foreach ($h in $FilterHashtable) {
            $ok = $true
            foreach ($k in 'LogName', 'ProviderName', 'Id', 'Level') { if ($h.ContainsKey($k) -and @($h[$k]) -notcontains $e.$k) { $ok = $false } }
            if ($h.StartTime -and $t -lt $h.StartTime) { $ok = $false }
            if ($ok) {
                [pscustomobject]@{
                    TimeCreated = $t; Id = [int]$e.Id; ProviderName = $e.ProviderName; LogName = $e.LogName; Level = [byte]$e.Level
                    LevelDisplayName = $levels[[int]$e.Level]; MachineName = $env:COMPUTERNAME; Message = $e.Message
                    Properties = @($e.Properties | ForEach-Object { [pscustomobject]@{ Value = $_ } })
                }
                break
            }
        }
    }
    # Newest first, as Windows reads a log.
    $all = @($all | Sort-Object TimeCreated -Descending)
    if ($all.Count -eq 0) { Write-Error 'No events were found that match the specified selection criteria.' -Category ObjectNotFound -ErrorId 'NoMatchingEventsFound,Microsoft.PowerShell.Commands.GetWinEventCommand'; return }
    $all
}
#endregion

#region storage and network
function Get-Partition {
    [CmdletBinding()] param([char[]]$DriveLetter)
    $p = @(Get-CimInstance MSFT_Partition | Where-Object { $_.DriveLetter -and $DriveLetter -contains [char]$_.DriveLetter })
    if ($p.Count -eq 0) { Write-Error "No MSFT_Partition objects found with property 'DriveLetter' equal to '$DriveLetter'." -Category ObjectNotFound; return }
    $p
}

function Get-Disk {
    [CmdletBinding()] param([uint32[]]$Number)
    $d = @(Get-CimInstance MSFT_Disk | Where-Object { -not $PSBoundParameters.ContainsKey('Number') -or $Number -contains $_.Number })
    if ($d.Count -eq 0) { Write-Error "No MSFT_Disk objects found with property 'Number' equal to '$Number'." -Category ObjectNotFound; return }
    $d
}

function Get-NetIPAddress {
    [CmdletBinding()] param([ValidateSet('IPv4', 'IPv6')][string]$AddressFamily)
    $af = @{ IPv4 = 2; IPv6 = 23 }[$AddressFamily]
    Get-CimInstance MSFT_NetIPAddress | Where-Object { -not $af -or $_.AddressFamily -eq $af }
}
#endregion

#region Windows Update (COM) and installed updates
function Get-HotFix {
    [CmdletBinding()] param()
    foreach ($h in @((Read-FakePC 'updates').HotFixes)) {
        if ($null -eq $h) { continue }
        $t = Get-FakeTime $h 'InstalledOn'
        [pscustomobject]@{ Source = $env:COMPUTERNAME; Description = $h.Description; HotFixID = $h.HotFixID; InstalledBy = $h.InstalledBy; InstalledOn = $(if ($t) { $t.Date }) }
    }
}

# An IUpdate for an available driver (a row of updates.json Drivers).
function New-FakeDriverUpdate($d) {
    $u = [pscustomobject]@{
        Identity = [pscustomobject]@{ UpdateID = $d.UpdateID; RevisionNumber = 1 }; Title = $d.Title; Type = 2
        DriverClass = $d.DriverClass; DriverManufacturer = $d.DriverManufacturer; DriverModel = $d.DriverModel
        DriverHardwareID = $d.DriverHardwareID; DriverVerDate = [datetime]$d.DriverVerDate; MaxDownloadSize = [decimal]$d.MaxDownloadSize
        IsInstalled = [bool]$d.IsInstalled; IsHidden = [bool]$d.IsHidden; IsDownloaded = $false; EulaAccepted = $false
        RebootRequired = [bool]$d.RebootRequired
    }
    $u | Add-Member -MemberType ScriptMethod AcceptEula { $this.EulaAccepted = $true }
    $u
}

# IUpdateCollection: Add, Item, Count.
function New-FakeUpdateColl {
    $c = [pscustomobject]@{ List = [Collections.Generic.List[object]]::new() }
    $c | Add-Member -MemberType ScriptMethod Add { param($u) $this.List.Add($u); $this.List.Count - 1 }
    $c | Add-Member -MemberType ScriptMethod Item { param($i) $this.List[$i] }
    $c | Add-Member -MemberType ScriptProperty Count { $this.List.Count }
    $c
}

# Installs the driver updates: each leaves the available list, goes into the history, and the
# devices it is for get it (their problem code clears, their name becomes the driver's model).
function Install-FakeDriverUpdates($Updates) {
    if (-not (Test-FakeAdmin)) { throw 'Exception from HRESULT: 0x80240044' }
    $db = Read-FakePC 'updates'
    $devs = @(Get-FakeCim Win32_PnPEntity)
    foreach ($u in $Updates) {
        $d = $db.Drivers | Where-Object UpdateID -eq $u.Identity.UpdateID
        if ($d) { $d.IsInstalled = $true }
        $db.History = @([pscustomobject]@{ Title = $u.Title; Operation = 1; ResultCode = 2; HResult = 0; Date = (Get-Date).ToUniversalTime().ToString('o') }) + @($db.History)
        foreach ($dev in $devs) {
            if (-not ($dev.HardwareID | Where-Object { $_ -like "$($u.DriverHardwareID)*" })) { continue }
            if ($dev.ConfigManagerErrorCode -eq 28) { $dev.Name = $u.DriverModel; $dev.PNPClass = $u.DriverClass }
            $dev.ConfigManagerErrorCode = 0; $dev.Status = 'OK'
        }
    }
    Save-FakePC 'updates' $db
    Save-FakeCim Win32_PnPEntity $devs
}

function New-FakeUpdateSearcher {
    $s = [pscustomobject]@{ ServerSelection = 0; ServiceID = '00000000-0000-0000-0000-000000000000'; Online = $true; ClientApplicationID = '' }
    # Only driver updates are offered: "IsInstalled=0 and Type='Driver' [and IsHidden=0]".
    $s | Add-Member -MemberType ScriptMethod Search {
        param([string]$Criteria)
        $wu = Get-FakeServices | Where-Object Name -eq 'wuauserv'
        if ($wu -and $wu.StartType -eq 'Disabled') { throw 'Exception from HRESULT: 0x80070422' }
        $installed = $Criteria -match 'IsInstalled\s*=\s*1'
        $list = if ($Criteria -notmatch "Type\s*=\s*'Software'") {
            foreach ($d in @((Read-FakePC 'updates').Drivers)) {
                if ($null -eq $d -or [bool]$d.IsInstalled -ne $installed -or ($Criteria -match 'IsHidden\s*=\s*0' -and $d.IsHidden)) { continue }
                New-FakeDriverUpdate $d
            }
        }
        [pscustomobject]@{ ResultCode = 2; Updates = @($list) }
    }
    $s | Add-Member -MemberType ScriptMethod GetTotalHistoryCount { @((Read-FakePC 'updates').History | Where-Object { $_ }).Count }
    # Newest first; dates in UTC, as the COM object gives them.
    $s | Add-Member -MemberType ScriptMethod QueryHistory {
        param([int]$Start, [int]$Count)
        $h = foreach ($e in @((Read-FakePC 'updates').History)) {
            if ($null -eq $e) { continue }
            [pscustomobject]@{ Date = (Get-FakeTime $e 'Date').ToUniversalTime(); Title = $e.Title; Operation = [int]$e.Operation; ResultCode = [int]$e.ResultCode; HResult = [int]$e.HResult; Description = '' }
        }
        @($h | Sort-Object Date -Descending | Select-Object -Skip $Start -First $Count)
    }
    $s
}

Register-FakeComObject 'Microsoft.Update.UpdateColl' { New-FakeUpdateColl }
Register-FakeComObject 'Microsoft.Update.Session' {
    $s = [pscustomobject]@{ ClientApplicationID = ''; ReadOnly = $false }
    $s | Add-Member -MemberType ScriptMethod CreateUpdateSearcher { New-FakeUpdateSearcher }
    $s | Add-Member -MemberType ScriptMethod CreateUpdateDownloader {
        $d = [pscustomobject]@{ Updates = $null }
        $d | Add-Member -MemberType ScriptMethod Download { foreach ($u in $this.Updates.List) { $u.IsDownloaded = $true }; [pscustomobject]@{ ResultCode = 2; HResult = 0 } }
        $d
    }
    $s | Add-Member -MemberType ScriptMethod CreateUpdateInstaller {
        $i = [pscustomobject]@{ Updates = $null }
        $i | Add-Member -MemberType ScriptMethod Install {
            $list = @($this.Updates.List)
            Install-FakeDriverUpdates $list
            $r = [pscustomobject]@{ ResultCode = 2; HResult = 0; RebootRequired = [bool]($list | Where-Object RebootRequired) }
            $r | Add-Member -MemberType ScriptMethod GetUpdateResult { param($n) [pscustomobject]@{ ResultCode = 2; HResult = 0 } }
            $r
        }
        $i
    }
    $s
}
#endregion

#region Microsoft Defender
# Windows Security Center keeps Defender's state in its AntiVirusProduct row: bits 12-15 on, 4-7 out of date.
function Update-FakeDefenderProduct($mp) {
    $rows = @(Get-FakeCim AntiVirusProduct)
    foreach ($r in $rows | Where-Object displayName -eq 'Windows Defender') {
        $on = if ($mp.RealTimeProtectionEnabled) { 0x1000 } else { 0 }
        $old = if (((Get-Date) - (Get-FakeMpSignatureDate $mp)).TotalDays -gt 7) { 0x10 } else { 0 }
        $r.productState = 0x60100 -bor $on -bor $old
    }
    Save-FakeCim AntiVirusProduct $rows
}
function Get-FakeMpSignatureDate($mp) {
    if ($null -ne $mp.SignatureDaysAgo) { (Get-Date).AddDays(-[double]$mp.SignatureDaysAgo) } else { [datetime]$mp.AntivirusSignatureLastUpdated }
}
function Save-FakeMp($mp) { Save-FakePC 'defender' $mp; Update-FakeDefenderProduct $mp }
function Assert-FakeMpAdmin { if (-not (Test-FakeAdmin)) { throw 'Operation failed with the following error: 0x800106ba' } }

function Get-MpComputerStatus {
    [CmdletBinding()] param()
    $mp = Read-FakePC 'defender'
    $scan = if ($null -ne $mp.QuickScanDaysAgo) { (Get-Date).AddDays(-[double]$mp.QuickScanDaysAgo) } elseif ($mp.QuickScanEndTime) { [datetime]$mp.QuickScanEndTime }
    [pscustomobject]@{
        AMRunningMode = $mp.AMRunningMode; AMServiceEnabled = $true; AntivirusEnabled = [bool]$mp.AntivirusEnabled
        RealTimeProtectionEnabled = [bool]$mp.RealTimeProtectionEnabled; AntivirusSignatureVersion = $mp.AntivirusSignatureVersion
        AntivirusSignatureLastUpdated = Get-FakeMpSignatureDate $mp; QuickScanEndTime = $scan
        QuickScanAge = $(if ($scan) { [uint32]((Get-Date).Date - $scan.Date).TotalDays } else { [uint32]::MaxValue })
    }
}

# Real-time protection follows the setting only while Defender is the active antivirus (not in passive mode).
function Set-MpPreference {
    [CmdletBinding()] param([bool]$DisableRealtimeMonitoring)
    Assert-FakeMpAdmin
    $mp = Read-FakePC 'defender'
    if ($mp.AMRunningMode -eq 'Normal') { $mp.RealTimeProtectionEnabled = -not $DisableRealtimeMonitoring }
    Save-FakeMp $mp
}

function Update-MpSignature {
    [CmdletBinding()] param()
    Assert-FakeMpAdmin
    $mp = Read-FakePC 'defender'
    $v = [version]$mp.AntivirusSignatureVersion
    $mp.AntivirusSignatureVersion = '{0}.{1}.{2}.0' -f $v.Major, ($v.Minor + 1), ($v.Build + 7)
    $mp.PSObject.Properties.Remove('SignatureDaysAgo')
    $mp | Add-Member -NotePropertyName AntivirusSignatureLastUpdated -NotePropertyValue (Get-Date).ToString('o') -Force
    Save-FakeMp $mp
}

# A quick scan finds the threats lying in the fake PC (Malware: paths under C:\ that still exist).
function Start-MpScan {
    [CmdletBinding()] param([ValidateSet('QuickScan', 'FullScan', 'CustomScan')][string]$ScanType = 'QuickScan')
    Assert-FakeMpAdmin
    $mp = Read-FakePC 'defender'
    $found = @(foreach ($m in @($mp.Malware)) { if ($m -and (Test-Path -LiteralPath $m.Path)) { [pscustomobject]@{ ThreatName = $m.ThreatName; Resources = @('file:_' + $m.Path); IsActive = $true } } })
    $mp.Threats = @(@($mp.Threats | Where-Object { $_ -and $found.ThreatName -notcontains $_.ThreatName }) + $found)
    $mp.PSObject.Properties.Remove('QuickScanDaysAgo')
    $mp | Add-Member -NotePropertyName QuickScanEndTime -NotePropertyValue (Get-Date).ToString('o') -Force
    Save-FakeMp $mp
}

function Get-MpThreat {
    [CmdletBinding()] param()
    @((Read-FakePC 'defender').Threats) | Where-Object { $_ } | ForEach-Object { [pscustomobject]@{ ThreatName = $_.ThreatName; Resources = @($_.Resources); IsActive = [bool]$_.IsActive } }
}
#endregion

#region firewall, SMB, optional features
$script:FwProfiles = [ordered]@{ Domain = 'DomainProfile'; Private = 'StandardProfile'; Public = 'PublicProfile' }
$script:FwPolicy = 'HKLM:\SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\'

function Get-NetFirewallProfile {
    [CmdletBinding()] param()
    foreach ($p in $script:FwProfiles.Keys) {
        $on = (Get-ItemProperty ($script:FwPolicy + $script:FwProfiles[$p]) -EA SilentlyContinue).EnableFirewall -eq 1
        [pscustomobject]@{ Name = $p; Enabled = $on; DefaultInboundAction = 'NotConfigured'; DefaultOutboundAction = 'NotConfigured' }
    }
}

function Set-NetFirewallProfile {
    [CmdletBinding()] param([Parameter(Mandatory)][string[]]$Profile, [Parameter(Mandatory)][string]$Enabled)
    if (-not (Test-FakeAdmin)) { throw 'Access is denied.' }
    $v = if ($Enabled -match '^(True|1)$') { 1 } else { 0 }
    foreach ($p in $Profile) { Set-FakeRegDword ($script:FwPolicy + $script:FwProfiles[$p]) EnableFirewall $v }
}

function Set-FakeRegDword([string]$Key, [string]$Name, [int]$Value) {
    if (-not (Test-Path $Key)) { $null = New-Item $Key -Force }
    Set-ItemProperty $Key $Name $Value -Type DWord
}

function Set-SmbServerConfiguration {
    [CmdletBinding(SupportsShouldProcess)] param([bool]$EnableSMB1Protocol, [switch]$Force)
    if (-not (Test-FakeAdmin)) { throw 'Access is denied.' }
    Set-FakeRegDword 'HKLM:\SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters' SMB1 ([int]$EnableSMB1Protocol)
}

function Get-WindowsOptionalFeature {
    [CmdletBinding()] param([switch]$Online, [string]$FeatureName)
    if (-not (Test-FakeAdmin)) { throw 'The requested operation requires elevation.' }
    @(Read-FakePC 'features') | Where-Object { $_ -and $_.FeatureName -eq $FeatureName } |
        ForEach-Object { [pscustomobject]@{ FeatureName = $_.FeatureName; DisplayName = $_.DisplayName; State = $_.State; RestartNeeded = $_.State -like '*Pending' } }
}

# Turning SMB1Protocol off also stops its client driver (mrxsmb10) and server side; the files go at the restart.
function Disable-WindowsOptionalFeature {
    [CmdletBinding()] param([switch]$Online, [Parameter(Mandatory)][string]$FeatureName, [switch]$NoRestart)
    if (-not (Test-FakeAdmin)) { throw 'The requested operation requires elevation.' }
    $all = @(Read-FakePC 'features')
    $f = $all | Where-Object FeatureName -eq $FeatureName
    if (-not $f) { throw "Feature name $FeatureName is unknown." }
    if ($f.State -eq 'Enabled') { $f.State = 'DisablePending' }
    Save-FakePC 'features' $all
    if ($FeatureName -eq 'SMB1Protocol') {
        Set-FakeRegDword 'HKLM:\SYSTEM\CurrentControlSet\Services\mrxsmb10' Start 4
        Set-FakeRegDword 'HKLM:\SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters' SMB1 0
    }
    [pscustomobject]@{ Online = $true; RestartNeeded = $true }
}
#endregion

#region Shell.Application (BitLocker state of a drive) and the current user
# System.Volume.BitLockerProtection: 1 on, 2 off, 3 encrypting, 4 decrypting, 5 suspended.
function Get-FakeBitLockerProtection([string]$Drive) {
    $v = Get-FakeCim Win32_EncryptableVolume | Where-Object DriveLetter -eq $Drive.Substring(0, 2).ToUpperInvariant()
    if (-not $v) { return }
    switch ([int]$v.ConversionStatus) { 0 { 2 } 2 { 3 } 3 { 4 } default { if ($v.ProtectionStatus -eq 1) { 1 } else { 5 } } }
}

Register-FakeComObject 'Shell.Application' {
    $sh = [pscustomobject]@{}
    $sh | Add-Member -MemberType ScriptMethod NameSpace {
        param($Path)
        $self = [pscustomobject]@{ Path = [string]$Path; Name = [string]$Path }
        $self | Add-Member -MemberType ScriptMethod ExtendedProperty { param($n) if ($n -eq 'System.Volume.BitLockerProtection' -and $this.Path -match '^[A-Za-z]:\\?$') { Get-FakeBitLockerProtection $this.Path } }
        [pscustomobject]@{ Title = [string]$Path; Self = $self }
    }
    $sh
}

# pwsh off Windows has no WindowsIdentity; scripts that name the type get the fake PC's user.
if (-not $env:USERSID) {
    $acc = Read-FakePC 'accounts'
    $me = $acc.Users | Where-Object Name -eq $env:USERNAME
    if ($me) { $env:USERSID = "$($acc.ComputerSid)-$($me.Rid)" }
}
if (-not ([AppDomain]::CurrentDomain.GetAssemblies() | ForEach-Object { $_.GetType('Security.Principal.WindowsIdentity') } | Where-Object { $_ })) {
    Add-Type -TypeDefinition @'
namespace Security.Principal {
    public class FakeSid { public string Value; public override string ToString() { return Value; } }
    public class WindowsIdentity {
        public string Name; public FakeSid User;
        public static WindowsIdentity GetCurrent() {
            System.Func<string, string> env = System.Environment.GetEnvironmentVariable;
            return new WindowsIdentity { Name = env("COMPUTERNAME") + "\\" + env("USERNAME"), User = new FakeSid { Value = env("USERSID") } };
        }
    }
}
'@
}
#endregion
