# Stand-in for the Windows parts of PowerShell that pwsh on Linux lacks: CIM/WMI (Get-CimInstance,
# Get-WmiObject, Invoke-CimMethod) and the registry provider (HKLM:, HKCU:, Registry:: paths for
# the item cmdlets). Every answer is read from (and every change written to) the fake PC folder
# named by $env:FAKEPC: cim/<Class>.json for CIM classes, the Mono registry store for the registry.
# Every other stubs/ps/*.ps1 is dot-sourced at the end, so each area adds its cmdlets in its own file.

$script:PC = $env:FAKEPC
if (-not $script:PC -or -not (Test-Path -LiteralPath $script:PC)) { throw 'FAKEPC is not set: start through stubs/run.sh' }
# Plain error text, as the callers read it from the output.
$PSStyle.OutputRendering = 'PlainText'
# The Windows drive of the fake PC, so scripts that name C:\... paths reach its files.
$null = New-PSDrive -Name C -PSProvider FileSystem -Root (Join-Path $script:PC 'C') -Scope Global -EA SilentlyContinue

#region fake PC data helpers (used by the area files)
function Get-FakePCPath([string]$Name) { Join-Path $script:PC $Name }

# Reads <FAKEPC>/<Name>.json (Name without .json); $null when the file is missing.
function Read-FakePC([string]$Name) {
    $f = Get-FakePCPath "$Name.json"
    if ([IO.File]::Exists($f)) { [IO.File]::ReadAllText($f) | ConvertFrom-Json }
}
function Save-FakePC([string]$Name, $Data) {
    [IO.File]::WriteAllText((Get-FakePCPath "$Name.json"), (ConvertTo-Json -InputObject $Data -Depth 12))
}
# The raw instances of a CIM class (cim/<Class>.json); Save-FakeCim writes them back.
function Get-FakeCim([string]$Class) { @(Read-FakePC "cim/$Class") | Where-Object { $null -ne $_ } }
function Save-FakeCim([string]$Class, $Items) { Save-FakePC "cim/$Class" @($Items) }

# Elevated like the program: the real user is root (what Mono's IsAdmin sees) unless FAKEPC_ADMIN says.
function Test-FakeAdmin {
    if ($env:FAKEPC_ADMIN) { return $env:FAKEPC_ADMIN -eq '1' }
    [Environment]::UserName -eq 'root'
}
#endregion

#region CIM / WMI
# Classes that Windows answers only for an elevated caller ("Access denied" otherwise).
$script:AdminOnlyClasses = @('Win32_Tpm', 'BatteryStaticData', 'MSFT_StorageReliabilityCounter')
# Methods by "Class.Method" => scriptblock param($Instance, $Arguments); areas register theirs.
$script:CimMethods = @{}
function Register-FakeCimMethod([string]$Class, [string]$Method, [scriptblock]$Body) { $script:CimMethods["$Class.$Method"] = $Body }
# Classes an area computes at each read (a scriptblock giving the instances) instead of cim/<Class>.json.
$script:CimClasses = @{}
function Register-FakeCimClass([string]$Class, [scriptblock]$Get) { $script:CimClasses[$Class] = $Get }

# WQL condition (as in -Filter or WHERE) to a predicate over one instance: comparisons
# (= <> >, LIKE, IS NOT NULL) joined by AND, the operators the programs' queries use.
function ConvertFrom-FakeWql([string]$Where) {
    $s = @{ T = @([regex]::Matches($Where, "'(?:[^']|'')*'|<>|[=<>]|[^\s=<>']+") | ForEach-Object Value); I = 0 }
    $p = Read-FakeWqlAnd $s
    if ($s.I -ne $s.T.Count) { throw "Invalid query: $Where" }
    $p
}
function Read-FakeWqlAnd($s) {
    $l = Read-FakeWqlCompare $s
    while ($s.T[$s.I] -eq 'AND') { $s.I++; $a = $l; $b = Read-FakeWqlCompare $s; $l = { param($o) (& $a $o) -and (& $b $o) }.GetNewClosure() }
    $l
}
function Read-FakeWqlCompare($s) {
    $prop = $s.T[$s.I++]; $op = $s.T[$s.I++]
    if ($prop -notmatch '^\w+$') { throw 'Invalid query' }
    if ($op -eq 'IS') {
        if ($s.T[$s.I++] -ne 'NOT' -or $s.T[$s.I++] -ne 'NULL') { throw 'Invalid query' }
        return { param($o) $null -ne $o.$prop }.GetNewClosure()
    }
    $v = $s.T[$s.I++]
    $v = if ($v -match "^'(.*)'$") { $Matches[1] -replace "''", "'" } elseif ($v -eq 'TRUE') { $true } else { [double]$v }
    if ($op -eq 'LIKE') { $v = [WildcardPattern]::Escape($v).Replace('%', '*').Replace('_', '?'); $op = '-like' }
    else { $op = @{ '=' = '-eq'; '<>' = '-ne'; '>' = '-gt' }[$op] }
    if (-not $op) { throw 'Invalid query' }
    $test = [scriptblock]::Create("param(`$o, `$v) `$null -ne `$o.'$prop' -and `$o.'$prop' $op `$v")
    { param($o) & $test $o $v }.GetNewClosure()
}

# The instances of a class as CIM objects, filtered; errors as Windows gives them.
function Get-FakeCimInstances([string]$Class, [string]$Filter, [string]$Query) {
    if ($Query) {
        if ($Query -notmatch '^\s*SELECT\s+.+?\s+FROM\s+(\w+)(?:\s+WHERE\s+(.+?))?\s*$') { Write-Error "Invalid query: $Query" -Category InvalidArgument; return }
        $Class = $Matches[1]; $Filter = $Matches[2]
    }
    $file = Get-FakePCPath "cim/$Class.json"
    $gen = $script:CimClasses[$Class]
    if (-not $gen -and -not [IO.File]::Exists($file)) { Write-Error "Invalid class `"$Class`"" -Category MetadataError -ErrorId 'HRESULT 0x80041010'; return }
    if ($Class -in $script:AdminOnlyClasses -and -not (Test-FakeAdmin)) { Write-Error 'Access denied' -Category PermissionDenied -ErrorId 'HRESULT 0x80041003'; return }
    $test = if ($Filter) { ConvertFrom-FakeWql $Filter }
    foreach ($o in $(if ($gen) { & $gen } else { Get-FakeCim $Class })) {
        if ($test -and -not (& $test $o)) { continue }
        $o.PSObject.TypeNames.Insert(0, "FakeCim#$Class")
        $o | Add-Member -NotePropertyName CimClassName -NotePropertyValue $Class -Force
        foreach ($k in @($script:CimMethods.Keys) -like "$Class.*") {
            $m = $k.Substring($Class.Length + 1)
            $o | Add-Member -MemberType ScriptMethod -Name $m -Value ([scriptblock]::Create("Invoke-CimMethod -InputObject `$this -MethodName '$m' -Arguments `$args[0]")) -Force
        }
        $o
    }
}

function Get-CimInstance {
    [CmdletBinding(DefaultParameterSetName = 'Class')]
    param(
        [Parameter(ParameterSetName = 'Class', Mandatory, Position = 0)][string]$ClassName,
        [Parameter(ParameterSetName = 'Query', Mandatory)][string]$Query,
        [string]$Namespace, [string]$Filter, [string[]]$Property, [string[]]$ComputerName, [uint32]$OperationTimeoutSec, [switch]$Shallow)
    Get-FakeCimInstances $ClassName $Filter $Query
}

function Get-WmiObject {
    [CmdletBinding(DefaultParameterSetName = 'Class')]
    param(
        [Parameter(ParameterSetName = 'Class', Mandatory, Position = 0)][Alias('ClassName')][string]$Class,
        [Parameter(ParameterSetName = 'Query', Mandatory)][string]$Query,
        [string]$Namespace, [string]$Filter, [Parameter(Position = 1)][string[]]$Property, [string[]]$ComputerName)
    Get-FakeCimInstances $Class $Filter $Query
}

# Runs the method an area registered with Register-FakeCimMethod, on one instance or on the class.
function Invoke-CimMethod {
    [CmdletBinding()]
    param(
        [Parameter(ValueFromPipeline)]$InputObject, [string]$ClassName, [Parameter(Mandatory, Position = 0)][string]$MethodName,
        [System.Collections.IDictionary]$Arguments = @{}, [string]$Namespace)
    process {
        $cls = if ($InputObject) { $InputObject.CimClassName } else { $ClassName }
        $body = $script:CimMethods["$cls.$MethodName"]
        if (-not $body) { Write-Error "Method `"$MethodName`" not found on $cls" -Category MetadataError; return }
        & $body $InputObject $Arguments
    }
}
#endregion

#region registry provider over the Mono registry store
# Mono keeps each key as a lower-case folder with a values.xml: HKLM in $MONO_REGISTRY_PATH/LocalMachine,
# HKCU in $HOME/.mono/registry/CurrentUser. The one user's HKEY_USERS\<SID> is HKCU.
$script:HiveNames = @{ HKLM = 'HKEY_LOCAL_MACHINE'; HKCU = 'HKEY_CURRENT_USER'; HKU = 'HKEY_USERS'; HKCR = 'HKEY_CLASSES_ROOT' }
function Get-FakeRegRoot([string]$Hive, [ref]$Sub) {
    switch ($Hive) {
        'HKLM' { Join-Path $env:MONO_REGISTRY_PATH 'LocalMachine' }
        'HKCR' { Join-Path $env:MONO_REGISTRY_PATH 'ClassesRoot' }
        'HKCU' { Join-Path $env:HOME '.mono/registry/CurrentUser' }
        'HKU' {
            if ($Sub.Value -match '^S-1-5-21-[^\\]+\\?(.*)$') { $Sub.Value = $Matches[1]; Join-Path $env:HOME '.mono/registry/CurrentUser' }
            else { Join-Path $env:MONO_REGISTRY_PATH 'Users' }
        }
    }
}

# A registry path in any of its PowerShell forms to {Hive, Sub}; $null for other paths.
function ConvertFrom-FakeRegPath([string]$Path) {
    if ($Path -match '^(?:Microsoft\.PowerShell\.Core\\)?Registry::(HKEY_[A-Z_]+|HK[A-Z]+)(?:\\+(.*))?$' -or $Path -match '^(HKLM|HKCU|HKU|HKCR):[\\/]*(.*)$') {
        $h = $Matches[1].ToUpperInvariant()
        foreach ($k in $script:HiveNames.Keys) { if ($script:HiveNames[$k] -eq $h) { $h = $k } }
        [pscustomobject]@{ Hive = $h; Sub = ([string]$Matches[2]).Replace('/', '\').Trim('\') }
    }
}

# The existing keys a path names (wildcards expand unless Literal), each with its folder and names.
function Resolve-FakeRegKey([string]$Path, [switch]$Literal, [switch]$Any) {
    $p = ConvertFrom-FakeRegPath $Path
    $sub = $p.Sub
    $root = Get-FakeRegRoot $p.Hive ([ref]$sub)
    $found = @(@{ D = $root; N = '' })
    foreach ($seg in ($sub -split '\\' | Where-Object { $_ })) {
        $found = @(foreach ($f in $found) {
            $names = if (-not $Literal -and [WildcardPattern]::ContainsWildcardCharacters($seg)) { Get-FakeSubKeyNames $f.D | Where-Object { $_ -like $seg } } else { $seg }
            foreach ($n in $names) { @{ D = Join-Path $f.D $n.ToLowerInvariant(); N = ($f.N + '\' + $n).TrimStart('\') } }
        })
    }
    foreach ($f in $found) {
        if ($Any -or [IO.Directory]::Exists($f.D)) {
            $name = $script:HiveNames[$p.Hive] + ($(if ($f.N) { '\' + $f.N }))
            [pscustomobject]@{ Dir = $f.D; Name = $name; PSPath = 'Microsoft.PowerShell.Core\Registry::' + $name; ChildName = ($name -split '\\')[-1] }
        }
    }
}
function Get-FakeSubKeyNames([string]$Dir) {
    if ([IO.Directory]::Exists($Dir)) { [IO.Directory]::GetDirectories($Dir) | ForEach-Object { [IO.Path]::GetFileName($_) } | Sort-Object }
}

# values.xml <-> ordered table name => @{ Kind; Value } (Kind as RegistryValueKind names).
$script:MonoKinds = @{ 'string' = 'String'; 'expand' = 'ExpandString'; 'int' = 'DWord'; 'qword' = 'QWord'; 'bytearray' = 'Binary'; 'string-array' = 'MultiString' }
function Read-FakeRegValues([string]$Dir) {
    $t = [ordered]@{}
    $f = Join-Path $Dir 'values.xml'
    if (-not [IO.File]::Exists($f)) { return $t }
    foreach ($v in ([xml][IO.File]::ReadAllText($f)).SelectNodes('/values/value')) {
        $kind = $script:MonoKinds[$v.GetAttribute('type')]
        $val = switch ($kind) {
            'DWord' { [int]$v.InnerText } 'QWord' { [long]$v.InnerText }
            'Binary' { , [Convert]::FromBase64String($v.InnerText) }
            'MultiString' { , [string[]]@($v.SelectNodes('string') | ForEach-Object InnerText) }
            default { $v.InnerText }
        }
        $t[$v.GetAttribute('name')] = @{ Kind = $kind; Value = $val }
    }
    $t
}
function Save-FakeRegValues([string]$Dir, $Table) {
    $esc = { param($s) [Security.SecurityElement]::Escape([string]$s) }
    $sb = [Text.StringBuilder]::new("<values>`n")
    foreach ($n in $Table.Keys) {
        $e = $Table[$n]; $type = ($script:MonoKinds.GetEnumerator() | Where-Object Value -eq $e.Kind).Key
        $body = switch ($e.Kind) {
            'Binary' { [Convert]::ToBase64String([byte[]]$e.Value) }
            'MultiString' { "`n" + (($e.Value | ForEach-Object { '<string>' + (& $esc $_) + '</string>' }) -join "`n") + "`n" }
            default { & $esc $e.Value }
        }
        [void]$sb.Append("<value name=`"$(& $esc $n)`"`ntype=`"$type`">$body</value>`n")
    }
    [void]$sb.Append("</values>`n")
    [IO.File]::WriteAllText((Join-Path $Dir 'values.xml'), $sb.ToString())
}
# A value as the registry stores it: the kind given, the kind it has, or one that fits the .NET type.
function ConvertTo-FakeRegValue($Value, [string]$Kind, $Old) {
    if (-not $Kind -and $Old) { $Kind = $Old.Kind }
    if (-not $Kind) {
        $Kind = if ($Value -is [int]) { 'DWord' } elseif ($Value -is [long]) { 'QWord' } elseif ($Value -is [byte[]]) { 'Binary' } elseif ($Value -is [array]) { 'MultiString' } else { 'String' }
    }
    if ($Kind -notin $script:MonoKinds.Values) { $Kind = 'String' }
    $v = switch ($Kind) {
        'DWord' { $n = [long]$Value; if ($n -gt [int]::MaxValue) { $n -= 4294967296 }; [int]$n }
        'QWord' { [long]$Value } 'Binary' { , [byte[]]$Value } 'MultiString' { , [string[]]@($Value) }
        default { [string]$Value }
    }
    @{ Kind = $Kind; Value = $v }
}

# What Get-ItemProperty gives: the values (-Name picks some) plus the PS* path properties.
function New-FakeRegPropertyObject($Key, $Values, [string[]]$Name) {
    $o = [ordered]@{}
    foreach ($n in $Values.Keys) {
        if ($Name -and -not ($Name | Where-Object { $n -like $_ })) { continue }
        $v = $Values[$n]
        $o[$(if ($n -eq '') { '(default)' } else { $n })] = if ($v.Kind -eq 'ExpandString') { [Environment]::ExpandEnvironmentVariables($v.Value) } else { , $v.Value }
    }
    if ($o.Count -eq 0) { return }
    $o.PSPath = $Key.PSPath; $o.PSParentPath = $Key.PSPath.Substring(0, $Key.PSPath.LastIndexOf('\')); $o.PSChildName = $Key.ChildName
    [pscustomobject]$o
}
# What Get-Item / Get-ChildItem give for a key (RegistryKey-like).
function New-FakeRegKeyObject($Key) {
    $vals = Read-FakeRegValues $Key.Dir
    $o = [pscustomobject]@{
        Name = $Key.Name; PSChildName = $Key.ChildName; PSPath = $Key.PSPath; PSParentPath = $Key.PSPath.Substring(0, $Key.PSPath.LastIndexOf('\'))
        Property = [string[]]@($vals.Keys); ValueCount = $vals.Count; SubKeyCount = @(Get-FakeSubKeyNames $Key.Dir).Count; PSIsContainer = $true
    }
    $o.PSObject.TypeNames.Insert(0, 'Microsoft.Win32.RegistryKey')
    $o | Add-Member -MemberType ScriptMethod GetValue { param($n) $v = (Read-FakeRegValues $this.__Dir)[[string]$n]; if ($v) { $v.Value } }
    $o | Add-Member -MemberType ScriptMethod GetValueNames { [string[]]@((Read-FakeRegValues $this.__Dir).Keys) }
    $o | Add-Member -MemberType ScriptMethod GetSubKeyNames { [string[]]@(Get-FakeSubKeyNames $this.__Dir) }
    $o | Add-Member -NotePropertyName __Dir -NotePropertyValue $Key.Dir
    $o
}

$script:NotFound = "Cannot find path '{0}' because it does not exist."
$script:NoProperty = 'Property {0} does not exist at path {1}.'

# One handler per cmdlet for registry paths: param($Paths, $Literal, $B) with $B the bound parameters.
$script:RegHandlers = @{
    'Get-ItemProperty' = {
        param($Paths, $Literal, $B)
        foreach ($p in $Paths) {
            $keys = @(Resolve-FakeRegKey $p -Literal:$Literal)
            if (-not $keys) { Write-Error ($script:NotFound -f $p) -Category ObjectNotFound; continue }
            foreach ($k in $keys) {
                $vals = Read-FakeRegValues $k.Dir
                foreach ($n in $B.Name) { if (-not [WildcardPattern]::ContainsWildcardCharacters($n) -and -not $vals.Contains($n)) { Write-Error ($script:NoProperty -f $n, $p) -Category InvalidArgument } }
                New-FakeRegPropertyObject $k $vals $B.Name
            }
        }
    }
    'Set-ItemProperty' = {
        param($Paths, $Literal, $B)
        foreach ($p in $Paths) {
            $keys = @(Resolve-FakeRegKey $p -Literal:$Literal)
            if (-not $keys) { Write-Error ($script:NotFound -f $p) -Category ObjectNotFound; continue }
            foreach ($k in $keys) {
                $vals = Read-FakeRegValues $k.Dir
                $vals[$B.Name] = ConvertTo-FakeRegValue $B.Value $B.Type $vals[$B.Name]
                Save-FakeRegValues $k.Dir $vals
                if ($B.PassThru) { New-FakeRegPropertyObject $k $vals $B.Name }
            }
        }
    }
    'New-ItemProperty' = {
        param($Paths, $Literal, $B)
        foreach ($p in $Paths) {
            $keys = @(Resolve-FakeRegKey $p -Literal:$Literal)
            if (-not $keys) { Write-Error ($script:NotFound -f $p) -Category ObjectNotFound; continue }
            foreach ($k in $keys) {
                $vals = Read-FakeRegValues $k.Dir
                if ($vals.Contains($B.Name) -and -not $B.Force) { Write-Error 'The property already exists.' -Category ResourceExists -TargetObject $B.Name; continue }
                $vals[$B.Name] = ConvertTo-FakeRegValue $B.Value $B.PropertyType $null
                Save-FakeRegValues $k.Dir $vals
                New-FakeRegPropertyObject $k $vals $B.Name
            }
        }
    }
    'Remove-ItemProperty' = {
        param($Paths, $Literal, $B)
        foreach ($p in $Paths) {
            $keys = @(Resolve-FakeRegKey $p -Literal:$Literal)
            if (-not $keys) { Write-Error ($script:NotFound -f $p) -Category ObjectNotFound; continue }
            foreach ($k in $keys) {
                $vals = Read-FakeRegValues $k.Dir
                foreach ($n in $B.Name) { if ($vals.Contains($n)) { $vals.Remove($n) } else { Write-Error ($script:NoProperty -f $n, $p) -Category InvalidArgument } }
                Save-FakeRegValues $k.Dir $vals
            }
        }
    }
    'Test-Path' = {
        param($Paths, $Literal, $B)
        foreach ($p in $Paths) { [bool](Resolve-FakeRegKey $p -Literal:$Literal) -and $B.PathType -ne 'Leaf' }
    }
    'Get-Item' = {
        param($Paths, $Literal, $B)
        foreach ($p in $Paths) {
            $keys = @(Resolve-FakeRegKey $p -Literal:$Literal)
            if (-not $keys) { Write-Error ($script:NotFound -f $p) -Category ObjectNotFound }
            foreach ($k in $keys) { New-FakeRegKeyObject $k }
        }
    }
    'Get-ChildItem' = {
        param($Paths, $Literal, $B)
        $walk = {
            param($k)
            foreach ($d in Get-FakeSubKeyNames $k.Dir) {
                $c = [pscustomobject]@{ Dir = (Join-Path $k.Dir $d); Name = $k.Name + '\' + $d; PSPath = $k.PSPath + '\' + $d; ChildName = $d }
                if ($B.Name) { $c.ChildName } else { New-FakeRegKeyObject $c }
                if ($B.Recurse) { & $walk $c }
            }
        }
        foreach ($p in $Paths) {
            $keys = @(Resolve-FakeRegKey $p -Literal:$Literal)
            if (-not $keys) { Write-Error ($script:NotFound -f $p) -Category ObjectNotFound }
            foreach ($k in $keys) { & $walk $k }
        }
    }
    'New-Item' = {
        param($Paths, $Literal, $B)
        foreach ($p in $Paths) {
            if ($B.Name) { $p = $p.TrimEnd('\') + '\' + $B.Name }
            $k = Resolve-FakeRegKey $p -Literal -Any
            $parent = [IO.Path]::GetDirectoryName($k.Dir)
            if ([IO.Directory]::Exists($k.Dir)) {
                if (-not $B.Force) { Write-Error 'A key at this path already exists.' -Category ResourceExists -TargetObject $p; continue }
                # As on Windows, -Force re-creates an existing key without subkeys, so its values go.
                if (-not (Get-FakeSubKeyNames $k.Dir)) { [IO.File]::Delete((Join-Path $k.Dir 'values.xml')) }
            } elseif (-not $B.Force -and -not [IO.Directory]::Exists($parent)) { Write-Error ($script:NotFound -f (Split-Path $p)) -Category ObjectNotFound; continue }
            $null = [IO.Directory]::CreateDirectory($k.Dir)
            if ($null -ne $B.Value) { Save-FakeRegValues $k.Dir @{ '' = (ConvertTo-FakeRegValue $B.Value 'String' $null) } }
            New-FakeRegKeyObject $k
        }
    }
    'Remove-Item' = {
        param($Paths, $Literal, $B)
        foreach ($p in $Paths) {
            $keys = @(Resolve-FakeRegKey $p -Literal:$Literal)
            if (-not $keys) { Write-Error ($script:NotFound -f $p) -Category ObjectNotFound }
            foreach ($k in $keys) {
                if (-not $B.Recurse -and (Get-FakeSubKeyNames $k.Dir)) { Write-Error "The key $($k.Name) has subkeys; use -Recurse." -Category InvalidOperation; continue }
                [IO.Directory]::Delete($k.Dir, $true)
            }
        }
    }
}

# The registry paths among the bound -Path/-LiteralPath values, or $null when they are not registry paths.
function Get-FakeRegArgs($Bound) {
    foreach ($n in 'LiteralPath', 'Path') {
        $v = @($Bound[$n])
        if ($Bound.ContainsKey($n) -and ($v | Where-Object { ConvertFrom-FakeRegPath $_ })) { return @{ Paths = [string[]]$v; Literal = $n -eq 'LiteralPath' } }
    }
}

# Each item cmdlet becomes a proxy with the cmdlet's own parameters: registry paths go to the
# handler above, every other path to the real cmdlet. Like a real cmdlet it follows the caller's
# $ErrorActionPreference (a module function otherwise sees only the module's own).
foreach ($cmd in $script:RegHandlers.Keys) {
    $meta = [System.Management.Automation.CommandMetadata]::new((Get-Command "Microsoft.PowerShell.Management\$cmd" -CommandType Cmdlet))
    $dyn = [System.Management.Automation.ProxyCommand]::GetDynamicParam($meta) -replace '(?s)catch \{\s*throw\s*\}', 'catch { }'
    # Set-ItemProperty -Type is the registry provider's dynamic parameter.
    if ($cmd -eq 'Set-ItemProperty') {
        $dyn = "if (Get-FakeRegArgs `$PSBoundParameters) { `$d = [Management.Automation.RuntimeDefinedParameterDictionary]::new(); `$d.Add('Type', [Management.Automation.RuntimeDefinedParameter]::new('Type', [string], [Collections.ObjectModel.Collection[Attribute]]@([Parameter]::new()))); return `$d }`n" + $dyn
    }
    $body = [System.Management.Automation.ProxyCommand]::GetCmdletBindingAttribute($meta) + "`nparam(" + [System.Management.Automation.ProxyCommand]::GetParamBlock($meta) + ")`n" + @"
dynamicparam {
$dyn
}
begin {
    if (-not `$PSBoundParameters.ContainsKey('ErrorAction')) { `$ErrorActionPreference = `$PSCmdlet.SessionState.PSVariable.GetValue('ErrorActionPreference') }
    `$fixed = @{} + `$PSBoundParameters; `$sp = `$null
}
process {
    `$reg = Get-FakeRegArgs `$PSBoundParameters
    if (`$reg) { & `$script:RegHandlers['$cmd'] `$reg.Paths `$reg.Literal `$PSBoundParameters; return }
    if (-not `$sp) {
        `$real = `$ExecutionContext.InvokeCommand.GetCommand('Microsoft.PowerShell.Management\$cmd', 'Cmdlet')
        `$sp = { & `$real @fixed }.GetSteppablePipeline(`$MyInvocation.CommandOrigin); `$sp.Begin(`$PSCmdlet)
    }
    `$sp.Process(`$_)
}
end { if (`$sp) { `$sp.End() } }
"@
    . ([scriptblock]::Create("function $cmd {`n$body`n}"))
}
#endregion

# The areas' cmdlets and helpers.
foreach ($f in Get-ChildItem -LiteralPath $PSScriptRoot -Filter '*.ps1' | Sort-Object Name) { . $f.FullName }

Export-ModuleMember -Function *
