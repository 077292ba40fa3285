# Stand-in for the WScript.Shell COM object (New-Object -ComObject WScript.Shell): CreateShortcut
# and Save write a .lnk stand-in file in the fake PC, a text file of Name=Value lines (TargetPath,
# Arguments, WorkingDirectory, Description, IconLocation) that the shell-open stand-ins can follow.
# Also the -ComObject side of New-Object, unless the core module already has one: areas register
# their COM objects by ProgID with Register-FakeComObject.

if (-not (Get-Command Register-FakeComObject -CommandType Function -EA SilentlyContinue)) {
    $script:ComObjects = @{}
    function Register-FakeComObject([string]$ProgId, [scriptblock]$Create) { $script:ComObjects[$ProgId] = $Create }
    # -ComObject goes to the registered object (the error Windows gives for an unknown ProgID);
    # everything else to the real New-Object.
    function New-Object {
        [CmdletBinding(DefaultParameterSetName = 'Net')]
        param(
            [Parameter(ParameterSetName = 'Net', Mandatory, Position = 0)][string]$TypeName,
            [Parameter(ParameterSetName = 'Net', Position = 1)][Alias('Args')][object[]]$ArgumentList,
            [Parameter(ParameterSetName = 'Com', Mandatory)][string]$ComObject,
            [Parameter(ParameterSetName = 'Com')][switch]$Strict,
            [System.Collections.IDictionary]$Property)
        if ($PSCmdlet.ParameterSetName -eq 'Net') {
            # .NET types that pwsh on Linux lacks come from an area's stand-in in $script:NetTypes.
            $t = if ($script:NetTypes) { $script:NetTypes[$TypeName -replace '^System\.', ''] }
            if ($t) { return & $t @ArgumentList }
            return Microsoft.PowerShell.Utility\New-Object @PSBoundParameters
        }
        $make = $script:ComObjects[$ComObject]
        if (-not $make) { Write-Error "Retrieving the COM class factory for component $ComObject failed: 80040154 Class not registered (0x80040154 (REGDB_E_CLASSNOTREG))." -Category ResourceUnavailable; return }
        $o = & $make
        if ($Property) { foreach ($k in $Property.Keys) { $o.$k = $Property[$k] } }
        $o
    }
}

$script:LnkFields = 'TargetPath', 'Arguments', 'WorkingDirectory', 'Description', 'IconLocation'

Register-FakeComObject 'WScript.Shell' {
    $sh = [pscustomobject]@{}
    $sh | Add-Member -MemberType ScriptMethod CreateShortcut {
        param([string]$Path)
        # C:\... paths reach the fake PC's drive like any other path.
        $full = $ExecutionContext.SessionState.Path.GetUnresolvedProviderPathFromPSPath($Path)
        $lnk = [ordered]@{ FullName = $full }
        foreach ($f in $script:LnkFields) { $lnk[$f] = '' }
        # As on Windows, an existing shortcut opens with its values.
        if (Test-Path -LiteralPath $full) {
            foreach ($l in Get-Content -LiteralPath $full -Encoding utf8) { if ($l -match '^(\w+)=(.*)$' -and $lnk.Contains($Matches[1])) { $lnk[$Matches[1]] = $Matches[2] } }
        }
        $o = [pscustomobject]$lnk
        $o | Add-Member -MemberType ScriptMethod Save {
            $lines = foreach ($f in $script:LnkFields) { "$f=$($this.$f)" }
            [IO.File]::WriteAllLines($this.FullName, [string[]]@('[WScript.Shell shortcut stand-in]') + $lines)
        }
        $o
    }
    $sh
}
