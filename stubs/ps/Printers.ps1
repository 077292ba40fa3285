# Stand-in for the printer cmdlets of 프린터 공유 (Get-/Set-/Add-/Remove-Printer) and for Win32_Printer
# with its methods SetDefaultPrinter and PrintTestPage, over the fake PC's printers.json (Name, Type
# Local|Connection, DriverName, PortName, Shared, ShareName, Default, PrinterStatus Normal|Offline,
# TestPages) and its spool folder C:\Windows\System32\spool\PRINTERS: a test page is a job there
# (NNNNN.SPL and .SHD), which a printer that is not Normal leaves waiting. Add-Printer asks the other
# PC through the net.exe stand-in ("net api shares"); a printer flagged there as RPC over named pipes
# (as Windows 11 22H2+ print servers) needs the client's RpcUseNamedPipeProtocol policy, else 0x0000011b.
# Changing a local printer needs an elevated caller, as on Windows.

function Get-FakePrinters { @(Read-FakePC 'printers') | Where-Object { $null -ne $_ } }

function Get-Printer {
    [CmdletBinding()] param([Parameter(Position = 0)][string[]]$Name = '*')
    foreach ($p in Get-FakePrinters) {
        if (-not ($Name | Where-Object { $p.Name -like $_ })) { continue }
        [pscustomobject]@{ Name = $p.Name; Type = $p.Type; DriverName = $p.DriverName; PortName = $p.PortName; Shared = [bool]$p.Shared
            ShareName = $p.ShareName; PrinterStatus = $p.PrinterStatus; ComputerName = $(if ($p.Type -eq 'Connection') { ($p.Name -split '\\')[2] } else { $env:COMPUTERNAME }) }
    }
}

# The printer of that name (an error when missing), for the cmdlets that change one.
function Find-FakePrinter($All, [string]$Name, [bool]$Local) {
    $p = $All | Where-Object Name -eq $Name | Select-Object -First 1
    if (-not $p) { Write-Error "The specified printer was not found. (Name = '$Name')" -Category ObjectNotFound; return }
    if ($Local -and -not (Test-FakeAdmin)) { Write-Error 'Access was denied to the specified resource.' -Category PermissionDenied; return }
    $p
}

function Set-Printer {
    [CmdletBinding()] param([Parameter(Mandatory, Position = 0)][string]$Name, [bool]$Shared, [string]$ShareName, [string]$DriverName, [string]$PortName)
    Use-FakeCallerEA $PSCmdlet $PSBoundParameters
    $all = Get-FakePrinters
    $p = Find-FakePrinter $all $Name $true
    if (-not $p) { return }
    if ($p.Type -eq 'Connection' -and $PSBoundParameters.ContainsKey('Shared')) { return Write-Error 'The printer name is invalid.' -Category InvalidOperation }
    if ($ShareName) {
        if ($ShareName -match '[\\/,;=]' -or (@($all | Where-Object { $_.Shared -and $_.ShareName -eq $ShareName -and $_.Name -ne $Name }) + @(@(Read-FakePC 'shares') | Where-Object Name -eq $ShareName))) {
            return Write-Error "The share name '$ShareName' is invalid or already in use." -Category InvalidArgument
        }
        $p.ShareName = $ShareName
    }
    if ($PSBoundParameters.ContainsKey('Shared')) { $p.Shared = $Shared; if ($Shared -and -not $p.ShareName) { $p.ShareName = $p.Name } }
    if ($DriverName) { $p.DriverName = $DriverName }
    if ($PortName) { $p.PortName = $PortName }
    Save-FakePC 'printers' @($all)
}

function Add-Printer {
    [CmdletBinding()] param([string]$ConnectionName, [string]$Name, [string]$DriverName, [string]$PortName)
    Use-FakeCallerEA $PSCmdlet $PSBoundParameters
    $all = Get-FakePrinters
    if (-not $ConnectionName) {
        if (-not (Test-FakeAdmin)) { return Write-Error 'Access was denied to the specified resource.' -Category PermissionDenied }
        $all += [pscustomobject]@{ Name = $Name; Type = 'Local'; DriverName = $DriverName; PortName = $PortName; Shared = $false; ShareName = ''; Default = $false; PrinterStatus = 'Normal' }
        return Save-FakePC 'printers' @($all)
    }
    if ($ConnectionName -notmatch '^\\\\([^\\]+)\\([^\\]+)$') { return Write-Error '프린터 이름이 잘못되었습니다. (0x00000709)' -Category InvalidArgument }
    $hostName = $Matches[1]; $share = $Matches[2]
    $ans = @(& net api shares "\\$hostName" 1)
    $rc = [int]($ans[0] -replace '^rc ', '')
    if ($rc -ne 0) {
        $msg = @{ 5 = '액세스가 거부되었습니다.'; 1326 = '액세스가 거부되었습니다. 사용자 이름 또는 암호가 올바르지 않습니다.'; 1272 = '액세스가 거부되었습니다. 게스트 액세스가 차단되었습니다.' }[$rc]
        if (-not $msg) { $msg = '지정한 서버가 없거나 서버 이름이 잘못되었습니다.' }
        return Write-Error "$msg (오류 $rc)" -Category ConnectionError
    }
    $row = $ans | Select-Object -Skip 1 | ForEach-Object { , ($_ -split "`t") } | Where-Object { $_[0] -eq $share -and ([int64]$_[1] -band 0xFF) -eq 1 } | Select-Object -First 1
    if (-not $row) { return Write-Error '프린터 이름이 잘못되었습니다. (0x00000709)' -Category ObjectNotFound }
    $pipe = (Get-ItemProperty 'HKLM:\SOFTWARE\Policies\Microsoft\Windows NT\Printers\RPC' -EA SilentlyContinue).RpcUseNamedPipeProtocol
    if ($row[5] -eq 'pipe' -and $pipe -ne 1) { return Write-Error '작업을 완료할 수 없습니다(오류 0x0000011b).' -Category ConnectionError }
    $full = "\\$hostName\$share"
    if ($all | Where-Object Name -eq $full) { return }
    $all += [pscustomobject]@{ Name = $full; Type = 'Connection'; DriverName = $row[2]; PortName = ''; Shared = $false; ShareName = ''; Default = $false; PrinterStatus = 'Normal' }
    Save-FakePC 'printers' @($all)
}

function Remove-Printer {
    [CmdletBinding()] param([Parameter(Mandatory, Position = 0)][string]$Name)
    Use-FakeCallerEA $PSCmdlet $PSBoundParameters
    $all = Get-FakePrinters
    $p = $all | Where-Object Name -eq $Name | Select-Object -First 1
    if ($p -and $p.Type -ne 'Connection') { $p = Find-FakePrinter $all $Name $true } elseif (-not $p) { $p = Find-FakePrinter $all $Name $false }
    if ($p) { Save-FakePC 'printers' @($all | Where-Object Name -ne $Name) }
}

# Win32_Printer: what printers.json says, in the class's own terms.
Register-FakeCimClass 'Win32_Printer' {
    foreach ($p in Get-FakePrinters) {
        [pscustomobject]@{ Name = $p.Name; DeviceID = $p.Name; Default = [bool]$p.Default; Shared = [bool]$p.Shared; ShareName = $p.ShareName
            PortName = $p.PortName; DriverName = $p.DriverName; Local = $p.Type -ne 'Connection'; Network = $p.Type -eq 'Connection'
            WorkOffline = $p.PrinterStatus -eq 'Offline'; PrinterStatus = $(if ($p.PrinterStatus -eq 'Normal') { 3 } else { 7 }) }
    }
}
Register-FakeCimMethod 'Win32_Printer' 'SetDefaultPrinter' {
    param($Instance)
    $all = Get-FakePrinters
    foreach ($p in $all) { $p.Default = $p.Name -eq $Instance.Name }
    Save-FakePC 'printers' @($all)
    Set-ItemProperty 'HKCU:\Software\Microsoft\Windows NT\CurrentVersion\Windows' Device "$($Instance.Name),winspool,$($Instance.PortName)"
    [pscustomobject]@{ ReturnValue = 0 }
}
Register-FakeCimMethod 'Win32_Printer' 'PrintTestPage' {
    param($Instance)
    if (-not $Instance) { return [pscustomobject]@{ ReturnValue = 5 } }
    $spool = Join-Path $env:SystemRoot 'System32/spool/PRINTERS'
    $null = New-Item -ItemType Directory $spool -Force
    $id = 1 + [int](@(12) + @(Get-ChildItem $spool -File | ForEach-Object { $_.BaseName -replace '\D', '' } | Where-Object { $_ } | ForEach-Object { [int]$_ }) | Measure-Object -Maximum).Maximum
    $all = Get-FakePrinters
    $p = $all | Where-Object Name -eq $Instance.Name
    if ($p.PrinterStatus -eq 'Normal') {
        $p | Add-Member -NotePropertyName TestPages -NotePropertyValue (1 + [int]$p.TestPages) -Force
        Save-FakePC 'printers' @($all)
    } else {
        [IO.File]::WriteAllText((Join-Path $spool ('{0:D5}.SPL' -f $id)), "Windows 테스트 페이지 ($($p.Name))`n")
        [IO.File]::WriteAllText((Join-Path $spool ('{0:D5}.SHD' -f $id)), "job $id`n")
    }
    [pscustomobject]@{ ReturnValue = 0 }
}
