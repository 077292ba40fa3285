# Stand-in for the Windows cmdlets of the 설치·설정 screens, over the fake PC in $env:FAKEPC:
#   Enable-ComputerRestore              restore.json: Protected (drives with system protection),
#                                       ShadowStorage (For, On, MaxSize; vssadmin resizes it)
#   Get-NetFirewallRule, Enable-NetFirewallRule
#                                       the rules as Windows keeps them: registry values of
#                                       SharedAccess\Parameters\FirewallPolicy\FirewallRules
#                                       ("v2.x|Action=..|Active=TRUE|Dir=In|Profile=..|Name=..|EmbedCtxt=group|")
# Changes need an elevated caller, as on Windows.

function Enable-ComputerRestore {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string[]]$Drive)
    Use-FakeCallerEA $PSCmdlet $PSBoundParameters
    if (-not (Test-FakeAdmin)) { return Write-Error 'Access is denied.' -Category PermissionDenied }
    $r = Read-FakePC 'restore'
    foreach ($d in $Drive) {
        $l = $d.Substring(0, [Math]::Min(2, $d.Length)).ToUpperInvariant()
        if ($l -notmatch '^[A-Z]:$' -or -not (Test-Path -LiteralPath (Get-FakePCPath $l[0]))) { Write-Error "The drive $d is not valid." -Category InvalidArgument; continue }
        if ($l -notin @($r.Protected)) { $r.Protected = @($r.Protected) + $l }
        if (-not ($r.ShadowStorage | Where-Object For -eq $l)) { $r.ShadowStorage = @($r.ShadowStorage) + [pscustomobject]@{ For = $l; On = $l; MaxSize = '3%' } }
    }
    Save-FakePC 'restore' $r
}

#region firewall rules
$script:FwRules = 'HKLM:\SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules'

function Get-FakeFirewallRules {
    $k = Get-Item $script:FwRules -EA SilentlyContinue
    foreach ($n in @($k.GetValueNames())) {
        if (-not $n) { continue }
        $f = @{}; $prof = @()
        foreach ($p in ($k.GetValue($n) -split '\|')) { if ($p -match '^(\w+)=(.*)$') { if ($Matches[1] -eq 'Profile') { $prof += $Matches[2] } else { $f[$Matches[1]] = $Matches[2] } } }
        [pscustomobject]@{
            Name = $n; Group = $f.EmbedCtxt
            Enabled = $(if ($f.Active -eq 'TRUE') { 'True' } else { 'False' }); Direction = $(if ($f.Dir -eq 'Out') { 'Outbound' } else { 'Inbound' })
            Profile = $(if ($prof.Count -in 0, 3) { 'Any' } else { $prof -join ', ' }); Action = $f.Action
        }
    }
}

# Get-NetFirewallRule: the rules matching every filter given (wildcards allowed); an error when one matches none.
function Get-NetFirewallRule {
    [CmdletBinding()]
    param([string[]]$Group, [ValidateSet('Inbound', 'Outbound')][string]$Direction)
    Use-FakeCallerEA $PSCmdlet $PSBoundParameters
    $Bound = $PSBoundParameters; $rules = @(Get-FakeFirewallRules)
    foreach ($p in 'Group', 'Direction') {
        if (-not $Bound.ContainsKey($p)) { continue }
        $rules = @($rules | Where-Object { $v = $_.$p; @($Bound[$p] | Where-Object { $v -like $_ }).Count })
        if (-not $rules) { return Write-Error "No MSFT_NetFirewallRule objects found with property '$p' equal to '$($Bound[$p])'." -Category ObjectNotFound }
    }
    $rules
}

# Enable-NetFirewallRule: the piped rules get Active=TRUE.
function Enable-NetFirewallRule {
    [CmdletBinding()]
    param([Parameter(ValueFromPipeline)]$InputObject)
    process {
        Use-FakeCallerEA $PSCmdlet $PSBoundParameters
        if (-not (Test-FakeAdmin)) { return Write-Error 'Access is denied.' -Category PermissionDenied }
        foreach ($r in $InputObject) { Set-ItemProperty $script:FwRules $r.Name ((Get-ItemProperty $script:FwRules).($r.Name) -replace 'Active=FALSE', 'Active=TRUE') }
    }
}
#endregion
