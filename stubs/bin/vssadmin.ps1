# Stand-in for vssadmin.exe, started by the vssadmin script beside it: resize shadowstorage /for=X:
# /on=X: /maxsize=N%|NGB|UNBOUNDED, over the fake PC's restore.json ShadowStorage.
'vssadmin 1.1 - 볼륨 섀도 복사본 서비스 관리 명령줄 도구'
'(C) Copyright 2001-2013 Microsoft Corp.'
''
$a = @($args | ForEach-Object { "$_" })
$o = @{}; foreach ($x in $a) { if ($x -match '^/(\w+)=(.+)$') { $o[$Matches[1].ToLowerInvariant()] = $Matches[2].ToUpperInvariant() } }
if (-not (Test-FakeAdmin)) { '오류: 이 명령을 실행할 수 있는 권한이 없습니다. 관리자 권한이 있는 명령 창에서 이 유틸리티를 실행하십시오.'; exit 2 }
$r = Read-FakePC 'restore'
switch (($a[0..1] -join ' ').ToLowerInvariant()) {
    'resize shadowstorage' {
        $s = $r.ShadowStorage | Where-Object { $_.For -eq "$($o.for)".TrimEnd('\') -and $_.On -eq "$($o.on)".TrimEnd('\') }
        if (-not $s) { '오류: 지정한 섀도 복사본 저장소 연결을 찾을 수 없습니다.'; exit 2 }
        if ($o.maxsize -notmatch '^(\d+(%|KB|MB|GB|TB)|UNBOUNDED)$') { '오류: 옵션 값이 잘못되었습니다.'; exit 1 }
        $s.MaxSize = $o.maxsize
        Save-FakePC 'restore' $r
        '섀도 복사본 저장소 연결의 크기를 조정했습니다.'
    }
    default { '오류: 명령이 잘못되었습니다.'; exit 1 }
}
exit 0
