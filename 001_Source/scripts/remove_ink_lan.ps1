# INK: removes the firewall rules INK made for this INK folder (Windows PowerShell 5.1, elevated; run by
# Maintenance.RemoveLanRules and by uninstall_camera.ps1 -CleanupNetwork). The local-network rules
# (INK-USB-Test-LAN-*) and the USB rules (INK-USB-Network-*) whose program lies in -InstallRoot are removed;
# exit 0 when none is left, 1 otherwise.
param([string]$InstallRoot)
$ErrorActionPreference = 'Stop'
try {
    $inside = $InstallRoot.TrimEnd('\') + '\'
    $policy = New-Object -ComObject HNetCfg.FwPolicy2
    $ours = { ($_.Name -like 'INK-USB-Test-LAN-*' -or $_.Name -like 'INK-USB-Network-*') -and ([string]$_.ApplicationName).StartsWith($inside, [StringComparison]::OrdinalIgnoreCase) }
    foreach ($rule in @($policy.Rules | Where-Object $ours)) { $policy.Rules.Remove($rule.Name) }
    if (@($policy.Rules | Where-Object $ours).Count -gt 0) { exit 1 }
    exit 0
} catch {
    exit 1
}
