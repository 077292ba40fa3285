# Stand-in for Windows powercfg.exe (started by the powercfg script beside it), over the fake PC.
# /batteryreport [/output FILE]: an HTML battery report computed from the root\wmi Battery* classes.
# /change SETTING-ac|dc MINUTES and /setactive SCHEME: the power schemes in the registry as Windows
# keeps them (Control\Power\User\PowerSchemes: ActivePowerScheme, <scheme>\<subgroup>\<setting>
# AC/DCSettingIndex in seconds).
# Each option is a handler in $ops under its lower-case name; add others the same way.

$ops = @{
    '/batteryreport' = {
        param($a)
        $i = [array]::IndexOf(@($a | ForEach-Object { $_.ToLowerInvariant() }), '/output')
        $out = if ($i -ge 0 -and $i + 1 -lt $a.Count) { $a[$i + 1] } else { Join-Path $pwd 'battery-report.html' }
        $sd = @(Get-FakeCim BatteryStaticData)
        if (-not $sd) {
            '작업을 수행할 수 없습니다. 예기치 않은 오류(0x10d2)가 발생했습니다: 라이브러리, 드라이브 또는 미디어 풀이 비어 있습니다.'
            exit 1
        }
        $fc = @(Get-FakeCim BatteryFullChargedCapacity); $cc = @(Get-FakeCim BatteryCycleCount)
        $cs = Get-FakeCim Win32_ComputerSystem | Select-Object -First 1; $bios = Get-FakeCim Win32_BIOS | Select-Object -First 1
        $os = Get-FakeCim Win32_OperatingSystem | Select-Object -First 1
        $h = { param($s) [Net.WebUtility]::HtmlEncode([string]$s) }
        $rows = foreach ($b in $sd) {
            $full = ($fc | Where-Object InstanceName -eq $b.InstanceName).FullChargedCapacity
            $cyc = ($cc | Where-Object InstanceName -eq $b.InstanceName).CycleCount
            $chem = -join ([BitConverter]::GetBytes([uint32]$b.Chemistry) | Where-Object { $_ } | ForEach-Object { [char]$_ })
            "<tr><td>$(& $h $b.DeviceName)</td><td>$(& $h $b.ManufactureName)</td><td>$(& $h $b.SerialNumber)</td><td>$(& $h $chem)</td>" +
            "<td>{0:N0} mWh</td><td>{1:N0} mWh</td><td>{2}</td></tr>" -f $b.DesignedCapacity, $full, $cyc
        }
        $html = "<!DOCTYPE html><html><head><meta charset=`"utf-8`"><title>Battery report</title></head><body><h1>Battery report</h1>" +
            "<table><tr><td>COMPUTER NAME</td><td>$(& $h $cs.Name)</td></tr><tr><td>SYSTEM PRODUCT NAME</td><td>$(& $h ($cs.Manufacturer + ' ' + $cs.Model))</td></tr>" +
            "<tr><td>BIOS</td><td>$(& $h $bios.SMBIOSBIOSVersion) $($bios.ReleaseDate.ToString('MM/dd/yyyy'))</td></tr><tr><td>OS BUILD</td><td>$(& $h $os.BuildNumber)</td></tr>" +
            "<tr><td>REPORT TIME</td><td>$((Get-Date).ToString('yyyy-MM-dd HH:mm:ss'))</td></tr></table><h2>Installed batteries</h2>" +
            "<table><tr><th>NAME</th><th>MANUFACTURER</th><th>SERIAL NUMBER</th><th>CHEMISTRY</th><th>DESIGN CAPACITY</th><th>FULL CHARGE CAPACITY</th><th>CYCLE COUNT</th></tr>" +
            ($rows -join '') + "</table></body></html>"
        [IO.File]::WriteAllText($out, $html)
        "배터리 수명 보고서가 파일 경로 $($out)에 저장되었습니다."
    }
}

$script:Schemes = 'HKLM:\SYSTEM\CurrentControlSet\Control\Power\User\PowerSchemes'
$script:Aliases = @{ scheme_balanced = '381b4222-f694-41f0-9685-ff5bb260df2e'; scheme_min = '8c5e7fda-e8bf-4a96-9a85-a6e23a8c635c'; scheme_max = 'a1841308-3541-4fab-bc81-f71556f20b4a' }
$script:Settings = @{
    'standby-timeout' = '238c9fa8-0aad-41ed-83f4-97be242c8f20\29f6c1db-86da-48c5-9fdb-f2b67b1f44da'; 'hibernate-timeout' = '238c9fa8-0aad-41ed-83f4-97be242c8f20\9d7815a6-7ee4-497e-8888-515a05f02364'
    'monitor-timeout' = '7516b95f-f776-4464-8c53-06167f40cc99\3c0bc021-c8a8-4e07-a973-6b14cbcb2b7e'; 'disk-timeout' = '0012ee47-9041-4b5d-9b77-535fba8b1442\6738e2c4-e8a5-4a42-b16a-e040e769756e'
}
$ops['/change'] = {
    param($a)
    $set, $acdc = if ("$($a[1])" -match '^(\w+-timeout)-(ac|dc)$') { $script:Settings[$Matches[1]], $Matches[2] }
    if (-not $set -or "$($a[2])" -notmatch '^\d+$') { '잘못된 매개 변수 -- "/?"를 사용하여 도움말을 보십시오.'; exit 1 }
    $k = "$script:Schemes\$((Get-ItemProperty $script:Schemes).ActivePowerScheme)\$set"
    if (-not (Test-Path $k)) { $null = New-Item $k -Force }
    Set-ItemProperty $k "$($acdc.ToUpperInvariant())SettingIndex" ([int]$a[2] * 60) -Type DWord
}
$ops['/setactive'] = {
    param($a)
    $g = "$($a[1])".ToLowerInvariant(); if ($script:Aliases[$g]) { $g = $script:Aliases[$g] }
    if (-not $g -or -not (Test-Path "$script:Schemes\$g")) { '지정한 전원 구성표, 하위 그룹 또는 설정이 없습니다.'; exit 1 }
    Set-ItemProperty $script:Schemes ActivePowerScheme $g
}

$op = $ops[[string]"$($args[0])".ToLowerInvariant()]
if (-not $op) { '잘못된 매개 변수 -- "/?"를 사용하여 도움말을 보십시오.'; exit 1 }
& $op $args
exit 0
