# Stand-in for wusa.exe (Windows Update Standalone Installer), started by the wusa script beside it
# (and by C:\Windows\System32\wusa.exe of the fake PC): /uninstall /kb:N [/quiet] [/norestart]
# removes the KB from the fake PC's updates.json HotFixes, records the removal in its History and
# leaves a restart pending (Component Based Servicing\RebootPending), exiting 0. A KB that is not
# installed exits 0x07, the low byte of 2359303 (a Linux exit status has 8 bits).
$a = @($args | ForEach-Object { "$_" })
$kb = ($a -match '^/kb:\d+$' | Select-Object -First 1) -replace '^/kb:', 'KB'
if ($a -notcontains '/uninstall' -or -not $kb) { exit 0x57 }
$u = Read-FakePC 'updates'
if (-not ($u.HotFixes | Where-Object HotFixID -eq $kb)) { exit 0x07 }
$u.HotFixes = @($u.HotFixes | Where-Object HotFixID -ne $kb)
$t = ($u.History | Where-Object Title -match $kb | Select-Object -First 1).Title
$u.History = @([pscustomobject]@{ Title = $(if ($t) { $t } else { "Microsoft Windows 업데이트($kb)" }); Operation = 2; ResultCode = 2; HResult = 0; Date = (Get-Date).ToUniversalTime().ToString('o') }) + @($u.History)
Save-FakePC 'updates' $u
$k = 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending'
if (-not (Test-Path $k)) { $null = New-Item $k -Force }
exit 0
