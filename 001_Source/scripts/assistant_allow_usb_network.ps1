# INK: prepares the firewall for the iPhone's USB network (Windows PowerShell 5.1, elevated).
# Leaves what InkUsbConnection.RulesReady checks: the firewall on in every profile, the local-network rules
# (INK-USB-Test-LAN-*) disabled, and three inbound allow rules for the stream service and the pose bridge of the
# INK folder above scripts\, bound to this USB adapter, its local address and the phone's address only.
# Writes state\usb-network-setup.json (status, message); exit 1 on failure.
param([string]$AdapterId, [string]$LocalAddress, [string]$PhoneAddress)
$ErrorActionPreference = 'Stop'
$root = Split-Path -Parent $PSScriptRoot
$report = Join-Path $root 'state\usb-network-setup.json'
function Write-Report($status, $message) {
    New-Item -ItemType Directory -Force -Path (Split-Path -Parent $report) | Out-Null
    $value = @{ status = $status; message = $message; adapterId = $AdapterId; localIpv4 = $LocalAddress; phoneIpv4 = $PhoneAddress; utc = [DateTime]::UtcNow.ToString('o') }
    [IO.File]::WriteAllText($report, (ConvertTo-Json $value), (New-Object Text.UTF8Encoding $false))
}
try {
    $local = $null; $phone = $null; $guid = [Guid]::Empty
    if (-not [Guid]::TryParse($AdapterId, [ref]$guid)) { throw 'USB 网卡标识无效。' }
    if (-not [Net.IPAddress]::TryParse($LocalAddress, [ref]$local) -or $local.AddressFamily -ne 'InterNetwork') { throw '电脑 USB 地址无效。' }
    if (-not [Net.IPAddress]::TryParse($PhoneAddress, [ref]$phone) -or $phone.AddressFamily -ne 'InterNetwork') { throw '手机 USB 地址无效。' }
    $adapter = @(Get-NetAdapter -IncludeHidden | Where-Object { [Guid]$_.InterfaceGuid -eq $guid })
    if ($adapter.Count -ne 1) { throw '没有找到这块苹果 USB 网卡，请保持手机连接后重试。' }
    $policy = New-Object -ComObject HNetCfg.FwPolicy2
    foreach ($kind in 1, 2, 4) {
        if (-not $policy.FirewallEnabled($kind)) { throw 'Windows 防火墙没有在所有网络类型中开启；USB 规则只在防火墙开启时才能限制到手机地址。请开启防火墙后重试。' }
    }
    # The local-network rules would let other devices reach the stream while USB is in use.
    foreach ($rule in @($policy.Rules)) { if ($rule.Name -like 'INK-USB-Test-LAN-*' -and $rule.Enabled) { $rule.Enabled = $false } }
    $stream = Join-Path $root 'stream\sunshine.exe'
    $wanted = @(
        @{ Name = 'INK-USB-Network-Stream-TCP'; Protocol = 6; Ports = '47984,47989,48010'; Program = $stream },
        @{ Name = 'INK-USB-Network-Stream-UDP'; Protocol = 17; Ports = '47998,47999,48000,48002,48010'; Program = $stream },
        @{ Name = 'INK-USB-Network-Pose-UDP'; Protocol = 17; Ports = '9000'; Program = (Join-Path $root 'bridge\INKBridge.exe') })
    foreach ($item in $wanted) {
        while ($true) { try { $null = $policy.Rules.Item($item.Name) } catch { break }; $policy.Rules.Remove($item.Name) }
        $rule = New-Object -ComObject HNetCfg.FWRule
        $rule.Name = $item.Name
        $rule.Grouping = 'INK'
        $rule.Direction = 1
        $rule.Action = 1
        $rule.Protocol = $item.Protocol
        $rule.LocalPorts = $item.Ports
        $rule.ApplicationName = $item.Program
        $rule.LocalAddresses = $local.ToString()
        $rule.RemoteAddresses = $phone.ToString()
        $rule.Interfaces = [object[]]@($adapter[0].Name)
        $rule.Profiles = 0x7FFFFFFF
        $rule.Enabled = $true
        $policy.Rules.Add($rule)
    }
    Write-Report 'ready' 'USB 网络规则已准备好。'
    exit 0
} catch {
    try { Write-Report 'failed' ('USB 网络规则未准备完成：' + $_.Exception.Message) } catch { }
    exit 1
}
