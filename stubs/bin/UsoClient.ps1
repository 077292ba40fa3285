# Stand-in for UsoClient.exe (Update Session Orchestrator), started by the UsoClient script beside it:
# StartScan / StartInteractiveScan record the scan request in the fake PC's updates.json (LastScanRequest);
# with the Windows Update service (wuauserv) disabled it fails with 0x80070422 (exit: its low byte).
if ("$($args[0])" -notin 'StartScan', 'StartInteractiveScan') { exit 0x57 }
if ((Get-FakeServices | Where-Object Name -eq 'wuauserv').StartType -eq 'Disabled') { exit 0x22 }
$u = Read-FakePC 'updates'
$u | Add-Member -NotePropertyName LastScanRequest -NotePropertyValue (Get-Date).ToString('s') -Force
Save-FakePC 'updates' $u
exit 0
