# Stand-in for winget.exe (Windows Package Manager), started by the winget script beside it: --version,
# install / uninstall --id ID [-e], upgrade --all. Its source is the fake PC's
# winget.json (Id, Name, Version, Publisher; Key = the package's uninstall entry; Keys = other HKLM
# keys its installer makes). A package is installed when HKLM ...\Uninstall\<Key> exists, at its
# DisplayVersion. Exit codes are Windows' low byte (a Linux exit status has 8 bits):
# 0x2B no applicable upgrade, 0x14 no package found.
$un = 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\'
$a = @($args | ForEach-Object { "$_" })
$i = [array]::IndexOf(@($a | ForEach-Object { $_.ToLowerInvariant() }), '--id')
$id = if ($i -ge 0) { $a[$i + 1] }
$cat = @(Read-FakePC 'winget')
$p = $cat | Where-Object { $id -and $_.Id -eq $id }

function Get-Installed($p) { Get-ItemProperty ($un + $p.Key) -EA SilentlyContinue }
function Test-Newer($p) { $v = (Get-Installed $p).DisplayVersion; try { [version]$p.Version -gt [version]$v } catch { $p.Version -ne $v } }
# Runs the package's installer: its uninstall entry (at the source's version) and its other keys.
function Install-Package($p) {
    "찾음 $($p.Name) [$($p.Id)] 버전 $($p.Version)"
    '이 응용 프로그램의 라이선스는 그 소유자가 사용자에게 부여했습니다.'
    '패키지 설치를 시작하는 중...'
    $k = $un + $p.Key
    if (-not (Test-Path $k)) { $null = New-Item $k -Force }
    $dir = "C:\Program Files\$($p.Name)"
    $vals = @{ DisplayName = $p.Name; DisplayVersion = $p.Version; Publisher = $p.Publisher; InstallDate = (Get-Date).ToString('yyyyMMdd')
        InstallLocation = $dir; UninstallString = "`"$dir\uninstall.exe`""; QuietUninstallString = "`"$dir\uninstall.exe`" /S" }
    foreach ($n in $vals.Keys) { Set-ItemProperty $k $n $vals[$n] }
    foreach ($x in @($p.Keys)) { if ($x -and -not (Test-Path "HKLM:\$x")) { $null = New-Item "HKLM:\$x" -Force } }
    '설치 성공'
}

switch ($a[0]) {
    '--version' { 'v1.12.350'; exit 0 }
    'install' {
        if (-not $p) { '입력 조건과 일치하는 패키지를 찾을 수 없습니다.'; exit 0x14 }
        if (Get-Installed $p) {
            '기존 패키지가 이미 설치되어 있습니다. 설치된 패키지를 업그레이드하는 중...'
            if (-not (Test-Newer $p)) { '사용 가능한 업그레이드를 찾을 수 없습니다.'; '구성된 원본에서 사용할 수 있는 최신 패키지 버전이 없습니다.'; exit 0x2B }
        }
        Install-Package $p; exit 0
    }
    'upgrade' {
        $todo = @($cat | Where-Object { (Get-Installed $_) -and (Test-Newer $_) })
        if (-not $todo) { '사용 가능한 업그레이드를 찾을 수 없습니다.'; exit 0 }
        foreach ($x in $todo) { Install-Package $x }
        "$($todo.Count)개 패키지를 업그레이드했습니다."; exit 0
    }
    'uninstall' {
        if (-not $p -or -not (Get-Installed $p)) { '입력 조건과 일치하는 설치된 패키지를 찾을 수 없습니다.'; exit 0x14 }
        "찾음 $($p.Name) [$($p.Id)]"; '패키지 제거를 시작하는 중...'
        foreach ($x in @($p.Key | ForEach-Object { $un + $_ }) + @($p.Keys | Where-Object { $_ } | ForEach-Object { "HKLM:\$_" })) { Remove-Item $x -Recurse -EA SilentlyContinue }
        '성공적으로 제거됨'; exit 0
    }
}
'인식할 수 없는 명령: ' + $a[0]; exit 0x1
