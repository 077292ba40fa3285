# Stand-in for the network cmdlets of 공유폴더 설정, 공유폴더 연결 and 네트워크 진단, over the fake PC:
#   Get-/Set-NetConnectionProfile     cim/MSFT_NetConnectionProfile.json (NetworkCategory)
#   Set-SmbClientConfiguration        registry LanmanWorkstation\Parameters AllowInsecureGuestAuth,
#                                     RequireSecuritySignature (the guest rule of stubs/bin/net)
#   Rename-Computer                   the pending name, as Windows keeps it until the restart: registry
#                                     ComputerName\ComputerName and Tcpip\Parameters "NV Hostname";
#                                     restart.json Pending (stubs/bin/shutdown records the restart)
# Changes need an elevated caller, as on Windows.

function Get-NetConnectionProfile {
    [CmdletBinding()] param([string]$InterfaceAlias, [uint32]$InterfaceIndex, [string]$NetworkCategory)
    Get-CimInstance MSFT_NetConnectionProfile | Where-Object {
        (-not $InterfaceAlias -or $_.InterfaceAlias -like $InterfaceAlias) -and (-not $InterfaceIndex -or $_.InterfaceIndex -eq $InterfaceIndex) -and
        (-not $NetworkCategory -or $_.NetworkCategory -eq $NetworkCategory) }
}

function Set-NetConnectionProfile {
    [CmdletBinding()]
    param([Parameter(ValueFromPipeline)]$InputObject, [string]$Name, [string]$InterfaceAlias, [uint32]$InterfaceIndex,
        [ValidateSet('Public', 'Private')][string]$NetworkCategory)
    process {
        Use-FakeCallerEA $PSCmdlet $PSBoundParameters
        if (-not (Test-FakeAdmin)) { return Write-Error 'Access denied' -Category PermissionDenied -ErrorId 'Windows System Error 5,Set-NetConnectionProfile' }
        $all = @(Get-FakeCim MSFT_NetConnectionProfile)
        $hit = @($all | Where-Object { ($InputObject -and $_.InterfaceIndex -eq $InputObject.InterfaceIndex) -or ($Name -and $_.Name -eq $Name) -or
            ($InterfaceAlias -and $_.InterfaceAlias -eq $InterfaceAlias) -or ($InterfaceIndex -and $_.InterfaceIndex -eq $InterfaceIndex) })
        if (-not $hit) { return Write-Error 'No MSFT_NetConnectionProfile objects found' -Category ObjectNotFound }
        if ($NetworkCategory) { foreach ($p in $hit) { $p.NetworkCategory = $NetworkCategory } }
        Save-FakeCim MSFT_NetConnectionProfile $all
    }
}

function Set-SmbClientConfiguration {
    [CmdletBinding()] param([bool]$EnableInsecureGuestLogons, [bool]$RequireSecuritySignature, [switch]$Force)
    Use-FakeCallerEA $PSCmdlet $PSBoundParameters
    if (-not (Test-FakeAdmin)) { return Write-Error 'Access denied' -Category PermissionDenied }
    $k = 'HKLM:\SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters'
    if ($PSBoundParameters.ContainsKey('EnableInsecureGuestLogons')) { Set-FakeRegDword $k AllowInsecureGuestAuth ([int]$EnableInsecureGuestLogons) }
    if ($PSBoundParameters.ContainsKey('RequireSecuritySignature')) { Set-FakeRegDword $k RequireSecuritySignature ([int]$RequireSecuritySignature) }
}

function Rename-Computer {
    [CmdletBinding()] param([Parameter(Mandatory, Position = 0)][string]$NewName, [switch]$Force, [switch]$Restart, [switch]$PassThru)
    Use-FakeCallerEA $PSCmdlet $PSBoundParameters
    if (-not (Test-FakeAdmin)) { return Write-Error "Failed to rename computer '$env:COMPUTERNAME' to '$NewName' due to the following exception: Access is denied." -Category OperationStopped }
    if ($NewName -eq $env:COMPUTERNAME) { return Write-Error "Skip computer '$env:COMPUTERNAME' with new name '$NewName' because the new name is the same as the current name." -Category InvalidArgument }
    if ($NewName -notmatch '^[A-Za-z0-9-]{1,63}$' -or $NewName -match '^\d+$') { return Write-Error "The new name '$NewName' is not a valid computer name." -Category InvalidArgument }
    Set-ItemProperty 'HKLM:\SYSTEM\CurrentControlSet\Control\ComputerName\ComputerName' ComputerName $NewName
    Set-ItemProperty 'HKLM:\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters' 'NV Hostname' $NewName
    $r = Read-FakePC 'restart'; if (-not $r) { $r = [pscustomobject]@{ Pending = @(); Requested = @() } }
    $r.Pending = @($r.Pending) + "Rename-Computer $NewName"
    Save-FakePC 'restart' $r
    Write-Warning "The changes will take effect after you restart the computer $env:COMPUTERNAME."
    if ($PassThru) { [pscustomobject]@{ HasSucceeded = $true; OldComputerName = $env:COMPUTERNAME; NewComputerName = $NewName } }
}
