# Stand-in for cscript.exe running slmgr.vbs (the only script the program gives it), started by the
# cscript script beside it, over the fake PC's cim/SoftwareLicensing*.json:
#   /ipk KEY  installs the key only if it is the PC's own firmware (OA3) key and fits the installed
#             edition; the stand-in has no key configuration, so any other key is invalid (0xC004F050).
#   /ato      asks the licence server stand-in (licence.json: Online, Refusal), which always refuses;
#             a volume (KMS) key finds no KMS host (0xC004F074). No key is made, nothing activates.
$a = @($args | ForEach-Object { "$_" } | Where-Object { $_ -notlike '//*' })
if (-not $a -or -not (Test-Path -LiteralPath $a[0])) { "입력 오류: 스크립트 파일 `"$($a[0])`"을(를) 찾을 수 없습니다."; exit 1 }
if ((Split-Path $a[0] -Leaf) -ne 'slmgr.vbs') { "입력 오류: 이 스크립트는 실행할 수 없습니다: $($a[0])"; exit 1 }

$msg = @{
    '0xC004F050' = '소프트웨어 라이선스 서비스에서 제품 키가 잘못되었다고 보고했습니다.'
    '0xC004F069' = '소프트웨어 라이선스 서비스에서 제품 SKU를 찾을 수 없다고 보고했습니다.'
    '0xC004F014' = '소프트웨어 라이선스 서비스에서 제품 키를 사용할 수 없다고 보고했습니다.'
    '0xC004F074' = '소프트웨어 라이선스 서비스에서 컴퓨터를 정품 인증할 수 없다고 보고했습니다. KMS(키 관리 서비스)에 연결할 수 없습니다.'
    '0xC004C003' = '정품 인증 서버에서 지정한 제품 키가 차단되었다고 확인했습니다.'
    '0xC004C008' = '정품 인증 서버에서 지정한 제품 키를 사용할 수 없다고 확인했습니다.'
    '0x80072EE7' = '서버 이름 또는 주소를 확인할 수 없습니다.'
}
function Fail([string]$c) { "오류: $c $($msg[$c])"; exit 0 }
if (-not (Test-FakeAdmin)) { '오류: 0xC0000022 액세스 거부: 요청한 작업을 수행하려면 관리자 권한이 필요합니다.'; exit 0 }

$prods = @(Get-FakeCim SoftwareLicensingProduct)
$win = @($prods | Where-Object { $_.ApplicationID -eq '55c92734-d682-4d71-983e-d6ec3f16059f' -and $_.Name -like 'Windows*' })
$svc = Get-FakeCim SoftwareLicensingService | Select-Object -First 1
switch ($a[1]) {
    '/ipk' {
        $key = "$($a[2])".ToUpperInvariant()
        if ($key -notmatch '^[A-Z0-9]{5}(-[A-Z0-9]{5}){4}$' -or $key -ne "$($svc.OA3xOriginalProductKey)".ToUpperInvariant()) { Fail '0xC004F050' }
        $fam = ("$($svc.OA3xOriginalProductKeyDescription)" -split ' ')[1]
        $p = $win | Where-Object LicenseFamily -eq $fam
        if (-not $p -or $fam -ne (Get-ItemProperty 'HKLM:\SOFTWARE\Microsoft\Windows NT\CurrentVersion').EditionID) { Fail '0xC004F069' }
        $last = $key.Substring(24)
        foreach ($o in $win) { if ($o -ne $p -and $o.PartialProductKey) { $o.PartialProductKey = $null; $o.LicenseStatus = 0 } }
        if ($p.PartialProductKey -ne $last) { $p.PartialProductKey = $last; $p.LicenseStatus = 0 }
        $p.ProductKeyChannel = 'OEM:DM'; $p.Description = 'Windows(R) Operating System, OEM_DM channel'
        Save-FakeCim SoftwareLicensingProduct $prods
        "제품 키 ${key}을(를) 설치했습니다."
    }
    '/ato' {
        $p = $win | Where-Object PartialProductKey | Select-Object -First 1
        if (-not $p) { Fail '0xC004F014' }
        "$($p.Name)($($p.ID))을(를) 정품 인증하는 중..."
        if ("$($p.ProductKeyChannel)" -like 'Volume*') { Fail '0xC004F074' }
        $srv = Read-FakePC 'licence'
        if (-not $srv.Online) { Fail '0x80072EE7' }
        Fail $srv.Refusal
    }
    default { "잘못된 옵션: $($a[1])" }
}
exit 0
