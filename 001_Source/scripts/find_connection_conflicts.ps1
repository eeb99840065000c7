# INK: finds what listens on INK's stream ports (Windows PowerShell 5.1, not elevated; read by
# PortableRuntime.ResolveStreamConflict within 15 s).
# Scan: prints a JSON array of the process ids listening on those ports and exits 0.
# -Verify: exits 0 when no process outside this INK folder listens on them, 1 (nothing on stderr) while one
# does or its location cannot be read.
# Errors go to stderr with their exception type and FullyQualifiedErrorId (read by PortScanFailure), exit 2.
param([switch]$Verify)
$ErrorActionPreference = 'Stop'
trap {
    [Console]::Error.WriteLine($_.Exception.GetType().FullName + ': ' + $_.Exception.Message)
    [Console]::Error.WriteLine('FullyQualifiedErrorId : ' + $_.FullyQualifiedErrorId)
    exit 2
}
$tcpPorts = 47984, 47989, 47990, 48010
$udpPorts = 47998, 47999, 48000, 48002, 48010
$owners = @(Get-NetTCPConnection -State Listen | Where-Object { $tcpPorts -contains $_.LocalPort } | ForEach-Object { [int]$_.OwningProcess })
$owners += @(Get-NetUDPEndpoint | Where-Object { $udpPorts -contains $_.LocalPort } | ForEach-Object { [int]$_.OwningProcess })
$owners = @($owners | Sort-Object -Unique)
if (-not $Verify) {
    [Console]::Out.Write((ConvertTo-Json -InputObject $owners -Compress))
    exit 0
}
$inside = (Split-Path -Parent $PSScriptRoot).TrimEnd('\') + '\'
foreach ($id in $owners) {
    $process = Get-CimInstance Win32_Process -Filter ('ProcessId=' + $id)
    if ($null -eq $process) { continue }
    $path = $process.ExecutablePath
    if ([string]::IsNullOrEmpty($path) -or -not $path.StartsWith($inside, [StringComparison]::OrdinalIgnoreCase)) { exit 1 }
}
exit 0
