using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Globalization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace NorneRia
{
    /// <summary>
    /// 하드웨어 정보 모음.
    ///
    /// 1) [불러올 때 한 번]   CPU / 메인보드 / 메모리 / 그래픽 / 저장장치 — 한 번만 읽는 사실 정보는
    ///    C#(레지스트리·Windows API) + PowerShell(CIM/WMI/PnP) 결과를 합칩니다.
    /// 2) [실시간] 탭          — 사용률·클럭·메모리 사용량·GPU 센서를 주기적으로 갱신합니다.
    ///    탭을 누르기 전에는 프로세스도, 타이머도 없습니다.
    /// 3) [CPU-Z / GPU-Z / HWiNFO] — 코어 전압·온도·타이밍은 전용 드라이버가 필요해서,
    ///    설치돼 있으면 실행해 주고 없으면 공식 다운로드 페이지를 엽니다.
    ///
    /// 모든 읽기는 읽기 전용이며 설정을 바꾸지 않습니다.
    /// 일련번호는 뒤 4자리만 보입니다.
    /// </summary>
    public class HardwareView : ToolView
    {
        // 당장 읽지 못하는 값 — 추측값을 넣지 않고 이렇게 표시합니다.
        private const string NA = "확인 불가 (전용 드라이버 필요)";

        /// <summary>불러올 때 한 번 읽는 범위(CPU/메인보드/메모리/그래픽/저장장치).
        /// CPU 상세는 CpuId 클래스가 읽고, 디스크 온도·SSD 수명은 관리자 모드에서만 보입니다.</summary>
        private const string Ps = @"
function C($s) { if ($null -eq $s) { return '' }; return (([string]$s) -replace '[\|\r\n]', ' ').Trim() }
function E($s) { return [regex]::Replace((C $s), '[^\x20-\x5B\x5D-\x7E]', { param($m) '\u' + ([int][char]$m.Value).ToString('x4') }) }
function K($t, $k, $v) { $x = C $v; if ($x -eq '') { $x = '-' }; 'K|' + $t + '|' + (E $k) + '|' + (E $x) }
function Mask($s) { $x = C $s; if ($x -eq '' -or $x -match '^(Default string|To be filled|System Serial|None|N/A|Not Specified|Unknown|0+$)') { return '(기록 없음)' }; if ($x.Length -le 4) { return '****' }; return ('*' * [Math]::Min(8, $x.Length - 4)) + $x.Substring($x.Length - 4) }
function Sz($b) { $v = 0.0; try { $v = [double]$b } catch { }; if ($v -le 0) { return '' }; if ($v -ge 1099511627776) { return ('{0:0.##} TB' -f ($v / 1099511627776)) }; if ($v -ge 1073741824) { return ('{0:0.#} GB' -f ($v / 1073741824)) }; return ('{0:0} MB' -f ($v / 1048576)) }
function Dsz($b) { $v = 0.0; try { $v = [double]$b } catch { }; if ($v -le 0) { return '' }; if ($v -ge 1e12) { return ('{0:0.#} TB' -f ($v / 1e12)) }; return ('{0:0} GB' -f ($v / 1e9)) }
function D($d) { try { return ([datetime]$d).ToString('yyyy-MM-dd') } catch { return '' } }
$adm = $false; try { $adm = ([Security.Principal.WindowsPrincipal][Security.Principal.WindowsIdentity]::GetCurrent()).IsInRole([Security.Principal.WindowsBuiltInRole]::Administrator) } catch { }
$cs = $null; try { $cs = Get-CimInstance Win32_ComputerSystem -EA Stop } catch { }

# ── CPU ──
try {
  $cpus = @(Get-CimInstance Win32_Processor -EA Stop)
  $cpu = $cpus[0]
  'R|cpu|' + (E $cpu.Name) + '|' + (E $cpu.Manufacturer) + '|' + (E $cpu.Description) + '|' + $cpu.MaxClockSpeed
  K 'CPU' '#' '소켓 · 클럭 · 코어 (Windows 정보)'
  K 'CPU' '소켓' $cpu.SocketDesignation
  if ($cpus.Count -gt 1) { K 'CPU' '프로세서 개수' ([string]$cpus.Count + '개 (아래는 첫 번째 프로세서)') }
  K 'CPU' '코어 / 스레드' ([string]$cpu.NumberOfCores + '코어 / ' + $cpu.NumberOfLogicalProcessors + '스레드')
  K 'CPU' '기본 클럭' ([string]$cpu.MaxClockSpeed + ' MHz')
  if ($cpu.CurrentClockSpeed) { K 'CPU' '현재 클럭 (불러올 때)' ([string]$cpu.CurrentClockSpeed + ' MHz  → 실시간 탭에서 계속 확인') }
  if ($cpu.ExtClock) { K 'CPU' '버스 속도 (표기값)' ([string]$cpu.ExtClock + ' MHz') }
  if ($cpu.L2CacheSize) { K 'CPU' 'L2 캐시 합계' ('{0:0.##} MB' -f ($cpu.L2CacheSize / 1024)) }
  if ($cpu.L3CacheSize) { K 'CPU' 'L3 캐시 합계' ('{0:0.##} MB' -f ($cpu.L3CacheSize / 1024)) }
  $vt = '꺼짐 (BIOS 설정에서 켤 수 있음)'
  if ($cs -and $cs.HypervisorPresent) { $vt = '사용 중 (Hyper-V 등 하이퍼바이저 동작 중)' } elseif ($cpu.VirtualizationFirmwareEnabled) { $vt = '켜짐' }
  K 'CPU' '가상화 (BIOS 설정)' $vt
} catch { }

# ── 메인보드 / BIOS ──
try {
  $bb = Get-CimInstance Win32_BaseBoard -EA Stop | Select-Object -First 1
  K 'MB' '#' '메인보드'
  K 'MB' '제조사' $bb.Manufacturer
  K 'MB' '모델' $bb.Product
  K 'MB' '버전' $bb.Version
  K 'MB' '일련번호' (Mask $bb.SerialNumber)
} catch { }
if ($cs) { K 'MB' '시스템 제조사 / 모델' ((C $cs.Manufacturer) + ' / ' + (C $cs.Model)) }
try {
  $b = Get-CimInstance Win32_BIOS -EA Stop | Select-Object -First 1
  K 'MB' '#' 'BIOS'
  K 'MB' 'BIOS 제조사' $b.Manufacturer
  K 'MB' 'BIOS 버전' $b.SMBIOSBIOSVersion
  K 'MB' 'BIOS 날짜' (D $b.ReleaseDate)
  if ($null -ne $b.SMBIOSMajorVersion) { K 'MB' 'SMBIOS 버전' ([string]$b.SMBIOSMajorVersion + '.' + $b.SMBIOSMinorVersion) }
} catch { }
$fw = ''; try { $fw = [string](Get-ItemProperty 'HKLM:\SYSTEM\CurrentControlSet\Control' -Name PEFirmwareType -EA Stop).PEFirmwareType } catch { }
$fwt = '확인 불가'; if ($fw -eq '2') { $fwt = 'UEFI' } elseif ($fw -eq '1') { $fwt = '레거시 BIOS (CSM)' }
K 'MB' '부팅 방식' $fwt
$sb = '확인 불가'
try { $v = (Get-ItemProperty 'HKLM:\SYSTEM\CurrentControlSet\Control\SecureBoot\State' -Name UEFISecureBootEnabled -EA Stop).UEFISecureBootEnabled; if ($v -eq 1) { $sb = '켜짐' } else { $sb = '꺼짐' } } catch { if ($fw -eq '1') { $sb = '지원 안 함 (레거시 BIOS)' } }
K 'MB' '보안 부팅 (Secure Boot)' $sb
try {
  $names = @(Get-CimInstance Win32_PnPEntity -EA Stop | Where-Object { $_.PNPDeviceID -like 'PCI\*' -and $_.Name -match 'Chipset|LPC|eSPI|SMBus|PCI Express Root|Host Bridge|Root Complex|Host CPU' } | ForEach-Object { C $_.Name } | Sort-Object -Unique | Select-Object -First 8)
  if ($names.Count -gt 0) { K 'MB' '#' '칩셋 · 주요 장치 (장치 이름으로 추정)'; $j = 0; foreach ($x in $names) { $j++; K 'MB' ('장치 ' + $j) $x } }
} catch { }

# ── 메모리 ──
$jedec = @{ '00CE'='Samsung'; '00AD'='SK hynix'; '002C'='Micron'; '0198'='Kingston'; '029E'='Corsair'; '04CD'='G.Skill'; '059B'='Crucial'; '04CB'='ADATA'; '04EF'='Team Group'; '0502'='Patriot'; '030B'='Nanya'; '0443'='Ramaxel'; '014F'='Transcend'; '017A'='Apacer' }
function Mfr($s) {
  $x = C $s
  $h = ($x -replace '^0x', '') -replace '\s', ''
  if ($h -match '^[0-9A-Fa-f]{4,}$') {
    $b1 = [Convert]::ToInt32($h.Substring(0, 2), 16); $b2 = [Convert]::ToInt32($h.Substring(2, 2), 16)
    $k1 = '{0:X2}{1:X2}' -f ($b1 -band 0x7F), $b2
    $k2 = '{0:X2}{1:X2}' -f ($b2 -band 0x7F), $b1
    if ($jedec.ContainsKey($k1)) { return $jedec[$k1] + ' (' + $x + ')' }
    if ($jedec.ContainsKey($k2)) { return $jedec[$k2] + ' (' + $x + ')' }
    return 'JEDEC 코드 ' + $x
  }
  return $x
}
$mt = @{ 20='DDR'; 21='DDR2'; 22='DDR2 FB-DIMM'; 24='DDR3'; 26='DDR4'; 27='LPDDR'; 28='LPDDR2'; 29='LPDDR3'; 30='LPDDR4'; 34='DDR5'; 35='LPDDR5' }
$ff = @{ 8='DIMM (데스크톱용)'; 12='SO-DIMM (노트북용)'; 13='SO-DIMM (노트북용)' }
try {
  $mods = @(Get-CimInstance Win32_PhysicalMemory -EA Stop)
  $total = [double]0; $ch = @{}; $types = @{}
  foreach ($m in $mods) {
    $total += [double]$m.Capacity
    $t = (C $m.DeviceLocator) + ' ' + (C $m.BankLabel)
    if ($t -match 'Channel\s*[-_]?([A-H])') { $ch[$Matches[1].ToUpper()] = 1 } elseif ($t -match 'DIMM[ _-]?([A-H])\d') { $ch[$Matches[1].ToUpper()] = 1 }
    $ty = [int]$m.SMBIOSMemoryType; if ($mt.ContainsKey($ty)) { $types[$mt[$ty]] = 1 }
  }
  $slots = 0; $maxKb = [double]0
  try { Get-CimInstance Win32_PhysicalMemoryArray -EA Stop | Where-Object { $null -eq $_.Use -or $_.Use -eq 3 } | ForEach-Object { $slots += [int]$_.MemoryDevices; if ($_.MaxCapacityEx) { $maxKb += [double]$_.MaxCapacityEx } elseif ($_.MaxCapacity) { $maxKb += [double]$_.MaxCapacity } } } catch { }
  K 'MEM' '#' '메모리 요약'
  K 'MEM' '전체 용량' (Sz $total)
  K 'MEM' '종류' (($types.Keys | Sort-Object) -join ', ')
  if ($slots -gt 0) { K 'MEM' '슬롯' ([string]$mods.Count + '개 사용 / 전체 ' + $slots + '개 (빈 슬롯 ' + [Math]::Max(0, $slots - $mods.Count) + '개)') } else { K 'MEM' '장착된 모듈' ([string]$mods.Count + '개') }
  if ($maxKb -gt 0) { K 'MEM' '최대 지원 용량 (메인보드 표기)' (Sz ($maxKb * 1024)) }
  $cv = '확인 불가'
  if ($mods.Count -eq 1) { $cv = '싱글 채널 (모듈 1개) → 같은 용량 1개를 더 꽂으면 듀얼 채널' }
  elseif ($mods.Count -ge 2) {
    if ($ch.Count -ge 4) { $cv = '쿼드 채널 (추정)' }
    elseif ($ch.Count -ge 2) { $cv = '듀얼 채널 (추정)' }
    elseif ($ch.Count -eq 1) { $cv = '싱글 채널일 수 있음 (모듈이 같은 채널 슬롯에 꽂혀 있음, 추정)' }
    else { $cv = '듀얼 채널 가능성 높음 (모듈 ' + $mods.Count + '개, 정확한 확인은 CPU-Z)' }
  }
  K 'MEM' '채널 구성' $cv
  $i = 0
  foreach ($m in $mods) {
    $i++
    K 'MEM' '#' ('모듈 ' + $i + ' — ' + (C $m.DeviceLocator))
    K 'MEM' '슬롯 위치' ((C $m.DeviceLocator) + ' / ' + (C $m.BankLabel))
    K 'MEM' '제조사' (Mfr $m.Manufacturer)
    K 'MEM' '부품 번호' $m.PartNumber
    K 'MEM' '용량' (Sz $m.Capacity)
    $ty = [int]$m.SMBIOSMemoryType; $tn = '알 수 없음 (' + $ty + ')'; if ($mt.ContainsKey($ty)) { $tn = $mt[$ty] }
    $fo = [int]$m.FormFactor; if ($ff.ContainsKey($fo)) { $tn += ' · ' + $ff[$fo] }
    K 'MEM' '종류 · 형태' $tn
    $sp = ''; if ($m.Speed) { $sp = '표기 ' + $m.Speed + ' MHz' }
    if ($m.ConfiguredClockSpeed) { if ($sp -ne '') { $sp += ' · ' }; $sp += '현재 동작 ' + $m.ConfiguredClockSpeed + ' MHz' }
    K 'MEM' '속도' $sp
    if ($m.ConfiguredVoltage) { K 'MEM' '동작 전압 (표기값)' ('{0:0.00#} V' -f ($m.ConfiguredVoltage / 1000)) }
    K 'MEM' '일련번호' (Mask $m.SerialNumber)
  }
} catch { }

# ── 그래픽 ──
$vend = @{ '10DE'='NVIDIA'; '1002'='AMD'; '1022'='AMD'; '8086'='Intel'; '5143'='Qualcomm'; '1414'='Microsoft' }
$subv = @{ '1043'='ASUS'; '1462'='MSI'; '1458'='GIGABYTE'; '196E'='PNY'; '19DA'='ZOTAC'; '10DE'='NVIDIA'; '1002'='AMD'; '1DA2'='Sapphire'; '148C'='PowerColor'; '1569'='Palit'; '10B0'='Gainward'; '1B4C'='GALAX'; '3842'='EVGA'; '1849'='ASRock'; '7377'='Colorful'; '1682'='XFX'; '17AA'='Lenovo'; '1028'='Dell'; '103C'='HP'; '144D'='Samsung'; '1854'='LG'; '8086'='Intel'; '1025'='Acer'; '1D05'='TongFang'; '1558'='Clevo' }
$reg = @{}
try {
  Get-ChildItem 'HKLM:\SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}' -EA SilentlyContinue | ForEach-Object {
    try {
      $q = Get-ItemProperty $_.PSPath -EA Stop
      $m = $q.'HardwareInformation.qwMemorySize'
      if (-not $m) {
        $raw = $q.'HardwareInformation.MemorySize'
        if ($raw -is [byte[]]) { if ($raw.Length -ge 8) { $m = [BitConverter]::ToInt64($raw, 0) } elseif ($raw.Length -ge 4) { $m = [int64][BitConverter]::ToUInt32($raw, 0) } }
        elseif ($raw) { $m = [int64]$raw; if ($m -lt 0) { $m += 4294967296 } }
      }
      if ($q.DriverDesc -and $m) { $reg[[string]$q.DriverDesc] = [int64]$m }
    } catch { }
  }
} catch { }
try {
  $n = 0
  Get-CimInstance Win32_VideoController -EA Stop | ForEach-Object {
    $n++
    K 'GPU' '#' ('그래픽 ' + $n + ' — ' + (C $_.Name))
    K 'GPU' '이름' $_.Name
    $ven = ''; $dev = ''; $sub = ''; $rev = ''
    $id = [string]$_.PNPDeviceID
    if ($id -match 'VEN_([0-9A-F]{4})&DEV_([0-9A-F]{4})') { $ven = $Matches[1].ToUpper(); $dev = $Matches[2].ToUpper() }
    if ($id -match 'SUBSYS_([0-9A-F]{8})') { $sub = $Matches[1].ToUpper() }
    if ($id -match 'REV_([0-9A-F]{2})') { $rev = $Matches[1].ToUpper() }
    $vn = C $_.AdapterCompatibility; if ($vend.ContainsKey($ven)) { $vn = $vend[$ven] }
    K 'GPU' 'GPU 제조사' $vn
    if ($sub -ne '') { $sv = $sub.Substring(4); $svn = $sv; if ($subv.ContainsKey($sv)) { $svn = $subv[$sv] + ' (' + $sv + ')' }; K 'GPU' '그래픽카드(보드) 제조사' $svn }
    if ($ven -ne '') { $ids = 'VEN ' + $ven + ' · DEV ' + $dev; if ($sub -ne '') { $ids += ' · SUBSYS ' + $sub }; if ($rev -ne '') { $ids += ' · REV ' + $rev }; K 'GPU' '장치 ID' $ids }
    $ram = [int64]0; if ($_.AdapterRAM) { $ram = [int64]$_.AdapterRAM }
    $note = ' (Windows 표기값 — 4GB 이상은 실제보다 작게 나올 수 있음)'
    if ($_.Name -and $reg.ContainsKey([string]$_.Name)) { $ram = $reg[[string]$_.Name]; $note = '' }
    if ($ram -gt 0) { K 'GPU' '전용 비디오 메모리' ((Sz $ram) + $note) } else { K 'GPU' '전용 비디오 메모리' '확인 불가' }
    K 'GPU' '비디오 프로세서' $_.VideoProcessor
    $dv = C $_.DriverVersion
    if ($ven -eq '10DE' -and $dv -match '^\d+\.\d+\.(\d+)\.(\d+)$') { $s = $Matches[1] + $Matches[2]; if ($s.Length -ge 5) { $s = $s.Substring($s.Length - 5); $dv += '  (NVIDIA ' + $s.Substring(0, 3) + '.' + $s.Substring(3) + ')' } }
    K 'GPU' '드라이버 버전' $dv
    K 'GPU' '드라이버 날짜' (D $_.DriverDate)
    if ($_.CurrentHorizontalResolution) {
      $rs = [string]$_.CurrentHorizontalResolution + ' × ' + $_.CurrentVerticalResolution
      if ($_.CurrentRefreshRate) { $rs += ' · ' + $_.CurrentRefreshRate + ' Hz' }
      if ($_.CurrentBitsPerPixel) { $rs += ' · ' + $_.CurrentBitsPerPixel + '비트 색' }
      K 'GPU' '해상도 · 주사율' $rs
    } else { K 'GPU' '해상도 · 주사율' '이 그래픽으로 연결된 화면 없음' }
  }
} catch { }

$smi = $null
foreach ($p in @(($env:SystemRoot + '\System32\nvidia-smi.exe'), ($env:SystemRoot + '\Sysnative\nvidia-smi.exe'), ($env:ProgramFiles + '\NVIDIA Corporation\NVSMI\nvidia-smi.exe'))) { if (-not $smi -and (Test-Path -LiteralPath $p)) { $smi = $p } }

if ($smi) { try { & $smi '--query-gpu=name,temperature.gpu,utilization.gpu,clocks.gr,clocks.mem,power.draw,memory.used,memory.total,fan.speed,pcie.link.gen.current,pcie.link.width.current' '--format=csv,noheader,nounits' 2>$null | ForEach-Object { $l = C $_; if ($l -match ',') { 'R|nv|' + (E $l) } } } catch { } }

# ── 저장장치 ──
$dd = @{}
try { Get-CimInstance Win32_DiskDrive -EA Stop | ForEach-Object { $dd[[string]$_.Index] = $_ } } catch { }
$hs = @{ 'Healthy'='정상'; 'Warning'='주의 (점검 권장)'; 'Unhealthy'='위험 (백업 후 교체 권장)' }
$got = $false
try {
  Get-PhysicalDisk -EA Stop | Sort-Object DeviceId | ForEach-Object {
    $got = $true
    $fn = C $_.FriendlyName
    K 'DISK' '#' ('디스크 ' + $_.DeviceId + ' — ' + $fn)
    K 'DISK' '모델' $fn
    $kind = C $_.BusType; $mtp = C $_.MediaType; if ($mtp -ne '' -and $mtp -ne 'Unspecified') { $kind += ' ' + $mtp }
    K 'DISK' '종류 · 연결 방식' $kind
    K 'DISK' '용량' (Dsz $_.Size)
    $h = C $_.HealthStatus; if ($hs.ContainsKey($h)) { $h = $hs[$h] }
    K 'DISK' '상태 (S.M.A.R.T. 요약)' $h
    K 'DISK' '펌웨어' $_.FirmwareVersion
    K 'DISK' '일련번호' (Mask $_.SerialNumber)
    $w = $dd[[string]$_.DeviceId]; if ($w) { K 'DISK' '파티션 수' $w.Partitions }
    $rc = $null; try { $rc = $_ | Get-StorageReliabilityCounter -EA Stop } catch { }
    $na = '이 디스크는 값을 알려 주지 않음'; if (-not $adm) { $na = '관리자 모드에서 확인' }
    $t = $na; if ($rc -and $rc.Temperature -gt 0) { $t = [string]$rc.Temperature + ' °C'; 'R|dtemp|' + (E $fn) + '|' + $rc.Temperature }
    K 'DISK' '온도' $t
    $wr = $na; if ($rc -and $null -ne $rc.Wear) { $wr = '수명 ' + $rc.Wear + '% 사용 (남은 수명 약 ' + [Math]::Max(0, 100 - [int]$rc.Wear) + '%)' }
    K 'DISK' 'SSD 수명' $wr
    $po = $na; if ($rc -and $rc.PowerOnHours -gt 0) { $po = [string]$rc.PowerOnHours + '시간 (약 ' + [int]($rc.PowerOnHours / 24) + '일)' }
    K 'DISK' '사용 시간' $po
    if ($rc -and $null -ne $rc.ReadErrorsUncorrected -and $rc.ReadErrorsUncorrected -gt 0) { K 'DISK' '읽기 오류 (복구 실패)' ([string]$rc.ReadErrorsUncorrected + '회 → 백업 권장') }
  }
} catch { }
if (-not $got) {
  foreach ($k in ($dd.Keys | Sort-Object)) {
    $w = $dd[$k]
    K 'DISK' '#' ('디스크 ' + $k + ' — ' + (C $w.Model))
    K 'DISK' '모델' $w.Model
    K 'DISK' '연결 방식' $w.InterfaceType
    K 'DISK' '용량' (Dsz $w.Size)
    K 'DISK' '상태' $w.Status
    K 'DISK' '펌웨어' $w.FirmwareRevision
    K 'DISK' '일련번호' (Mask $w.SerialNumber)
  }
}
'DONE'
";

        /// <summary>실시간 탭 전용 스크립트.
        /// 한 번 띄워 두고 표준입력에 명령을 보낼 때마다 답합니다 — 프로세스를 새로 띄우지 않습니다.
        ///   T  → CPU 사용률·성능(성능 카운터) · GPU 엔진 사용률(GPU 성능 카운터)
        ///   TN → 위 + NVIDIA 센서(nvidia-smi, NVIDIA 그래픽이 있을 때만)
        ///   Q  → 끝냄
        /// CPU 사용률은 %Processor Utility를 쓰고, 없으면 %Processor Time을 씁니다.</summary>
        private const string PsLive = @"
$ErrorActionPreference = 'SilentlyContinue'; $ProgressPreference = 'SilentlyContinue'
[Console]::OutputEncoding = New-Object System.Text.UTF8Encoding($false)

$smi = $null
foreach ($p in @(($env:SystemRoot + '\System32\nvidia-smi.exe'), ($env:SystemRoot + '\Sysnative\nvidia-smi.exe'), ($env:ProgramFiles + '\NVIDIA Corporation\NVSMI\nvidia-smi.exe'))) { if (-not $smi -and (Test-Path -LiteralPath $p)) { $smi = $p } }

try { [Console]::Out.WriteLine('B|' + (Get-CimInstance Win32_Processor -EA Stop | Select-Object -First 1).MaxClockSpeed) } catch { }
while ($true) {
  $cmd = [Console]::In.ReadLine()
  if ($null -eq $cmd -or $cmd -eq 'Q') { break }
  $o = New-Object System.Collections.Generic.List[string]
  try {
    Get-CimInstance -Query 'SELECT * FROM Win32_PerfFormattedData_Counters_ProcessorInformation' -EA Stop | ForEach-Object {
      $u = $_.PercentProcessorUtility; if ($null -eq $u) { $u = $_.PercentProcessorTime }
      $o.Add('C|' + $_.Name + '|' + $u + '|' + $_.PercentProcessorPerformance)
    }
  } catch {
    try { Get-CimInstance -Query 'SELECT * FROM Win32_PerfFormattedData_PerfOS_Processor' -EA Stop | ForEach-Object { $o.Add('C|' + $_.Name + '|' + $_.PercentProcessorTime + '|') } } catch { }
  }
  try {
    $g = @{}
    Get-CimInstance -Query 'SELECT Name, UtilizationPercentage FROM Win32_PerfFormattedData_GPUPerformanceCounters_GPUEngine WHERE UtilizationPercentage > 0' -EA Stop | ForEach-Object {
      if ($_.Name -match '(luid_0x[0-9A-Fa-f]+_0x[0-9A-Fa-f]+).*engtype_(\S+)') { $k = $Matches[1] + '|' + $Matches[2]; $g[$k] = [double]$g[$k] + [double]$_.UtilizationPercentage }
    }
    $o.Add('GOK')
    foreach ($k in $g.Keys) { $o.Add('G|' + $k + '|' + [int]$g[$k]) }
  } catch { $o.Add('GX') }
  if ($cmd -eq 'TN') {
    $o.Add('NV')
    if ($smi) { try { & $smi '--query-gpu=name,temperature.gpu,utilization.gpu,clocks.gr,clocks.mem,power.draw,memory.used,memory.total,fan.speed,pcie.link.gen.current,pcie.link.width.current' '--format=csv,noheader,nounits' 2>$null | ForEach-Object { $l = ([string]$_).Trim(); if ($l -match ',') { $o.Add('N|' + $l) } } } catch { } }
  }
  $o.Add('END')
  foreach ($l in $o) { [Console]::Out.WriteLine($l) }
  [Console]::Out.Flush()
}
";

        /// <summary>
        /// These are parallel arrays: index i in one matches index i in the other. The keys are
        /// also the tab tags the script writes in its "K|tag|…" lines.
        /// </summary>
        private static readonly string[] TabKeys = { "CPU", "MB", "MEM", "GPU", "DISK" };
        private static readonly string[] TabNames = { "CPU", "메인보드", "메모리", "그래픽", "저장장치" };

        /// <summary>
        /// A K of "#" marks a section heading, and V holds its text. FillList, CopyAll and
        /// SaveReport all rely on this.
        /// </summary>
        private class Row
        {
            public string K, V;
            public Row(string k, string v) { K = k; V = v; }
        }

        private readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill, Font = Brand.F(9.5f, FontStyle.Regular) };
        private readonly Dictionary<string, ListView> lists = new Dictionary<string, ListView>();
        /// <summary>
        /// This is replaced wholesale after each load. A Count of 0 means nothing has loaded yet,
        /// and CopyAll, SaveReport and ShowLive all check for that.
        /// </summary>
        private Dictionary<string, List<Row>> data = new Dictionary<string, List<Row>>();
        /// <summary>
        /// Each entry is {disk name, °C}, taken from the script's "R|dtemp" lines.
        /// </summary>
        private List<string[]> diskTemps = new List<string[]>();
        /// <summary>
        /// These are raw nvidia-smi CSV lines. They are kept between replies because only "TN"
        /// replies refresh them.
        /// </summary>
        private List<string> lastNv = new List<string>();
        private string cpuName = string.Empty;
        private readonly ListView liveList = MakeList("항목", 190, "값", 520);
        private readonly TabPage liveTab = new TabPage("실시간");
        private readonly System.Windows.Forms.Timer liveTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        private Process liveProc;
        /// <summary>
        /// liveStarting is true while LiveWorker is launching PowerShell, and blocks a second
        /// launch. livePending is true from sending a command until its END arrives.
        /// </summary>
        private bool liveStarting, livePending;
        private DateTime liveSent;
        private int liveTick, liveFails;
        /// <summary>
        /// A value of 0 means the base clock is unknown, and the clock rows then show "확인 불가".
        /// </summary>
        private double baseMhz;
        private readonly ContextMenuStrip toolMenu = new ContextMenuStrip();

        private class LiveRow
        {
            public string K, V;
            public bool Head;
            /// <summary>
            /// -1 means no bar. DrawLive caps values above 100.
            /// </summary>
            public double Pct = -1; // >= 0이면 값 앞에 사용률 막대
        }

        public HardwareView()
        {
            // 불러올 때 한 번 읽는 다섯 탭 — 드라이버 없이 읽는 정보만.
            for (int i = 0; i < TabKeys.Length; i++)
            {
                ListView lv = MakeList("항목", 230, "값", 520);
                lv.BorderStyle = BorderStyle.None;
                lv.ShowItemToolTips = true;
                lv.HeaderStyle = ColumnHeaderStyle.Nonclickable;
                Stretch(lv);
                // Double-clicking a "확인 불가" row opens the same tool menu as the button, as the
                // hint text says.
                lv.DoubleClick += delegate(object sender, EventArgs e)
                {
                    ListView l = (ListView)sender;
                    if (l.SelectedItems.Count > 0 && l.SelectedItems[0].SubItems.Count > 1
                        && l.SelectedItems[0].SubItems[1].Text.Contains("확인 불가"))
                        toolMenu.Show(Cursor.Position);
                };
                TabPage tp = new TabPage(TabNames[i]) { BackColor = Color.White, Padding = new Padding(4) };
                tp.Controls.Add(lv);
                tabs.TabPages.Add(tp);
                lists[TabKeys[i]] = lv;
            }

            // 실시간 탭.
            liveList.BorderStyle = BorderStyle.None;
            liveList.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            liveList.OwnerDraw = true;
            // DoubleBuffered is protected on Control, so reflection sets it. This list is
            // owner-drawn and redrawn every second. If setting it fails, the list only flickers.
            try { typeof(Control).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(liveList, true, null); } catch { }
            liveList.DrawColumnHeader += delegate(object sender, DrawListViewColumnHeaderEventArgs e) { e.DrawDefault = true; };
            liveList.DrawSubItem += DrawLive;
            Stretch(liveList);
            liveTab.BackColor = Color.White;
            liveTab.Padding = new Padding(4);
            liveTab.Controls.Add(liveList);
            tabs.TabPages.Add(liveTab);

            // CPU-Z / GPU-Z / HWiNFO — 없으면 공식 다운로드 페이지로.
            toolMenu.Font = Brand.F(9.5f, FontStyle.Regular);
            toolMenu.Items.Add("CPU-Z 열기 (CPU 전압·메모리 타이밍·SPD)", null,
                delegate { OpenTool("CPU-Z", new[] { @"CPUID\CPU-Z\cpuz.exe" }, "https://www.cpuid.com/softwares/cpu-z.html"); });
            toolMenu.Items.Add("GPU-Z 열기 (그래픽카드 센서)", null,
                delegate { OpenTool("GPU-Z", new[] { @"GPU-Z\GPU-Z.exe" }, "https://www.techpowerup.com/gpuz/"); });
            toolMenu.Items.Add("HWiNFO 열기 (온도·팬·전압 전체 센서)", null,
                delegate { OpenTool("HWiNFO", new[] { @"HWiNFO64\HWiNFO64.EXE", @"HWiNFO32\HWiNFO32.EXE" }, "https://www.hwinfo.com/download/"); });

            TableLayoutPanel t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            t.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, 140));
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, 104));

            FlowLayoutPanel actions = new FlowLayoutPanel { AutoSize = true, Width = 900, WrapContents = true };
            actions.Controls.Add(Btn("새로 고침", false, delegate { LoadAll(); }));
            actions.Controls.Add(Btn("전체 사양 복사", false, CopyAll));
            actions.Controls.Add(Btn("사양서 저장 (인쇄용)", true, SaveReport));
            // toolBtn is declared first so the click handler can refer to the button it belongs
            // to.
            Button toolBtn = null;
            toolBtn = Btn("CPU-Z / GPU-Z / HWiNFO 열기", false,
                delegate { toolMenu.Show(toolBtn, new Point(0, toolBtn.Height)); });
            actions.Controls.Add(toolBtn);
            FlowLayoutPanel acts = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false };
            acts.Controls.Add(actions);
            acts.Controls.Add(Hint("이 화면은 PC에 드라이버를 설치하지 않고 안전하게 읽을 수 있는 정보만 보여 줍니다. CPU 전압·CPU 온도·메모리 타이밍·메인보드 센서는 전용 드라이버가 필요해서 ‘확인 불가’로 나오며, 필요하면 [CPU-Z / GPU-Z / HWiNFO 열기]를 누르세요. (‘확인 불가’ 줄을 두 번 눌러도 됩니다) 일련번호는 뒤 4자리만 표시합니다.", 900));

            t.Controls.Add(Card("하드웨어 정보", tabs), 0, 0);
            t.Controls.Add(Card("사양서 · 도구", acts), 0, 1);
            t.Controls.Add(Card("작업 기록", LogBox), 0, 2);
            Controls.Add(t);

            // Tab changes and visibility start or stop the live process. Destroying the handle
            // always kills it.
            liveTimer.Tick += delegate { LiveTick(); };
            tabs.SelectedIndexChanged += delegate { UpdateLive(); };
            VisibleChanged += delegate { UpdateLive(); };
            HandleDestroyed += delegate { StopLive(); };
            Load += delegate
            {
                Log("하드웨어 정보를 읽습니다. (설정을 바꾸지 않는 읽기 전용, 드라이버 설치 없음)");
                LoadAll();
            };
        }

        protected override void Dispose(bool disposing)
        {
            // The live process is ended before the timer is disposed.
            if (disposing) { StopLive(); liveTimer.Dispose(); toolMenu.Dispose(); }
            base.Dispose(disposing);
        }

        private static void Stretch(ListView lv)
        {
            lv.Resize += delegate
            {
                int w = lv.ClientSize.Width - lv.Columns[0].Width - 2;
                // The value column takes the remaining width. It is written only when it changes,
                // and never shrinks to 120 px or less.
                if (w > 120 && lv.Columns[1].Width != w) lv.Columns[1].Width = w;
            };
        }

        // ──────────────── 기본 정보 (불러올 때 한 번) ────────────────

        private void LoadAll()
        {
            Dictionary<string, List<Row>> d = null;
            List<string[]> temps = null;
            List<string> nv = null;
            string name = string.Empty, fail = null;
            bool cpuidOk = false;
            RunBusy("하드웨어 정보 읽는 중 (10~30초)", delegate
            {
                Dictionary<string, List<Row>> res = new Dictionary<string, List<Row>>();
                foreach (string k in TabKeys) res[k] = new List<Row>();
                List<string[]> tt = new List<string[]>();
                List<string> nvl = new List<string>();
                string cname = string.Empty;

                // CPU 상세 — 레지스트리와 Windows API로 읽습니다(읽기 전용).
                // Windows·PowerShell은 이름·클럭·캐시 합계만 주기 때문에 이 방식으로 읽습니다.
                List<Row> detail = null;
                // Any exception from CpuId counts as "no detail", and the Windows information is
                // used instead.
                try { detail = CpuId.Read(out cname); } catch { detail = null; }
                cpuidOk = detail != null;

                string outp = Sys.PowerShell(Ps, 150000).Output ?? string.Empty;
                string[] cpuR = null;
                // Removing \r first makes both CRLF and LF output split the same way.
                foreach (string line in outp.Replace("\r", string.Empty).Split('\n'))
                {
                    string[] f = line.Split('|').Select(Unescape).ToArray();
                    // A "K" line is K|tab|key|value. Tags not in TabKeys are dropped. Any extra
                    // fields are rejoined with '|' into the value.
                    if (f[0] == "K" && f.Length >= 4 && res.ContainsKey(f[1]))
                        res[f[1]].Add(new Row(f[2], string.Join("|", f, 3, f.Length - 3)));
                    else if (f[0] == "R" && f.Length >= 3)
                    {
                        // R|cpu|name|manufacturer|description|max clock puts the base clock at
                        // index 5.
                        if (f[1] == "cpu") cpuR = f;
                        else if (f[1] == "dtemp" && f.Length >= 4) tt.Add(new[] { f[2], f[3] });
                        else if (f[1] == "nv") nvl.Add(f[2]);
                    }
                }
                // The script's last output line is "DONE". If it is missing, the script stopped
                // early, and the last 300 characters go to the log. Whatever rows did arrive are
                // still shown.
                if (!outp.Contains("DONE")) fail = outp.Length > 300 ? outp.Substring(outp.Length - 300) : outp;

                // 실시간 탭의 막대 기준값으로 기본 클럭을 가져갑니다.
                double bm;
                // The base clock becomes the 100 % reference for the live clock rows. The "B|"
                // line from the live script may overwrite it later.
                if (cpuR != null && cpuR.Length >= 6 && double.TryParse(cpuR[5], out bm) && bm > 0)
                    baseMhz = bm;

                // CPU 탭 순서: 프로세서(이름·제조사·코드명·식별 정보·명령어 세트) → 캐시
                //   → 소켓·클럭·코어 → 센서("확인 불가").
                if (detail == null && cpuR != null && cpuR.Length >= 5)
                {
                    // 레지스트리를 읽지 못해도 Windows 정보의 이름은 살립니다.
                    cname = Regex.Replace(cpuR[2], @"\s+", " ").Trim();
                    detail = new List<Row>
                    {
                        new Row("#", "프로세서 (Windows 정보)"), new Row("이름", cname),
                        new Row("제조사", VendorName(cpuR[3])), new Row("식별 정보", cpuR[4]),
                        new Row("명령어 세트 · 캐시 상세", "확인 불가 (CPU-Z에서 확인하세요)"),
                    };
                }
                // CPU details go first, ahead of the script's socket, clock and core rows. This
                // gives the order described above.
                if (detail != null) res["CPU"].InsertRange(0, detail);
                // Sensor placeholder rows are added only to tabs that already have rows. A tab the
                // script could not read stays empty, so FillList shows its "정보 없음" line.
                if (res["CPU"].Count > 0)
                {
                    res["CPU"].Add(new Row("#", "센서"));
                    res["CPU"].Add(new Row("코어 전압 (VCore)", NA));
                    res["CPU"].Add(new Row("CPU 온도", NA));
                    res["CPU"].Add(new Row("배수 · 버스 속도 (실측)", NA));
                }
                if (res["MB"].Count > 0)
                {
                    res["MB"].Add(new Row("#", "센서"));
                    res["MB"].Add(new Row("메인보드 온도 · 팬 속도 · 전압", NA));
                }
                if (res["MEM"].Count > 0)
                {
                    res["MEM"].Add(new Row("#", "타이밍 · SPD"));
                    res["MEM"].Add(new Row("메모리 타이밍 (CL-tRCD-tRP-tRAS)", NA));
                    res["MEM"].Add(new Row("SPD · XMP/EXPO 프로필", NA));
                }
                if (res["GPU"].Count > 0)
                {
                    // Each nvidia-smi line is one GPU and gets its own heading. live=false means
                    // no bars and adds the PCIe row.
                    if (nvl.Count > 0)
                        foreach (string line in nvl)
                        {
                            res["GPU"].Add(new Row("#", "NVIDIA 센서 (불러올 때 측정)"));
                            foreach (LiveRow lr in NvRows(line, false)) res["GPU"].Add(new Row(lr.K, lr.V));
                        }
                    else
                    {
                        res["GPU"].Add(new Row("#", "센서"));
                        res["GPU"].Add(new Row("GPU 온도 · 클럭 · 전력", "확인 불가 (GPU-Z에서 확인하세요)"));
                    }
                }

                // Results reach the captured locals only at the very end. An exception earlier
                // leaves d null, and the completion step then keeps the previous data.
                d = res; temps = tt; nv = nvl; name = cname;
            }, delegate
            {
                // Fields are replaced only here, on completion, so a failed reload never leaves
                // half-filled tabs.
                if (d == null) return;
                data = d;
                diskTemps = temps;
                lastNv = nv;
                cpuName = name;
                foreach (string k in TabKeys) FillList(lists[k], d[k]);
                if (fail != null) Log("✗ 일부 정보를 읽지 못했습니다. [새로 고침]을 눌러 보세요. " + fail.Trim());
                else
                    Log("✓ 읽기 완료" + (name.Length > 0 ? ": " + name : string.Empty)
                        + (cpuidOk ? string.Empty : "  (CPU 상세는 Windows 정보로 대신 표시)"));
                // This hint appears only when not elevated and some disk row actually asks for
                // admin mode.
                if (!Sys.IsAdmin() && d["DISK"].Any(r => r.V.Contains("관리자 모드")))
                    Log("→ 디스크 온도·수명은 프로그램을 관리자 모드로 실행하면 볼 수 있습니다.");
            });
        }

        /// <summary>PowerShell 출력에 들어간 \uXXXX 이름을 글자로 되돌립니다.</summary>
        private static string Unescape(string s)
        {
            // Without an escape, the string only needs trimming.
            if (s.IndexOf(@"\u", StringComparison.Ordinal) < 0) return s.Trim();
            return Regex.Replace(s, @"\\u([0-9a-fA-F]{4})",
                delegate(Match mm) { return ((char)Convert.ToInt32(mm.Groups[1].Value, 16)).ToString(); }).Trim();
        }

        private static string VendorName(string v)
        {
            // For example, "GenuineIntel" becomes "Intel". Unrecognised names pass through
            // unchanged.
            if (v.Contains("Intel")) return "Intel";
            if (v.Contains("AMD")) return "AMD";
            return v;
        }

        private void FillList(ListView lv, List<Row> rows)
        {
            lv.BeginUpdate();
            lv.Items.Clear();
            if (rows.Count == 0)
                lv.Items.Add(new ListViewItem(new[] { "정보 없음", "이 항목은 읽지 못했습니다. [새로 고침]을 눌러 보세요." }) { ForeColor = Brand.Muted });
            foreach (Row r in rows)
            {
                bool head = r.K == "#";
                // Non-heading keys are indented three spaces so they sit under their heading.
                ListViewItem it = new ListViewItem(head ? new[] { r.V, string.Empty } : new[] { "   " + r.K, r.V })
                    { ToolTipText = head ? r.V : r.K + ": " + r.V };
                if (head)
                {
                    it.BackColor = Brand.AccentLight;
                    it.ForeColor = Brand.AccentDark;
                    it.Font = Brand.F(9.5f, FontStyle.Bold);
                }
                else if (r.V.Contains("확인 불가") || r.V.Contains("관리자 모드") || r.V == "-")
                    it.ForeColor = Brand.Muted;
                else if (r.V.StartsWith("위험") || r.V.Contains("백업 권장"))
                    it.ForeColor = Brand.Error;
                else if (r.V.StartsWith("주의"))
                    it.ForeColor = Brand.Warn;
                lv.Items.Add(it);
            }
            lv.EndUpdate();
        }

        // ──────────────── 실시간 (탭을 연 동안만 동작) ────────────────

        private void UpdateLive()
        {
            // The live process runs only while the control is alive, visible and on the live tab.
            bool on = !IsDisposed && IsHandleCreated && Visible && ReferenceEquals(tabs.SelectedTab, liveTab);
            if (!on) { StopLive(); return; }
            // If the timer is already running, nothing is reset. liveFails is zeroed only on a
            // fresh start, so leaving the tab and returning clears the three-failure stop.
            if (liveTimer.Enabled) return;

            liveFails = 0;
            // The placeholder is shown only the first time. Returning to the tab keeps the last
            // values until new ones arrive.
            if (liveList.Items.Count == 0)
                SetLive(new List<LiveRow> { new LiveRow { K = "실시간 측정", V = "준비 중입니다… (처음 2~3초)" } });
            liveTimer.Start();
            // The first measurement runs at once instead of one interval later.
            LiveTick();
        }

        private void StopLive()
        {
            liveTimer.Stop();
            KillLive();
        }

        /// <summary>측정용 PowerShell을 조용히 끝냅니다(화면 멈춤 방지 — 기다리지 않음).</summary>
        private void KillLive()
        {
            // liveProc is cleared before the process ends. From then on, the reader thread's END
            // and finally callbacks fail their ReferenceEquals check and ignore this process.
            Process p = liveProc;
            liveProc = null;
            livePending = false;
            if (p == null) return;
            // 끝내는 일만 맡기고 UI는 기다리지 않습니다. 멈춰 있으면 강제로 끊습니다.
            new Thread(() =>
            {
                // "Q" ends the script's command loop. Closing stdin makes its ReadLine return
                // null, which also ends it. Kill is used only if it is still running after 1.5 s.
                try { p.StandardInput.WriteLine("Q"); p.StandardInput.Close(); } catch { }
                try { if (!p.WaitForExit(1500)) p.Kill(); } catch { }
            }) { IsBackground = true }.Start();
        }

        private void LiveTick()
        {
            // This catches ticks that were already queued when the tab changed.
            if (!Visible || !ReferenceEquals(tabs.SelectedTab, liveTab)) { StopLive(); return; }

            if (liveProc == null)
            {
                // LiveWorker has not reported back yet.
                if (liveStarting) return;
                // After three consecutive failures the timer stops. Only UpdateLive, on the next
                // tab or visibility change, resets the count and tries again.
                if (liveFails >= 3)
                {
                    liveTimer.Stop();
                    SetLive(new List<LiveRow> { new LiveRow { K = "실시간 측정", V = "측정을 시작하지 못했습니다. 다른 탭을 눌렀다가 다시 눌러 보세요." } });
                    Log("✗ 실시간 측정을 시작하지 못했습니다. (PowerShell 실행이 막혀 있을 수 있습니다)");
                    return;
                }
                liveStarting = true;
                new Thread(LiveWorker) { IsBackground = true }.Start();
                return;
            }
            if (livePending)
            {
                // 응답이 20초 넘게 없으면 멈춘 것으로 보고 다시 띄웁니다.
                if ((DateTime.Now - liveSent).TotalSeconds > 20) { liveFails++; KillLive(); }
                return;
            }
            Process p = liveProc;
            livePending = true;
            liveSent = DateTime.Now;
            try
            {
                // 가벼운 측정은 매번, NVIDIA 센서는 두 번에 한 번만 — PowerShell은 한 번만 띄웁니다.
                p.StandardInput.WriteLine(liveTick++ % 2 == 0 ? "TN" : "T");
                p.StandardInput.Flush();
            }
            catch { liveFails++; KillLive(); }
        }

        /// <summary>측정용 PowerShell을 기다리며 읽는 스레드. 결과는 UI 쪽에 넘깁니다.</summary>
        private void LiveWorker()
        {
            Process proc = null;
            string path = null;
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                          "NorneRia", "scripts");
                Directory.CreateDirectory(dir);
                // A fresh random name per launch keeps concurrent or leftover script files apart.
                // The file is deleted when the process ends.
                path = Path.Combine(dir, "tool_hwlive_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".ps1");
                File.WriteAllText(path, PsLive, new UTF8Encoding(true));
                // The execution policy is bypassed for this one process only. stdin and stdout are
                // redirected for the command loop. UTF-8 output matches the script's
                // [Console]::OutputEncoding.
                ProcessStartInfo psi = new ProcessStartInfo("powershell.exe",
                    "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + path + "\"")
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardInput = true, RedirectStandardOutput = true,
                    StandardOutputEncoding = Encoding.UTF8,
                };
                proc = Process.Start(psi);
            }
            catch { proc = null; }

            Process started = proc;
            // On the UI thread, the process is adopted only if the timer is still running and the
            // control is alive. Otherwise stdin is closed, the script's ReadLine returns null, and
            // the read loop below ends when stdout closes.
            UI(delegate
            {
                liveStarting = false;
                bool ok = started != null && !IsDisposed && IsHandleCreated && liveTimer.Enabled;
                // A failed start counts toward the three-failure limit in LiveTick.
                if (started == null) liveFails++;
                if (ok)
                {
                    liveProc = started;
                    livePending = false;
                    // The first command is sent as soon as the process is adopted.
                    LiveTick();
                }
                else if (started != null)
                {
                    try { started.StandardInput.Close(); } catch { }
                }
            });
            // If the process never started, only the script file needs removing.
            if (proc == null) { try { if (path != null) File.Delete(path); } catch { } return; }

            try
            {
                List<string> cur = new List<string>();
                string line;
                while ((line = proc.StandardOutput.ReadLine()) != null)
                {
                    // The script sends the "B|" line once, at start-up and before any command. It
                    // carries the base clock that the clock rows scale from.
                    if (line.StartsWith("B|"))
                    {
                        double v;
                        if (double.TryParse(line.Substring(2), out v) && v > 0) baseMhz = v;
                        continue;
                    }
                    // "END" closes one reply. cur is swapped for a new list, so the UI callback
                    // gets a list the reader thread no longer touches.
                    if (line == "END")
                    {
                        List<string> done = cur;
                        cur = new List<string>();
                        UI(delegate
                        {
                            // Batches from a process that was replaced or killed in the meantime
                            // are dropped here.
                            if (ReferenceEquals(liveProc, proc) && !IsDisposed && IsHandleCreated)
                            {
                                livePending = false;
                                // Any complete reply resets the failure count.
                                liveFails = 0;
                                ShowLive(done);
                            }
                        });
                        continue;
                    }
                    cur.Add(line);
                }
            }
            catch { }
            finally
            {
                // If this process is still the current one, it died without KillLive. Clearing it
                // and counting a failure makes the next tick start a new one. After three such
                // failures LiveTick stops the timer.
                UI(delegate
                {
                    if (ReferenceEquals(liveProc, proc))
                    {
                        liveProc = null;
                        livePending = false;
                        liveFails++;
                    }
                });
                // Kill is needed here when the read loop ended through an exception.
                try { if (!proc.HasExited) proc.Kill(); } catch { }
                try { proc.Dispose(); } catch { }
                try { File.Delete(path); } catch { }
            }
        }

        /// <summary>
        /// This parses with invariant culture. It returns -1 for null, "N/A" or any other
        /// non-number, and callers treat negative values as missing.
        /// </summary>
        private static double Num(string s)
        {
            double v;
            return double.TryParse((s ?? string.Empty).Trim(), NumberStyles.Float,
                CultureInfo.InvariantCulture, out v) ? v : -1;
        }

        /// <summary>측정 결과 한 묶음을 화면 줄로 옮깁니다.</summary>
        private void ShowLive(List<string> lines)
        {
            List<LiveRow> rows = new List<LiveRow>();
            List<string[]> cores = new List<string[]>();
            string[] cpu = null;
            Dictionary<string, double> gpu = new Dictionary<string, double>();
            bool gok = false, gx = false, nvDone = false;
            List<string> nvNow = new List<string>();
            foreach (string line in lines)
            {
                // "C" lines are C|name|utilisation|performance. "_Total" is the machine total.
                // Names ending in "_Total", such as "0,_Total", are per-socket totals and are
                // skipped. The rest are single logical processors.
                string[] f = line.Split('|');
                if (f[0] == "C" && f.Length >= 4)
                {
                    if (f[1] == "_Total") cpu = f;
                    else if (!f[1].EndsWith("_Total")) cores.Add(f);
                }
                else if (f[0] == "G" && f.Length >= 4)
                {
                    // Each "G" line is G|luid|engine type|percent. Keying on the luid alone keeps
                    // the busiest engine per adapter. For example, 3D at 40 and Copy at 5 gives
                    // 40.
                    double v = Num(f[3]), o;
                    if (!gpu.TryGetValue(f[1], out o) || v > o) gpu[f[1]] = v;
                }
                else if (f[0] == "GOK") gok = true;
                else if (f[0] == "GX") gx = true;
                else if (f[0] == "NV") nvDone = true;
                else if (f[0] == "N") nvNow.Add(line.Substring(2));
            }
            // Only "TN" replies contain the "NV" marker, so "T" replies keep the previous NVIDIA
            // lines. An "NV" with no "N" lines clears them.
            if (nvDone) lastNv = nvNow;

            // 순서: CPU → 메모리 → 그래픽 → 저장장치·센서.
            rows.Add(new LiveRow { K = "CPU", Head = true });
            if (cpu == null && cores.Count == 0)
            {
                rows.Add(new LiveRow { K = "CPU 사용률", V = "확인 불가 (Windows 성능 카운터를 읽지 못했습니다)" });
            }
            else
            {
                // % Processor Performance is relative to the base clock. For example, base 3600
                // MHz at 125 gives 4,500 MHz. Utilisation can exceed 100 with % Processor Utility,
                // so it is clamped.
                double sp = cpu != null ? Num(cpu[3]) : -1, ut = cpu != null ? Num(cpu[2]) : -1;
                rows.Add(new LiveRow
                {
                    K = "CPU 클럭",
                    V = sp > 0 && baseMhz > 0 ? ((baseMhz * sp / 100.0).ToString("#,0") + " MHz   (기본 "
                            + baseMhz.ToString("#,0") + " MHz의 " + sp.ToString("0") + "%)")
                      : "확인 불가 (이 Windows 버전에서는 지원하지 않음)",
                });
                if (ut >= 0)
                    rows.Add(new LiveRow { K = "CPU 사용률 (전체)", V = Math.Min(100, ut).ToString("0") + "%", Pct = Math.Min(100, ut) });
                int i = 0;
                // Rows are numbered 0, 1, 2 … in CoreKey order, whatever the counter names are.
                foreach (string[] c in cores.OrderBy(c => CoreKey(c[1])))
                {
                    double pu = Math.Max(0, Math.Min(100, Num(c[2]))), cs = Num(c[3]);
                    rows.Add(new LiveRow
                    {
                        K = "   스레드 " + i++,
                        V = pu.ToString("0") + "%" + (cs > 0 && baseMhz > 0 ? "   " + (baseMhz * cs / 100.0).ToString("#,0") + " MHz" : string.Empty),
                        Pct = pu,
                    });
                }
            }

            rows.Add(new LiveRow { K = "메모리", Head = true });
            try
            {
                // dwLength must be set to the struct size before the call.
                MEMSTAT ms = new MEMSTAT { len = (uint)Marshal.SizeOf(typeof(MEMSTAT)) };
                if (GlobalMemoryStatusEx(ref ms) && ms.totalPhys > 0)
                {
                    double GB = 1024.0 * 1024 * 1024;
                    // For example, total 17,179,869,184 and available 8,589,934,592 bytes give 8.0
                    // / 16.0 GB.
                    double used = (ms.totalPhys - ms.availPhys) / GB, tot = ms.totalPhys / GB;
                    rows.Add(new LiveRow { K = "메모리 사용률", V = ms.load + "%   (" + used.ToString("0.0") + " / " + tot.ToString("0.0") + " GB 사용 중)", Pct = ms.load });
                }
            }
            catch { rows.Add(new LiveRow { K = "메모리 사용률", V = "확인 불가" }); }

            rows.Add(new LiveRow { K = "그래픽", Head = true });
            if (gok)
            {
                // The script only returns engines above 0 %, so "GOK" with no "G" lines means an
                // idle GPU and shows 0 %. With several adapters, the highest one is shown.
                double mx = gpu.Count > 0 ? Math.Min(100, gpu.Values.Max()) : 0;
                rows.Add(new LiveRow { K = "GPU 사용률" + (gpu.Count > 1 ? " (가장 바쁜 GPU)" : string.Empty), V = mx.ToString("0") + "%", Pct = mx });
            }
            else if (gx && lastNv.Count == 0)
            {
                rows.Add(new LiveRow { K = "GPU 사용률", V = "확인 불가 (Windows 10 1709 이상에서 지원)" });
            }
            if (lastNv.Count > 0)
                foreach (string metrics in lastNv) rows.AddRange(NvRows(metrics, true));
            else
                rows.Add(new LiveRow { K = "GPU 온도 · 클럭 · 전력", V = "확인 불가 (GPU-Z에서 확인하세요)" });

            rows.Add(new LiveRow { K = "저장장치 · 센서", Head = true });
            // Empty data means the one-time load has not finished.
            if (diskTemps.Count == 0)
                rows.Add(new LiveRow
                {
                    K = "디스크 온도",
                    V = data.Count == 0 ? "정보를 읽는 중…" : (Sys.IsAdmin() ? "이 디스크는 값을 알려 주지 않음" : "관리자 모드에서 확인"),
                });
            foreach (string[] d in diskTemps)
                rows.Add(new LiveRow { K = "디스크 온도 (불러올 때 1회)", V = d[1] + " °C   " + d[0] });
            rows.Add(new LiveRow { K = "CPU 온도 · 전압 · 팬 속도", V = NA });

            SetLive(rows);
        }

        /// <summary>코어 이름 정렬(소켓,코어 형식도 순서대로).</summary>
        private static int CoreKey(string name)
        {
            string[] p = name.Split(',');
            int s = 0, c = 0;
            if (p.Length == 2) { int.TryParse(p[0], out s); int.TryParse(p[1], out c); }
            else int.TryParse(name, out c);
            return s * 1000 + c;
        }

        /// <summary>nvidia-smi 한 줄을 줄 여러 개로. live이면 측정한 값에 막대를 붙입니다.</summary>
        private static List<LiveRow> NvRows(string csv, bool live)
        {
            // The fields follow the query order: name, temperature, utilisation, graphics clock,
            // memory clock, power, memory used, memory total, fan, PCIe generation, PCIe width.
            // Fewer than 11 fields yields no rows.
            string[] f = csv.Split(',').Select(x => x.Trim()).ToArray();
            List<LiveRow> rows = new List<LiveRow>();
            if (f.Length < 11) return rows;
            Func<int, string, string> v = delegate(int i, string unit)
            {
                // nvidia-smi writes "[Not Supported]" or "N/A" for sensors a card lacks.
                return f[i].Length == 0 || f[i].StartsWith("[") || f[i].StartsWith("N/A")
                    ? "지원 안 함" : f[i] + unit;
            };
            string ind = live ? "   " : string.Empty;
            rows.Add(new LiveRow { K = live ? "NVIDIA GPU" : "GPU", V = f[0] });
            rows.Add(new LiveRow { K = ind + "GPU 온도", V = v(1, " °C") });
            double u = Num(f[2]);
            rows.Add(new LiveRow { K = ind + "GPU 사용률 (NVIDIA)", V = v(2, "%"), Pct = live && u >= 0 ? Math.Min(100, u) : -1 });
            rows.Add(new LiveRow { K = ind + "GPU 클럭 / 메모리 클럭", V = v(3, " MHz") + " / " + v(4, " MHz") });
            rows.Add(new LiveRow { K = ind + "소비 전력", V = v(5, " W") });
            double used = Num(f[6]), tot = Num(f[7]);
            rows.Add(new LiveRow
            {
                K = ind + "비디오 메모리 사용",
                V = v(6, string.Empty) + " / " + v(7, " MB"),
                Pct = live && used >= 0 && tot > 0 ? used * 100 / tot : -1,
            });
            rows.Add(new LiveRow { K = ind + "팬 속도", V = v(8, "%") });
            if (!live) rows.Add(new LiveRow { K = "PCIe 연결", V = "Gen " + v(9, string.Empty) + " · x" + v(10, string.Empty) });
            return rows;
        }

        /// <summary>줄 수가 같으면 글자만 바꿔 깜빡임을 막습니다.</summary>
        private void SetLive(List<LiveRow> rows)
        {
            liveList.BeginUpdate();
            if (liveList.Items.Count != rows.Count)
            {
                liveList.Items.Clear();
                foreach (LiveRow r in rows)
                    liveList.Items.Add(new ListViewItem(new[] { r.K, r.V ?? string.Empty }) { Tag = r });
            }
            else
            {
                for (int i = 0; i < rows.Count; i++)
                {
                    ListViewItem it = liveList.Items[i];
                    it.Tag = rows[i];
                    if (it.Text != rows[i].K) it.Text = rows[i].K;
                    if (it.SubItems[1].Text != (rows[i].V ?? string.Empty)) it.SubItems[1].Text = rows[i].V ?? string.Empty;
                }
            }
            liveList.EndUpdate();
            // Invalidate forces the bars to repaint even when no text changed.
            liveList.Invalidate();
        }

        private void DrawLive(object sender, DrawListViewSubItemEventArgs e)
        {
            LiveRow row = e.Item.Tag as LiveRow;
            if (row == null) { e.DrawDefault = true; return; }
            Graphics g = e.Graphics;
            Rectangle b = e.Bounds;
            using (SolidBrush bg = new SolidBrush(row.Head ? Brand.AccentLight : Color.White)) g.FillRectangle(bg, b);

            if (e.ColumnIndex == 0)
            {
                if (row.Head)
                {
                    using (Font f = Brand.F(9.5f, FontStyle.Bold))
                        TextRenderer.DrawText(g, row.K, f, new Rectangle(b.X + 4, b.Y, b.Width - 4, b.Height),
                            Brand.AccentDark, TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                }
                else
                {
                    TextRenderer.DrawText(g, row.K, liveList.Font, new Rectangle(b.X + 12, b.Y, b.Width - 12, b.Height),
                        Brand.Text, TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                }
                return;
            }

            if (row.Head) return;

            int x = b.X + 4;
            if (row.Pct >= 0)
            {
                // The bar is a third of the cell, kept between 60 and 170 px, and at least 6 px
                // tall. It turns to the warning colour at 70 % and the error colour at 90 %.
                int bw = Math.Min(170, Math.Max(60, b.Width / 3)), bh = Math.Max(6, b.Height - 10);
                Rectangle track = new Rectangle(x, b.Y + (b.Height - bh) / 2, bw, bh);
                using (SolidBrush tr = new SolidBrush(Brand.Line)) g.FillRectangle(tr, track);
                Color c = row.Pct >= 90 ? Brand.Error : row.Pct >= 70 ? Brand.Warn : Brand.Accent;
                using (SolidBrush fill = new SolidBrush(c))
                    g.FillRectangle(fill, track.X, track.Y, (int)Math.Round(bw * Math.Min(100, row.Pct) / 100.0), bh);
                x += bw + 10;
            }
            bool na = row.V != null && (row.V.Contains("확인 불가") || row.V.Contains("지원 안 함") || row.V.Contains("관리자 모드"));
            TextRenderer.DrawText(g, row.V ?? string.Empty, liveList.Font, new Rectangle(x, b.Y, Math.Max(0, b.Right - x), b.Height),
                na ? Brand.Muted : Brand.Text, TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }

        // ──────────────── 사양서 ────────────────

        private void CopyAll()
        {
            if (data.Count == 0) { Info("아직 정보를 읽지 못했습니다. [새로 고침]을 눌러 주세요."); return; }
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("cytanex 하드웨어 사양 — " + Environment.MachineName + " (" + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + ")");
            for (int i = 0; i < TabKeys.Length; i++)
            {
                sb.AppendLine().AppendLine("■ " + TabNames[i]);
                foreach (Row r in data[TabKeys[i]])
                    sb.AppendLine(r.K == "#" ? "[" + r.V + "]" : "  " + r.K + ": " + r.V);
            }
            // Clipboard.SetText can throw when another process holds the clipboard, so the error
            // goes to the log.
            try { Clipboard.SetText(sb.ToString()); Log("✓ 전체 사양을 복사했습니다. 메모장·카카오톡 등에 붙여 넣으세요."); }
            catch (Exception ex) { Log("✗ 복사 실패: " + ex.Message); }
        }

        private static string H(string s) { return System.Net.WebUtility.HtmlEncode(s ?? string.Empty); }

        private void SaveReport()
        {
            if (data.Count == 0) { Info("아직 정보를 읽지 못했습니다. [새로 고침]을 눌러 주세요."); return; }
            // Fields are copied before the worker starts, so a reload during the save cannot mix
            // data.
            Dictionary<string, List<Row>> d = data;
            string cpu = cpuName;
            string pc = Environment.MachineName;
            string path = null, err = null;

            string logo = string.Empty;
            // The logo is embedded as a data URI so the saved HTML needs no other file. If
            // encoding fails, the sheet has no image.
            try { using (MemoryStream ms = new MemoryStream()) { Brand.LogoImage.Save(ms, System.Drawing.Imaging.ImageFormat.Png); logo = "data:image/png;base64," + Convert.ToBase64String(ms.ToArray()); } } catch { }
            RunBusy("사양서 만드는 중", delegate
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("<!doctype html><html lang=ko><head><meta charset=utf-8><title>하드웨어 사양서 " + H(pc) + "</title><style>");
                sb.Append("@page{size:A4;margin:14mm}body{font-family:'Pretendard','Malgun Gothic',sans-serif;color:#0f172a;margin:0;padding:24px;background:#f3f7fb}main{max-width:780px;margin:auto;background:#fff;border:1px solid #e2e8f0;border-radius:12px;padding:30px}");
                sb.Append("header{display:flex;align-items:center;gap:14px;border-bottom:3px solid #129EA8;padding-bottom:14px}header img{width:54px;height:54px}h1{font-size:24px;margin:0}header p{margin:3px 0 0;color:#5b6b82;font-size:13px}.no{margin-left:auto;text-align:right;font-size:13px;color:#5b6b82}.no b{display:block;font-size:15px;color:#0f172a}");
                sb.Append("h2{font-size:16px;margin:26px 0 0;color:#0b7f89}.head{margin-top:18px;background:#dff6f8;border-radius:8px;padding:12px 14px;font-weight:700;font-size:15px}");
                sb.Append("table{width:100%;border-collapse:collapse;margin-top:8px;font-size:13px}th,td{border:1px solid #e2e8f0;padding:6px 10px;text-align:left;vertical-align:top;line-height:1.5;word-break:break-all}th{background:#f3f7fb;color:#334155;font-weight:600;width:34%}");
                sb.Append("tr.sec td{background:#dff6f8;color:#0b7f89;font-weight:700}td.na{color:#94a3b8}tr{page-break-inside:avoid}.terms{font-size:12px;color:#5b6b82;line-height:1.7;margin-top:16px}footer{margin-top:22px;color:#5b6b82;font-size:12.5px;border-top:1px solid #e2e8f0;padding-top:12px}");
                sb.Append(".btn{position:fixed;right:20px;top:20px;background:#129EA8;color:#fff;border:0;border-radius:8px;padding:10px 18px;font-size:14px;cursor:pointer}");
                sb.Append("@media print{body{background:#fff;padding:0}main{border:0;padding:0;max-width:none}.btn{display:none}}</style></head><body>");
                sb.Append("<button class=btn onclick='window.print()'>인쇄 / PDF 저장</button><main><header>");
                sb.Append(logo.Length > 0 ? "<img src='" + logo + "' alt=''>" : string.Empty);
                sb.Append("<div><h1>하드웨어 사양서</h1><p>cytanex · " + H("010-1234-5678") + " · " + H("pcshop.example") + "</p></div>");
                sb.Append("<div class=no><b>" + H(pc) + "</b>작성일 " + H(DateTime.Now.ToString("yyyy-MM-dd HH:mm")) + "</div></header>");
                if (cpu.Length > 0) sb.Append("<div class=head>" + H(cpu) + "</div>");
                for (int i = 0; i < TabKeys.Length; i++)
                {
                    List<Row> rows = d[TabKeys[i]];
                    if (rows.Count == 0) continue;
                    sb.Append("<h2>" + H(TabNames[i]) + "</h2><table>");
                    foreach (Row r in rows)
                    {
                        if (r.K == "#")
                            sb.Append("<tr class=sec><td colspan=2>" + H(r.V) + "</td></tr>");
                        else
                            sb.Append("<tr><th>" + H(r.K) + "</th><td" + (r.V.Contains("확인 불가") || r.V.Contains("관리자 모드") ? " class=na" : string.Empty)
                                      + ">" + H(r.V) + "</td></tr>");
                    }
                    sb.Append("</table>");
                }
                sb.Append("<p class=terms>· 이 사양서는 프로그램이 Windows에서 읽은 정보입니다. 드라이버를 설치하지 않는 안전한 방식이라 전압·일부 온도·메모리 타이밍은 표시하지 않습니다.<br>· 온도·사용 시간 등은 작성 시점에 한 번 측정한 값이며, 일련번호는 뒤 4자리만 표시합니다.</p>");
                sb.Append("<footer><b>cytanex</b> · 컴퓨터 수리·조립·업그레이드·네트워크 · " + H("010-1234-5678") + " · " + H("pcshop.example") + "<br>" + H("서울 중구 예시로 1, 100호") + "</footer></main></body></html>");

                try
                {
                    string baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "cytanex 진단서");
                    Directory.CreateDirectory(baseDir);
                    // Characters that cannot appear in a file name, and dots, are removed. An
                    // empty result drops the suffix.
                    string safe = Regex.Replace(pc, @"[\\/:*?""<>|\.]", string.Empty).Trim();
                    path = Path.Combine(baseDir, "하드웨어사양서_" + DateTime.Now.ToString("yyMMdd-HHmmss") + (safe.Length > 0 ? "_" + safe : string.Empty) + ".html");
                    File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
                }
                catch (Exception ex) { err = ex.Message; path = null; }
            }, delegate
            {
                // A null path means the write failed, and err holds the reason.
                if (path == null) { Log("✗ 사양서 저장 실패: " + err); return; }
                Log("✓ 사양서를 열었습니다. 오른쪽 위 [인쇄 / PDF 저장]을 누르세요.  " + path);
                Sys.OpenShell(path);
            });
        }

        /// <summary>CPU-Z·GPU-Z·HWiNFO — 상세 센서는 설치된 전용 프로그램으로 봅니다.</summary>
        private void OpenTool(string name, string[] relPaths, string url)
        {
            string found = null;
            RunBusy(null, delegate
            {
                // ProgramW6432 gives the 64-bit Program Files even in a 32-bit process. Distinct
                // drops roots that name the same folder.
                List<string> roots = new[]
                {
                    Environment.GetEnvironmentVariable("ProgramW6432"),
                    Environment.GetEnvironmentVariable("ProgramFiles"),
                    Environment.GetEnvironmentVariable("ProgramFiles(x86)"),
                }.Where(r => !string.IsNullOrEmpty(r)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // The relative paths form the outer loop, so the first listed path wins in any
                // root. HWiNFO64 is preferred over HWiNFO32.
                foreach (string rel in relPaths)
                    foreach (string root in roots)
                    {
                        string p = Path.Combine(root, rel);
                        try { if (found == null && File.Exists(p)) found = p; } catch { }
                    }
            }, delegate
            {
                if (found != null)
                {
                    Log("→ " + name + " 실행: " + found + "  (관리자 권한 확인 창이 나올 수 있습니다)");
                    Sys.OpenShell(found);
                }
                else
                {
                    Log("→ " + name + "이(가) 설치되어 있지 않아 공식 다운로드 페이지를 엽니다: " + url);
                    Sys.OpenShell(url);
                }
            });
        }

        // ──────────────── CPU 상세 (레지스트리 · Windows API, 읽기 전용) ────────────────

        /// <summary>레지스트리의 브랜드 문자열·식별 정보에 코드명, 명령어 세트(IsProcessorFeaturePresent),
        /// 캐시 구성(GetLogicalProcessorInformationEx)을 더합니다.
        /// 모두 읽기 전용 Windows API라 드라이버 설치가 필요 없으며, MSR·PCI 설정은 읽지 않습니다.</summary>
        private static class CpuId
        {
            [DllImport("kernel32.dll")]
            private static extern bool IsProcessorFeaturePresent(uint feature);

            [DllImport("kernel32.dll", SetLastError = true)]
            private static extern bool GetLogicalProcessorInformationEx(int relation, IntPtr buffer, ref uint length);

            private static bool PF(uint n) { try { return IsProcessorFeaturePresent(n); } catch { return false; } }
            /// <summary>
            /// For example, 1536 gives "1.5 MB" and 512 gives "512 KB".
            /// </summary>
            private static string Kb(long kb) { return kb >= 1024 ? (kb / 1024.0).ToString("0.##") + " MB" : kb + " KB"; }

            /// <summary>프로세서 순서: 이름 → 제조사 → 코드명 → 식별 정보 → 명령어 세트 → 캐시.</summary>
            public static List<Row> Read(out string brand)
            {
                brand = string.Empty;
                // Returns null off Windows or under Mono, which makes LoadAll fall back to Windows
                // information.
                if (Environment.OSVersion.Platform != PlatformID.Win32NT || Type.GetType("Mono.Runtime") != null)
                    return null;

                string id, ven;
                // Only the first processor's key is read.
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
                {
                    if (rk == null) return null;
                    brand = Regex.Replace((rk.GetValue("ProcessorNameString") as string ?? string.Empty), @"\s+", " ").Trim();
                    id = rk.GetValue("Identifier") as string ?? string.Empty;
                    ven = (rk.GetValue("VendorIdentifier") as string ?? string.Empty).Trim();
                }
                // For example, "Intel64 Family 6 Model 158 Stepping 10" gives 6, 158 and 10, which
                // maps to "Coffee Lake (8세대)".
                Match m = Regex.Match(id, @"Family (\d+) Model (\d+) Stepping (\d+)");
                // Returns null only when neither the identifier nor the brand string is readable.
                if (!m.Success && brand.Length == 0) return null;

                bool intel = ven == "GenuineIntel";
                // Hygon is treated as AMD for the codename table and the x86-64 label.
                bool amd = ven == "AuthenticAMD" || ven == "HygonGenuine";

                List<Row> rows = new List<Row>();
                rows.Add(new Row("#", "프로세서"));
                rows.Add(new Row("이름", brand.Length > 0 ? brand : "알 수 없음"));
                rows.Add(new Row("제조사", intel ? "Intel (GenuineIntel)"
                                : amd ? "AMD (" + ven + ")" : (ven.Length > 0 ? ven : "알 수 없음")));
                if (m.Success)
                {
                    uint f = uint.Parse(m.Groups[1].Value), md = uint.Parse(m.Groups[2].Value), st = uint.Parse(m.Groups[3].Value);
                    rows.Add(new Row("코드명", Codename(intel, amd, f, md, st)));
                    // For example, 6, 158 and 10 print as "6 · 158 · 10   (16진수 6 · 9E · A)".
                    rows.Add(new Row("패밀리 · 모델 · 스테핑", string.Format("{0} · {1} · {2}   (16진수 {0:X} · {1:X} · {2:X})", f, md, st)));
                }
                rows.Add(new Row("식별 정보", id.Length > 0 ? id : "-"));

                // 명령어 세트 — IsProcessorFeaturePresent가 운영체제에 맞춰 ISA별로 답합니다.
                // SSSE3 이상(기능 번호 36부터)은 Windows 10 2004부터 나오므로
                // 그 미만에서는 이를 같이 적습니다.
                List<string> isa = new List<string>();
                if (PF(3)) isa.Add("MMX");
                if (PF(6)) isa.Add("SSE");
                if (PF(10)) isa.Add("SSE2");
                if (PF(13)) isa.Add("SSE3");
                if (PF(36)) isa.Add("SSSE3");
                if (PF(37)) isa.Add("SSE4.1");
                if (PF(38)) isa.Add("SSE4.2");
                // This label comes from the OS bitness, not from a feature query.
                if (Environment.Is64BitOperatingSystem && (intel || amd)) isa.Add(intel ? "EM64T" : "x86-64");
                if (PF(39)) isa.Add("AVX");
                if (PF(40)) isa.Add("AVX2");
                if (PF(41)) isa.Add("AVX-512F");
                if (PF(28)) isa.Add("RDRAND");
                // If none of features 36 to 39 answer, the note about the Windows version is
                // appended.
                bool newSet = PF(36) || PF(37) || PF(38) || PF(39);
                rows.Add(new Row("명령어 세트", (isa.Count > 0 ? string.Join(", ", isa.ToArray()) : "확인 불가")
                         + (newSet ? string.Empty : "   (SSSE3 이상은 Windows 10 2004 이후 버전에서만 확인됩니다)")));
                rows.Add(new Row("AES · FMA3 · SHA 지원", "확인 불가 (CPU-Z에서 확인하세요)"));

                rows.Add(new Row("가상화 (VT-x / AMD-V)", PF(21)
                         ? "지원 · BIOS에서 켜져 있음" + (PF(20) ? " (SLAT 지원)" : string.Empty)
                         : "꺼져 있거나 하이퍼바이저 사용 중 (아래 ‘가상화 (BIOS 설정)’ 줄 참고)"));
                rows.Add(new Row("논리 프로세서 (Windows 인식)", Environment.ProcessorCount + "개"));

                List<Row> caches = Caches();
                if (caches.Count > 0) { rows.Add(new Row("#", "캐시")); rows.AddRange(caches); }
                return rows;
            }

            /// <summary>GetLogicalProcessorInformationEx로 캐시 구성을 읽습니다.
            /// 같은 캐시는 개수로 묶고, 읽지 못하면 빈 목록을 돌려줍니다.</summary>
            private static List<Row> Caches()
            {
                List<Row> list = new List<Row>();
                IntPtr buf = IntPtr.Zero;
                try
                {
                    uint len = 0;
                    // The first call, with no buffer, only returns the required length. Lengths
                    // over 16 MB are rejected.
                    GetLogicalProcessorInformationEx(2 /*RelationCache*/, IntPtr.Zero, ref len);
                    if (len == 0 || len > 16 * 1024 * 1024) return list;
                    buf = Marshal.AllocHGlobal((int)len);
                    if (!GetLogicalProcessorInformationEx(2, buf, ref len)) return list;

                    Dictionary<string, int> seen = new Dictionary<string, int>();
                    List<string> order = new List<string>();
                    long off = 0;
                    // Each record starts with an 8-byte relationship and size header. The cache
                    // fields run from offset 8 through 19, so 20 bytes must remain. A size of 0 or
                    // less stops the walk so it cannot loop forever.
                    while (off + 20 <= len)
                    {
                        int rel = Marshal.ReadInt32(buf, (int)off);
                        int size = Marshal.ReadInt32(buf, (int)(off + 4));
                        if (size <= 0) break;
                        if (rel == 2) // RelationCache
                        {
                            int level = Marshal.ReadByte(buf, (int)(off + 8));
                            int assoc = Marshal.ReadByte(buf, (int)(off + 9));
                            int line = (ushort)Marshal.ReadInt16(buf, (int)(off + 10));
                            int type = Marshal.ReadInt32(buf, (int)(off + 16));
                            // The size is in bytes, and the /1024 below turns it into KB for Kb.
                            long sz = (uint)Marshal.ReadInt32(buf, (int)(off + 12));
                            // Identical caches share a key, so they are counted. For example,
                            // eight per-core L2 caches print as "8 × 1 MB".
                            string k = level + "|" + type + "|" + sz + "|" + assoc + "|" + line;
                            if (!seen.ContainsKey(k)) { seen[k] = 0; order.Add(k); }
                            seen[k]++;
                        }
                        off += size;
                    }
                    // Sorted by level, then by type descending, so type 2 (data) comes before type
                    // 1 (instruction) at the same level.
                    foreach (string k in order.OrderBy(k => int.Parse(k.Split('|')[0])).ThenByDescending(k => int.Parse(k.Split('|')[1])))
                    {
                        string[] p = k.Split('|');
                        int ct = int.Parse(p[1]), asc = int.Parse(p[3]);
                        list.Add(new Row("L" + p[0] + (ct == 2 ? " 데이터" : ct == 1 ? " 명령어" : string.Empty) + " 캐시",
                            (seen[k] > 1 ? seen[k] + " × " : string.Empty) + Kb(long.Parse(p[2]) / 1024)
                            + (asc == 255 ? " · 완전 연관" : asc > 0 ? " · " + asc + "-way" : string.Empty)
                            + (p[4] != "0" ? " · 라인 " + p[4] + "바이트" : string.Empty)));
                    }
                }
                catch { }
                finally { if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf); }
                return list;
            }

            /// <summary>코드명 판정표는 공개된 식별 정보(Family/Model/Stepping 값)입니다.
            /// 표에 없는 값은 추측하지 않고 "알 수 없음"으로 둡니다.</summary>
            private static string Codename(bool intel, bool amd, uint f, uint m, uint s)
            {
                if (intel && f == 6)
                {
                    switch (m)
                    {
                        case 42: case 45: return "Sandy Bridge (2세대)";
                        case 58: case 62: return "Ivy Bridge (3세대)";
                        case 60: case 63: case 69: case 70: return "Haswell (4세대)";
                        case 61: case 71: case 79: case 86: return "Broadwell (5세대)";
                        case 78: case 94: return "Skylake (6세대)";
                        case 85: return s >= 5 ? "Cascade Lake" : "Skylake-X";
                        case 142: return s <= 9 ? "Kaby Lake (7세대)" : s == 10 ? "Kaby Lake R (8세대)"
                                : s == 11 ? "Whiskey Lake (8세대)" : "Whiskey Lake / Comet Lake-U (8~10세대)";
                        case 158: return s <= 9 ? "Kaby Lake (7세대)" : s <= 11 ? "Coffee Lake (8세대)" : "Coffee Lake Refresh (9세대)";
                        case 102: return "Cannon Lake";
                        case 165: case 166: return "Comet Lake (10세대)";
                        case 125: case 126: return "Ice Lake (10세대)";
                        case 106: case 108: return "Ice Lake (서버)";
                        case 140: case 141: return "Tiger Lake (11세대)";
                        case 167: return "Rocket Lake (11세대)";
                        case 151: case 154: return "Alder Lake (12세대)";
                        case 190: return "Alder Lake-N";
                        case 183: case 186: case 191: return "Raptor Lake (13·14세대)";
                        case 143: return "Sapphire Rapids";
                        case 170: case 172: return "Meteor Lake (Core Ultra 1)";
                        case 181: case 197: case 198: return "Arrow Lake (Core Ultra 2)";
                        case 189: return "Lunar Lake (Core Ultra 2)";
                        case 204: return "Panther Lake (Core Ultra 3)";
                        case 92: return "Apollo Lake";
                        case 122: return "Gemini Lake";
                        case 156: return "Jasper Lake";
                        case 46: case 26: case 30: return "Nehalem (1세대)";
                        case 44: case 37: return "Westmere (1세대)";
                        case 23: case 29: return "Penryn (Core 2)";
                        case 15: return "Conroe / Merom (Core 2)";
                    }
                }
                if (amd)
                {
                    if (f == 0x17) // Zen·Zen2
                    {
                        if (m == 0x08 || m == 0x18) return "Zen+ (" + (m == 0x08 ? "Pinnacle Ridge" : "Picasso") + ")";
                        // In family 0x17, models up to 0x2f are Zen, except 0x08 and 0x18, which
                        // are Zen+. Everything above is Zen 2.
                        if (m <= 0x2f) return "Zen (" + (m == 0x01 ? "Summit Ridge" : m == 0x11 ? "Raven Ridge"
                                : m == 0x20 ? "Dali" : "1세대") + ")";
                        return "Zen 2 (" + (m == 0x71 ? "Matisse" : m == 0x60 ? "Renoir" : m == 0x68 ? "Lucienne"
                                : m == 0x31 ? "Castle Peak" : m == 0x90 ? "Van Gogh" : m == 0xa0 ? "Mendocino" : "라이젠 3000·4000 계열") + ")";
                    }
                    if (f == 0x19) // Zen3·Zen4
                    {
                        if (m == 0x21) return "Zen 3 (Vermeer)";
                        if (m == 0x50) return "Zen 3 (Cezanne)";
                        if (m == 0x08) return "Zen 3 (Chagall)";
                        if (m >= 0x40 && m <= 0x4f) return "Zen 3+ (Rembrandt)";
                        if (m == 0x61) return "Zen 4 (Raphael)";
                        if (m == 0x74 || m == 0x75 || m == 0x78) return "Zen 4 (Phoenix / Hawk Point)";
                        if (m == 0x18) return "Zen 4 (Storm Peak)";
                        return m >= 0x10 && m <= 0x1f || m >= 0x60 ? "Zen 4 계열" : "Zen 3 계열";
                    }
                    if (f == 0x1a) return "Zen 5 (" + (m == 0x44 ? "Granite Ridge" : m == 0x24 ? "Strix Point"
                            : m == 0x60 ? "Krackan Point" : m == 0x70 ? "Strix Halo" : "라이젠 9000 · AI 300 계열") + ")";
                    if (f == 0x15) return "Bulldozer 계열 (FX · A시리즈)";
                    if (f == 0x16) return "Jaguar / Puma";
                    if (f == 0x10) return "K10 (Phenom · Athlon II)";
                }
                return "알 수 없음";
            }
        }

        // ──────────────── Win32: 실시간 측정(메모리) ────────────────

        [DllImport("kernel32.dll", EntryPoint = "GlobalMemoryStatusEx")]
        private static extern bool GlobalMemoryStatusEx(ref MEMSTAT m);

        /// <summary>
        /// The layout must match MEMORYSTATUSEX: two 32-bit fields, then seven 64-bit ones, 64
        /// bytes in total. load is a percentage from 0 to 100.
        /// </summary>
        private struct MEMSTAT
        {
            public uint len, load;
            public ulong totalPhys, availPhys, totalPage, availPage, totalVirt, availVirt, availExt;
        }
    }
}
