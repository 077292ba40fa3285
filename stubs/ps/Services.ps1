# Stand-in for the Windows service cmdlets (Get-Service, Stop-Service, Start-Service, Restart-Service,
# Set-Service) over the fake PC's services.json: Name, DisplayName, Status (Running/Stopped),
# StartType (Automatic/Manual/Disabled), DependentServices and ServicesDependedOn (names).
# Changing a service needs an elevated caller, as on Windows.

function Get-FakeServices { @(Read-FakePC 'services') | Where-Object { $null -ne $_ } }

# A service as Get-Service shows it; Status and StartType compare as their names.
function ConvertTo-FakeService($s) {
    $o = [pscustomobject]@{
        Name = $s.Name; ServiceName = $s.Name; DisplayName = $s.DisplayName; Status = $s.Status; StartType = $s.StartType
        DependentServices = @($s.DependentServices); ServicesDependedOn = @($s.ServicesDependedOn)
        CanStop = $s.Status -eq 'Running'
    }
    $o.PSObject.TypeNames.Insert(0, 'System.ServiceProcess.ServiceController')
    $o
}

# The services named (wildcards allowed) or given as objects; an error for each name not found.
function Find-FakeService($All, [string[]]$Name, $InputObject) {
    if ($InputObject) { $Name = @($InputObject | ForEach-Object { if ($_ -is [string]) { $_ } else { $_.Name } }) }
    foreach ($n in $Name) {
        $hit = @($All | Where-Object { $_.Name -like $n -or $_.DisplayName -like $n })
        if (-not $hit -and -not [WildcardPattern]::ContainsWildcardCharacters($n)) {
            Write-Error "Cannot find any service with service name '$n'." -Category ObjectNotFound -ErrorId 'NoServiceFoundForGivenName,Microsoft.PowerShell.Commands.GetServiceCommand' -TargetObject $n
        }
        $hit
    }
}

function Test-FakeServiceAdmin([string]$Verb, $s) {
    if (Test-FakeAdmin) { return $true }
    Write-Error "Service '$($s.DisplayName) ($($s.Name))' cannot be $Verb due to the following error: Cannot open $($s.Name) service on computer '.'." -Category OpenError -TargetObject $s.Name
    $false
}

function Get-Service {
    [CmdletBinding()]
    param([Parameter(Position = 0, ValueFromPipeline)][Alias('ServiceName')][string[]]$Name = '*', [string[]]$DisplayName)
    process {
        $all = Get-FakeServices
        if ($DisplayName) { $all | Where-Object { $d = $_.DisplayName; $DisplayName | Where-Object { $d -like $_ } } | ForEach-Object { ConvertTo-FakeService $_ }; return }
        Find-FakeService $all $Name $null | ForEach-Object { ConvertTo-FakeService $_ }
    }
}

# Stops the named services (and, with -Force, the running services that depend on them).
function Stop-Service {
    [CmdletBinding()]
    param([Parameter(Position = 0, ValueFromPipelineByPropertyName)][Alias('ServiceName')][string[]]$Name,
        [Parameter(ValueFromPipeline)]$InputObject, [switch]$Force, [switch]$PassThru, [switch]$NoWait)
    process {
        $all = Get-FakeServices
        foreach ($s in @(Find-FakeService $all $Name $InputObject)) {
            if (-not (Test-FakeServiceAdmin 'stopped' $s)) { continue }
            $deps = @($all | Where-Object { $_.Name -in @($s.DependentServices) -and $_.Status -eq 'Running' })
            if ($deps -and -not $Force) {
                Write-Error "Cannot stop service '$($s.DisplayName) ($($s.Name))' because it has dependent services. It can only be stopped if the Force flag is set." -Category InvalidOperation -TargetObject $s.Name
                continue
            }
            foreach ($d in $deps) { $d.Status = 'Stopped' }
            $s.Status = 'Stopped'
            Save-FakePC 'services' @($all)
            if ($PassThru) { ConvertTo-FakeService $s }
        }
    }
}

# Starts the named services after the services they depend on; a disabled one fails as on Windows.
function Start-Service {
    [CmdletBinding()]
    param([Parameter(Position = 0, ValueFromPipelineByPropertyName)][Alias('ServiceName')][string[]]$Name,
        [Parameter(ValueFromPipeline)]$InputObject, [switch]$PassThru)
    process {
        $all = Get-FakeServices
        foreach ($s in @(Find-FakeService $all $Name $InputObject)) {
            if (-not (Test-FakeServiceAdmin 'started' $s)) { continue }
            $need = @($s) + @($all | Where-Object { $_.Name -in @($s.ServicesDependedOn) })
            $off = @($need | Where-Object { $_.StartType -eq 'Disabled' })
            if ($off) {
                Write-Error "Service '$($s.DisplayName) ($($s.Name))' cannot be started due to the following error: Cannot start service $($s.Name) on computer '.'." -Category OpenError -TargetObject $s.Name
                continue
            }
            foreach ($n in $need) { $n.Status = 'Running' }
            Save-FakePC 'services' @($all)
            if ($PassThru) { ConvertTo-FakeService $s }
        }
    }
}

function Restart-Service {
    [CmdletBinding()]
    param([Parameter(Position = 0, ValueFromPipelineByPropertyName)][Alias('ServiceName')][string[]]$Name,
        [Parameter(ValueFromPipeline)]$InputObject, [switch]$Force, [switch]$PassThru)
    process {
        $n = if ($InputObject) { @($InputObject) } else { $Name }
        Stop-Service $n -Force:$Force
        Start-Service $n -PassThru:$PassThru
    }
}

function Set-Service {
    [CmdletBinding()]
    param([Parameter(Position = 0, Mandatory, ValueFromPipelineByPropertyName)][Alias('ServiceName')][string]$Name,
        [Alias('StartMode')][ValidateSet('Automatic', 'AutomaticDelayedStart', 'Manual', 'Disabled')][string]$StartupType,
        [ValidateSet('Running', 'Stopped', 'Paused')][string]$Status, [string]$DisplayName, [switch]$PassThru)
    process {
        $all = Get-FakeServices
        foreach ($s in @(Find-FakeService $all @($Name) $null)) {
            if (-not (Test-FakeServiceAdmin 'configured' $s)) { continue }
            if ($StartupType) { $s.StartType = $StartupType -replace 'DelayedStart', '' }
            if ($DisplayName) { $s.DisplayName = $DisplayName }
            Save-FakePC 'services' @($all)
            if ($Status -eq 'Running') { Start-Service $s.Name } elseif ($Status -eq 'Stopped') { Stop-Service $s.Name -Force }
            if ($PassThru) { ConvertTo-FakeService $s }
        }
    }
}
