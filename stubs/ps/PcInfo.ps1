# Stand-in for the Windows Storage and NetTCPIP/NetAdapter cmdlets that PC 정보·점검 uses:
# Get-PhysicalDisk, Get-StorageReliabilityCounter, Get-NetAdapter and Get-NetIPConfiguration,
# answered from the fake PC's CIM classes (MSFT_PhysicalDisk, MSFT_StorageReliabilityCounter,
# MSFT_NetAdapter, MSFT_NetIPAddress, MSFT_NetRoute, MSFT_DNSClientServerAddress).

function Get-PhysicalDisk {
    [CmdletBinding()] param()
    Get-CimInstance MSFT_PhysicalDisk
}

# The counters of the disks piped in (all disks without input); elevated callers only, as on Windows.
function Get-StorageReliabilityCounter {
    [CmdletBinding()] param([Parameter(ValueFromPipeline)]$PhysicalDisk)
    process {
        $ids = if ($PhysicalDisk) { @($PhysicalDisk.DeviceId) } else { @(Get-FakeCim MSFT_PhysicalDisk | ForEach-Object DeviceId) }
        Get-CimInstance MSFT_StorageReliabilityCounter | Where-Object { $ids -contains $_.DeviceId }
    }
}

function Get-NetAdapter {
    [CmdletBinding()] param([Parameter(Position = 0)][string[]]$Name = '*', [switch]$Physical)
    Get-CimInstance MSFT_NetAdapter | Where-Object { $a = $_; (-not $Physical -or -not $a.Virtual) -and ($Name | Where-Object { $a.Name -like $_ }) }
}

# One object per adapter that is up (every adapter with -All): its addresses, gateways and DNS servers.
function Get-NetIPConfiguration {
    [CmdletBinding()] param([switch]$All, [switch]$Detailed)
    $ip = @(Get-CimInstance MSFT_NetIPAddress); $rt = @(Get-CimInstance MSFT_NetRoute); $dns = @(Get-CimInstance MSFT_DNSClientServerAddress)
    foreach ($a in Get-CimInstance MSFT_NetAdapter) {
        if (-not $All -and $a.Status -ne 'Up') { continue }
        $i = $a.InterfaceIndex
        [pscustomobject]@{
            InterfaceAlias = $a.Name; InterfaceIndex = $i; InterfaceDescription = $a.InterfaceDescription; NetAdapter = $a
            IPv4Address = @($ip | Where-Object { $_.InterfaceIndex -eq $i -and $_.AddressFamily -eq 2 })
            IPv6Address = @($ip | Where-Object { $_.InterfaceIndex -eq $i -and $_.AddressFamily -eq 23 })
            IPv4DefaultGateway = @($rt | Where-Object { $_.InterfaceIndex -eq $i -and $_.DestinationPrefix -eq '0.0.0.0/0' })
            IPv6DefaultGateway = @($rt | Where-Object { $_.InterfaceIndex -eq $i -and $_.DestinationPrefix -eq '::/0' })
            DNSServer = @($dns | Where-Object { $_.InterfaceIndex -eq $i })
        }
    }
}
