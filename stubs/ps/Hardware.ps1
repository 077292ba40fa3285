# Stand-in for the Windows parts that the hardware screens (하드웨어 상세 정보, 실시간 모니터) read
# besides the plain CIM classes, over the fake PC in $env:FAKEPC:
#   Win32_PerfFormattedData_Counters_ProcessorInformation, Win32_PerfFormattedData_PerfOS_Processor
#       one row per logical processor of Win32_Processor and the totals, computed at each read from
#       perf.json's Processor (idle load, clock performance idle and under load, throttling) plus the
#       load of the program itself (its running threads, /proc/<pid>/task of the process that started
#       PowerShell, read only), so a stress test run by the program shows as load
#   Win32_PerfFormattedData_GPUPerformanceCounters_GPUEngine   perf.json's GpuEngines, moving by their jitter
#   Win32_OperatingSystem  cim/Win32_OperatingSystem.json, its free memory less the program's own growth
#   [Security.Principal.WindowsPrincipal]  IsInRole(Administrator) answers as Test-FakeAdmin

function Get-FakeJitter([double]$Base, [double]$Jitter) { $Base + (Get-Random -Minimum (-$Jitter) -Maximum ($Jitter + 0.001)) }

# The program that started this PowerShell (the tool, or the test runner); pwsh's launcher (a process
# named pwsh) stands between them.
$script:PerfOwner = $null
function Get-FakeProgramId {
    if (-not $script:PerfOwner) {
        $p = (Get-Process -Id $PID).Parent; while ($p -and $p.Name -eq 'pwsh') { $p = $p.Parent }
        $script:PerfOwner = $p.Id
    }
    $script:PerfOwner
}

# The load the program puts on the processors: its threads that are running or ready to run, as a
# share of this machine's processors.
function Get-FakeProgramLoad {
    $run = 0
    foreach ($t in [IO.Directory]::GetDirectories("/proc/$(Get-FakeProgramId)/task")) {
        try { if (([IO.File]::ReadAllText("$t/stat") -split '\) ')[1][0] -eq 'R') { $run++ } } catch { }
    }
    [Math]::Min(100, 100 * $run / [Environment]::ProcessorCount)
}

# Per logical processor load, the total and the clock performance (% of the base clock).
$script:PerfHot = $null
function Get-FakeProcessorLoad {
    $cfg = (Read-FakePC 'perf').Processor
    $n = [Math]::Max(1, [int](Get-FakeCim Win32_Processor | Select-Object -First 1).NumberOfLogicalProcessors)
    $prog = Get-FakeProgramLoad
    $loads = @(foreach ($i in 0..($n - 1)) {
        $b = [Math]::Min(100, [Math]::Max(0, (Get-FakeJitter $cfg.Load $cfg.LoadJitter)))
        $b + $prog * (100 - $b) / 100
    })
    $avg = ($loads | Measure-Object -Average).Average
    # Load held at 80 % or more for ThrottleAfterSec seconds caps the clock at ThrottlePerformance (a hot CPU).
    if ($avg -ge 80) { if (-not $script:PerfHot) { $script:PerfHot = Get-Date } } elseif ($avg -lt 50) { $script:PerfHot = $null }
    $perf = Get-FakeJitter ($cfg.Performance + ($cfg.LoadPerformance - $cfg.Performance) * $avg / 100) $cfg.PerformanceJitter
    if ($cfg.ThrottleAfterSec -and $script:PerfHot -and ((Get-Date) - $script:PerfHot).TotalSeconds -ge $cfg.ThrottleAfterSec) { $perf = [Math]::Min($perf, $cfg.ThrottlePerformance) }
    @{ Loads = @($loads | ForEach-Object { [int][Math]::Round($_) }); Total = [int][Math]::Round($avg); Perf = [int][Math]::Round($perf) }
}

Register-FakeCimClass Win32_PerfFormattedData_Counters_ProcessorInformation {
    $p = Get-FakeProcessorLoad
    $row = { param($Name, $U) [pscustomobject]@{ Name = $Name; PercentProcessorUtility = $U; PercentProcessorTime = $U; PercentProcessorPerformance = $p.Perf } }
    & $row '_Total' $p.Total
    & $row '0,_Total' $p.Total
    for ($i = 0; $i -lt $p.Loads.Count; $i++) { & $row "0,$i" $p.Loads[$i] }
}

Register-FakeCimClass Win32_PerfFormattedData_PerfOS_Processor {
    $p = Get-FakeProcessorLoad
    [pscustomobject]@{ Name = '_Total'; PercentProcessorTime = $p.Total }
    for ($i = 0; $i -lt $p.Loads.Count; $i++) { [pscustomobject]@{ Name = [string]$i; PercentProcessorTime = $p.Loads[$i] } }
}

Register-FakeCimClass Win32_PerfFormattedData_GPUPerformanceCounters_GPUEngine {
    $i = 0
    foreach ($e in @((Read-FakePC 'perf').GpuEngines)) {
        [pscustomobject]@{ Name = "pid_$($e.Pid)_luid_$($e.Luid)_phys_0_eng_$($i)_engtype_$($e.Type)"
            UtilizationPercentage = [int][Math]::Max(0, [Math]::Round((Get-FakeJitter $e.Load $e.Jitter))) }
        $i++
    }
}

# Win32_OperatingSystem as its cim file, FreePhysicalMemory less what the program's memory grew since
# this PowerShell first read it (the memory a stress test of the program takes).
$script:PerfRss0 = $null
Register-FakeCimClass Win32_OperatingSystem {
    $grew = 0
    try {
        $rss = [double]([IO.File]::ReadAllText("/proc/$(Get-FakeProgramId)/statm") -split ' ')[1] * [Environment]::SystemPageSize / 1024
        if ($null -eq $script:PerfRss0) { $script:PerfRss0 = $rss }
        $grew = [Math]::Max(0, $rss - $script:PerfRss0)
    } catch { }
    foreach ($o in Get-FakeCim Win32_OperatingSystem) { if ($null -ne $o.FreePhysicalMemory) { $o.FreePhysicalMemory = [long][Math]::Max(0, $o.FreePhysicalMemory - $grew) }; $o }
}

if (-not ([AppDomain]::CurrentDomain.GetAssemblies() | ForEach-Object { $_.GetType('Security.Principal.WindowsPrincipal') } | Where-Object { $_ })) {
    Add-Type -TypeDefinition @'
namespace Security.Principal {
    public class WindowsPrincipal {
        public WindowsPrincipal(object identity) { }
        public bool IsInRole(object role) {
            string a = System.Environment.GetEnvironmentVariable("FAKEPC_ADMIN");
            return (string.IsNullOrEmpty(a) ? System.Environment.UserName == "root" : a == "1") && role.ToString() == "Administrator";
        }
    }
}
'@
}
