# Stand-in for w32tm.exe, started by the w32tm script beside it: /resync [/force],
# over the fake PC: the W32Time service (services.json), its NtpServer (registry W32Time\Parameters)
# and the last sync (time.json). Exit codes are Windows' low byte (a Linux exit status has 8 bits).
$a = @($args | ForEach-Object { "$_".ToLowerInvariant() })
$t = Read-FakePC 'time'
if ($a[0] -eq '/resync') {
    if (-not (Test-FakeAdmin)) { '다음 오류가 발생했습니다. 액세스가 거부되었습니다. (0x80070005)'; exit 0x05 }
    if ((Get-FakeServices | Where-Object Name -eq 'W32Time').Status -ne 'Running') { '다음 오류가 발생했습니다. 서비스가 시작되지 않았습니다. (0x80070426)'; exit 0x26 }
    '다시 동기화 명령을 로컬 컴퓨터로 보내는 중'
    $t.LastSync = (Get-Date).ToString('s')
    $t.LastSyncSource = (Get-ItemProperty 'HKLM:\SYSTEM\CurrentControlSet\Services\W32Time\Parameters').NtpServer
    Save-FakePC 'time' $t
    '명령을 완료했습니다.'; exit 0
}
'다음 오류가 발생했습니다. 매개 변수가 잘못되었습니다. (0x80070057)'; exit 0x57
