# Stand-in for the Windows local accounts cmdlets (Get-/New-/Set-/Enable-/Disable-LocalUser,
# Get-LocalGroup, Get-/Add-/Remove-LocalGroupMember), for [ADSI] WinNT:// group objects and for
# SecurityIdentifier (New-Object), over the fake PC's accounts.json: ComputerSid, Users (Name, Rid,
# Enabled, FullName, Description, PrincipalSource, PasswordRequired, PasswordLastSet, LastLogon) and
# Groups (Name, SID, Members as SIDs). As on Windows, a member SID that names nobody (an orphan)
# makes Get-LocalGroupMember fail, and changes need an elevated caller.

$script:WellKnown = @{ 'S-1-5-4' = 'NT AUTHORITY\INTERACTIVE'; 'S-1-5-11' = 'NT AUTHORITY\Authenticated Users' }

class FakeSid {
    [string]$Value
    [int]$BinaryLength
    FakeSid([string]$v) { $this.Value = $v; $this.BinaryLength = 8 + 4 * ($v.Split('-').Count - 3) }
    # The binary form: revision, sub-authority count, 6-byte authority, little-endian sub-authorities.
    FakeSid([byte[]]$b, [int]$o) { $this.Value = 'S-1-' + $b[$o + 7] + (-join (0..($b[$o + 1] - 1) | ForEach-Object { '-' + [BitConverter]::ToUInt32($b, $o + 8 + 4 * $_) })); $this.BinaryLength = 8 + 4 * $b[$o + 1] }
    [void] GetBinaryForm([byte[]]$b, [int]$o) {
        $p = $this.Value.Split('-'); $b[$o] = 1; $b[$o + 1] = $p.Count - 3; $b[$o + 7] = [byte]$p[2]
        for ($i = 3; $i -lt $p.Count; $i++) { [BitConverter]::GetBytes([uint32]$p[$i]).CopyTo($b, $o + 8 + 4 * ($i - 3)) }
    }
    [object] Translate([type]$t) {
        $n = Get-FakePrincipalName $this.Value
        if (-not $n) { throw 'Some or all identity references could not be translated.' }
        return [pscustomobject]@{ Value = $n }
    }
    [string] ToString() { return $this.Value }
}

# [ADSI]'WinNT://PC/Group,group': Members through Invoke (also on psbase), each with Name and objectSid.
class FakeAdsiMember { [string]$Name; [byte[]]$objectSid; [string]$Class }
class FakeAdsi {
    [string]$Path
    [object]$psbase
    FakeAdsi([string]$p) { $this.Path = $p; $this.psbase = $this }
    [object[]] Invoke([string]$m) {
        if ($m -ne 'Members' -or $this.Path -notmatch '^WinNT://[^/]+/([^,]+),group$') { throw "Unknown name. (0x80020006)" }
        $g = Find-FakeGroup (Read-FakePC 'accounts') $Matches[1]
        if (-not $g) { throw 'The group name could not be found. (0x800708AC)' }
        return @(foreach ($s in @($g.Members)) {
            $sid = [FakeSid]::new($s); $b = [byte[]]::new($sid.BinaryLength); $sid.GetBinaryForm($b, 0)
            $n = Get-FakePrincipalName $s
            [FakeAdsiMember]@{ Name = $(if ($n) { $n.Split('\')[-1] } else { $s }); objectSid = $b; Class = 'User' }
        })
    }
}
[psobject].Assembly.GetType('System.Management.Automation.TypeAccelerators')::Add('ADSI', [FakeAdsi])
# New-Object (Shell.ps1) makes the .NET types in $script:NetTypes through their scriptblock.
if (-not $script:NetTypes) { $script:NetTypes = @{} }
$script:NetTypes['Security.Principal.SecurityIdentifier'] = { param($v, $o) if ($v -is [byte[]]) { [FakeSid]::new($v, $o) } else { [FakeSid]::new($v) } }

function Get-FakeUserSid($Acc, $u) { "$($Acc.ComputerSid)-$($u.Rid)" }

# DOMAIN\name of a SID (a local user or group, or a well-known one); $null for an orphan.
function Get-FakePrincipalName([string]$Sid) {
    $acc = Read-FakePC 'accounts'
    $u = $acc.Users | Where-Object { (Get-FakeUserSid $acc $_) -eq $Sid }
    if ($u) { return "$env:COMPUTERNAME\$($u.Name)" }
    $g = $acc.Groups | Where-Object SID -eq $Sid
    if ($g) { return "BUILTIN\$($g.Name)" }
    $script:WellKnown[$Sid]
}

function ConvertTo-FakeLocalUser($Acc, $u) {
    $o = [pscustomobject]@{
        Name = $u.Name; Enabled = [bool]$u.Enabled; Description = [string]$u.Description; FullName = [string]$u.FullName
        SID = [FakeSid]::new((Get-FakeUserSid $Acc $u)); PrincipalSource = $u.PrincipalSource; ObjectClass = 'User'
        PasswordRequired = [bool]$u.PasswordRequired; PasswordLastSet = $u.PasswordLastSet; LastLogon = $u.LastLogon
        UserMayChangePassword = $true; PasswordExpires = $null; AccountExpires = $null
    }
    $o.PSObject.TypeNames.Insert(0, 'Microsoft.PowerShell.Commands.LocalUser')
    $o
}

function Write-FakeAccountError([string]$Message, [string]$Id, $Target, [string]$Category = 'ObjectNotFound') {
    Write-Error -Message $Message -Category $Category -ErrorId $Id -TargetObject $Target
}
# Module functions do not see the caller's $ErrorActionPreference; the cmdlets take it over, as the
# Windows cmdlets honour it (a script's 'Stop' turns their errors into exceptions).
function Use-FakeCallerEA($Cmdlet, $Bound) {
    if (-not $Bound.ContainsKey('ErrorAction')) { Set-Variable ErrorActionPreference $Cmdlet.SessionState.PSVariable.GetValue('ErrorActionPreference') -Scope 1 }
}
function Test-FakeAccountAdmin {
    if (Test-FakeAdmin) { return $true }
    Write-FakeAccountError 'Access denied.' 'AccessDenied' $null 'PermissionDenied'
    $false
}

# The users named, given by SID or given as objects (a string object is a name).
function Find-FakeUser($Acc, $Name, $SID, $InputObject) {
    foreach ($i in $InputObject) { if ($i -is [string]) { $Name += , $i } elseif ($i) { $SID += , [string]$i.SID } }
    foreach ($n in $Name) {
        $hit = @($Acc.Users | Where-Object { $_.Name -like $n })
        if (-not $hit -and -not [WildcardPattern]::ContainsWildcardCharacters($n)) { Write-FakeAccountError "User $n was not found." 'UserNotFound' $n }
        $hit
    }
    foreach ($s in $SID) {
        $hit = $Acc.Users | Where-Object { (Get-FakeUserSid $Acc $_) -eq [string]$s }
        if ($hit) { $hit } else { Write-FakeAccountError "User $s was not found." 'UserNotFound' $s }
    }
}

function Find-FakeGroup($Acc, $Name, $SID) {
    if ($Name -and $Name -isnot [string]) { $SID = [string]$Name.SID; $Name = $null }
    $g = if ($SID) { $Acc.Groups | Where-Object SID -eq ([string]$SID) } else { $Acc.Groups | Where-Object Name -eq $Name }
    if (-not $g) { Write-FakeAccountError "Group $Name$SID was not found." 'GroupNotFound' "$Name$SID" }
    $g
}

# The SID of a member as the cmdlets take it: an object with SID, a SID string or a [DOMAIN\]name.
function Resolve-FakeMember($Acc, $m) {
    if ($m -isnot [string]) { return [string]$m.SID }
    if ($m -match '^S-1-') { return $m }
    $n = $m.Split('\')[-1]
    $u = $Acc.Users | Where-Object Name -eq $n
    if ($u) { return Get-FakeUserSid $Acc $u }
    Write-FakeAccountError "Principal $m was not found." 'PrincipalNotFound' $m
}

function Get-LocalUser {
    [CmdletBinding(DefaultParameterSetName = 'Default')]
    param([Parameter(Position = 0, ParameterSetName = 'Default', ValueFromPipeline)][string[]]$Name, [Parameter(ParameterSetName = 'SID')][string[]]$SID)
    process {
        Use-FakeCallerEA $PSCmdlet $PSBoundParameters
        $acc = Read-FakePC 'accounts'
        $us = if ($Name -or $SID) { Find-FakeUser $acc $Name $SID $null } else { $acc.Users }
        foreach ($u in $us) { ConvertTo-FakeLocalUser $acc $u }
    }
}

function New-LocalUser {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$Name, [Parameter(Position = 1)][securestring]$Password, [switch]$NoPassword,
        [switch]$PasswordNeverExpires, [switch]$AccountNeverExpires, [switch]$UserMayNotChangePassword, [switch]$Disabled,
        [string]$FullName, [string]$Description)
    Use-FakeCallerEA $PSCmdlet $PSBoundParameters
    if (-not (Test-FakeAccountAdmin)) { return }
    $acc = Read-FakePC 'accounts'
    if (($acc.Users + $acc.Groups) | Where-Object Name -eq $Name) { return Write-FakeAccountError "User $Name already exists." 'UserExists' $Name 'ResourceExists' }
    if ($Name.Length -gt 20) { return Write-FakeAccountError "The name $Name is too long." 'InvalidName' $Name 'InvalidArgument' }
    if (-not $Password -and -not $NoPassword) { return Write-FakeAccountError 'A password or -NoPassword is required.' 'PasswordRequired' $Name 'InvalidArgument' }
    $rid = 1 + (@(1000) + @($acc.Users.Rid) | Measure-Object -Maximum).Maximum
    $u = [pscustomobject]@{ Name = $Name; Rid = $rid; Enabled = -not $Disabled; FullName = $FullName; Description = $Description; PrincipalSource = 'Local'
        PasswordRequired = -not $NoPassword; PasswordLastSet = $(if ($Password) { Get-Date }); LastLogon = $null }
    $acc.Users += $u
    Save-FakePC 'accounts' $acc
    ConvertTo-FakeLocalUser $acc $u
}

# Set-LocalUser, Enable-LocalUser and Disable-LocalUser: the users given, changed by $Change.
function Update-FakeUser($Bound, [scriptblock]$Change) {
    if (-not (Test-FakeAccountAdmin)) { return }
    $acc = Read-FakePC 'accounts'
    foreach ($u in @(Find-FakeUser $acc $Bound.Name $Bound.SID $Bound.InputObject)) { & $Change $u }
    Save-FakePC 'accounts' $acc
}
function Set-LocalUser {
    [CmdletBinding()]
    param([Parameter(Position = 0, ValueFromPipeline)]$InputObject, [string]$Name, [string]$SID, [securestring]$Password,
        [string]$FullName, [string]$Description, [bool]$PasswordNeverExpires, [datetime]$AccountExpires)
    process {
        Use-FakeCallerEA $PSCmdlet $PSBoundParameters
        $b = $PSBoundParameters
        Update-FakeUser $b { param($u)
            if ($b.ContainsKey('Password')) { $u.PasswordLastSet = Get-Date }
            if ($b.ContainsKey('FullName')) { $u.FullName = $FullName }
            if ($b.ContainsKey('Description')) { $u.Description = $Description }
        }
    }
}
function Enable-LocalUser {
    [CmdletBinding()]
    param([Parameter(Position = 0, ValueFromPipeline)]$InputObject, [string[]]$Name, [string[]]$SID)
    process { Use-FakeCallerEA $PSCmdlet $PSBoundParameters; Update-FakeUser $PSBoundParameters { param($u) $u.Enabled = $true } }
}
function Disable-LocalUser {
    [CmdletBinding()]
    param([Parameter(Position = 0, ValueFromPipeline)]$InputObject, [string[]]$Name, [string[]]$SID)
    process { Use-FakeCallerEA $PSCmdlet $PSBoundParameters; Update-FakeUser $PSBoundParameters { param($u) $u.Enabled = $false } }
}

function Get-LocalGroup {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$Name, [string]$SID)
    Use-FakeCallerEA $PSCmdlet $PSBoundParameters
    $acc = Read-FakePC 'accounts'
    $gs = if ($Name -or $SID) { Find-FakeGroup $acc $Name $SID } else { $acc.Groups }
    foreach ($g in $gs) { [pscustomobject]@{ Name = $g.Name; SID = [FakeSid]::new($g.SID); Description = $g.Description; ObjectClass = 'Group'; PrincipalSource = 'Local' } }
}

function Get-LocalGroupMember {
    [CmdletBinding()]
    param([Parameter(Position = 0)]$Group, [string]$Name, [string]$SID, [Parameter(Position = 1)][string]$Member)
    Use-FakeCallerEA $PSCmdlet $PSBoundParameters
    $acc = Read-FakePC 'accounts'
    $g = Find-FakeGroup $acc $(if ($Group) { $Group } else { $Name }) $SID
    if (-not $g) { return }
    $out = foreach ($s in @($g.Members)) {
        $n = Get-FakePrincipalName $s
        if (-not $n) { $PSCmdlet.ThrowTerminatingError([Management.Automation.ErrorRecord]::new([InvalidOperationException]::new('Failed to compare two elements in the array.'), 'InternalError', 'NotSpecified', $g.Name)) }
        $u = $acc.Users | Where-Object { (Get-FakeUserSid $acc $_) -eq $s }
        [pscustomobject]@{ Name = $n; SID = [FakeSid]::new($s); ObjectClass = $(if ($u) { 'User' } else { 'Group' })
            PrincipalSource = $(if ($u) { $u.PrincipalSource } else { 'Unknown' }) }
    }
    $out | Where-Object { -not $Member -or $_.Name -like $Member -or $_.Name -like "*\$Member" }
}

# Add-/Remove-LocalGroupMember: each member checked as Windows does, then the group saved.
function Update-FakeGroup($Bound, [bool]$Add) {
    if (-not (Test-FakeAccountAdmin)) { return }
    $acc = Read-FakePC 'accounts'
    $g = Find-FakeGroup $acc $(if ($Bound.Group) { $Bound.Group } else { $Bound.Name }) $Bound.SID
    if (-not $g) { return }
    foreach ($m in @($Bound.Member)) {
        $s = Resolve-FakeMember $acc $m
        if (-not $s) { continue }
        $in = $s -in @($g.Members)
        if ($Add -and $in) { Write-FakeAccountError "$(Get-FakePrincipalName $s) is already a member of group $($g.Name)." 'MemberExists' $m 'ResourceExists'; continue }
        if (-not $Add -and -not $in) { Write-FakeAccountError "Member $m was not found in group $($g.Name)." 'MemberNotFound' $m; continue }
        $g.Members = if ($Add) { @($g.Members) + $s } else { @($g.Members | Where-Object { $_ -ne $s }) }
        Save-FakePC 'accounts' $acc
    }
}
function Add-LocalGroupMember {
    [CmdletBinding()]
    param([Parameter(Position = 0)]$Group, [string]$Name, [string]$SID, [Parameter(Mandatory, Position = 1, ValueFromPipeline)][object[]]$Member)
    process { Use-FakeCallerEA $PSCmdlet $PSBoundParameters; Update-FakeGroup $PSBoundParameters $true }
}
function Remove-LocalGroupMember {
    [CmdletBinding()]
    param([Parameter(Position = 0)]$Group, [string]$Name, [string]$SID, [Parameter(Mandatory, Position = 1, ValueFromPipeline)][object[]]$Member)
    process { Use-FakeCallerEA $PSCmdlet $PSBoundParameters; Update-FakeGroup $PSBoundParameters $false }
}
