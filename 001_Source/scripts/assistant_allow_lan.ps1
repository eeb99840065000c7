# INK: lets the phone reach this INK folder over the local network (Windows PowerShell 5.1, elevated).
# Creates the three inbound allow rules that PortableRuntime.CheckLan verifies: the stream service and the
# pose bridge of the INK folder above scripts\, every profile, remote addresses LocalSubnet only.
# -Automatic: started by the connection flow, which reports the result itself; without it the result is shown here.
# On failure: exit 1 and state\lan-setup-error.json with "message" (read by ReadNetworkSetupError).
param([switch]$Automatic)
$ErrorActionPreference = 'Stop'
$root = Split-Path -Parent $PSScriptRoot
$errorFile = Join-Path $root 'state\lan-setup-error.json'
Add-Type -AssemblyName System.Windows.Forms
try {
    $stream = Join-Path $root 'stream\sunshine.exe'
    $bridge = Join-Path $root 'bridge\INKBridge.exe'
    $wanted = @(
        @{ Name = 'INK-USB-Test-LAN-Stream-TCP'; Protocol = 6; Ports = '47984,47989,48010'; Program = $stream },
        @{ Name = 'INK-USB-Test-LAN-Stream-UDP'; Protocol = 17; Ports = '47998,47999,48000,48002,48010,5353'; Program = $stream },
        @{ Name = 'INK-USB-Test-LAN-Pose-UDP'; Protocol = 17; Ports = '9000'; Program = $bridge })
    $policy = New-Object -ComObject HNetCfg.FwPolicy2
    foreach ($item in $wanted) {
        # One rule of each name: an earlier rule of that name is replaced, not added to.
        while ($true) { try { $null = $policy.Rules.Item($item.Name) } catch { break }; $policy.Rules.Remove($item.Name) }
        $rule = New-Object -ComObject HNetCfg.FWRule
        $rule.Name = $item.Name
        $rule.Grouping = 'INK'
        $rule.Direction = 1
        $rule.Action = 1
        $rule.Protocol = $item.Protocol
        $rule.LocalPorts = $item.Ports
        $rule.ApplicationName = $item.Program
        $rule.RemoteAddresses = 'LocalSubnet'
        $rule.Profiles = 0x7FFFFFFF
        $rule.Enabled = $true
        $policy.Rules.Add($rule)
    }
    if (Test-Path -LiteralPath $errorFile) { Remove-Item -LiteralPath $errorFile -Force }
    if (-not $Automatic) { [System.Windows.Forms.MessageBox]::Show('INK 局域网规则已准备好。现在可以回到助手开始连接。', 'INK 电脑助手') | Out-Null }
    exit 0
} catch {
    $message = 'Windows 未能创建 INK 局域网规则：' + $_.Exception.Message
    try {
        New-Item -ItemType Directory -Force -Path (Split-Path -Parent $errorFile) | Out-Null
        [IO.File]::WriteAllText($errorFile, (ConvertTo-Json @{ message = $message; utc = [DateTime]::UtcNow.ToString('o') }), (New-Object Text.UTF8Encoding $false))
    } catch { }
    if (-not $Automatic) { [System.Windows.Forms.MessageBox]::Show($message, 'INK 电脑助手') | Out-Null }
    exit 1
}
