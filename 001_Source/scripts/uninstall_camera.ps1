# INK: the camera-module part of the uninstall (Windows PowerShell 5.1; run by Maintenance.CameraPlan and Uninstall).
# -Inspect -Report <plan> (not elevated): lists, in every game folder that state\camera-install.json records, the
#   dxgi.dll / version.dll that carry this release's module hashes ("remove-ink") and the other files of those names
#   ("preserve-unknown"), plus warnings, as the plan JSON that CameraPlan shows the user.
# -CleanupNetwork -Plan <plan> -PlanHash <sha256> -Report <result> (elevated): only for the plan the user saw (its
#   SHA256), removes the "remove-ink" files that still carry INK's hashes, then INK's firewall rules (remove_ink_lan.ps1).
# On failure: exit 1 and "message" in the report.
param([switch]$Inspect, [string]$Report, [switch]$CleanupNetwork, [string]$Plan, [string]$PlanHash)
$ErrorActionPreference = 'Stop'
$root = Split-Path -Parent $PSScriptRoot
$hashes = @{ 'dxgi.dll' = 'AF194DF35A92BE8A58D5E78EC6629242808154E9C63F92C35E49CBDE1940D3E6'; 'version.dll' = '198360935AF20B443AF07FCD66779E49726BC3F48621830EBDD2327CA22A15E4' }
function Get-Sha256($path) { (Get-FileHash -LiteralPath $path -Algorithm SHA256).Hash }
function Write-Report($value) { [IO.File]::WriteAllText($Report, (ConvertTo-Json $value -Depth 4), (New-Object Text.UTF8Encoding $false)) }
$removed = @()
try {
    if ($Inspect) {
        $items = @()
        $warnings = @()
        $record = Join-Path $root 'state\camera-install.json'
        $folders = @()
        if (Test-Path -LiteralPath $record -PathType Leaf) {
            $value = Get-Content -LiteralPath $record -Raw -Encoding UTF8 | ConvertFrom-Json
            $folders = @(@($value.folders) + @($value.game | Where-Object { $_ } | Split-Path -Parent) | Where-Object { $_ } | Sort-Object -Unique)
        } else { $warnings += '没有游戏接入记录；如曾手动复制过 INK 模块，请自行核对游戏目录中的 dxgi.dll。' }
        foreach ($folder in $folders) {
            if (-not (Test-Path -LiteralPath $folder -PathType Container)) { $warnings += '游戏目录已不在原位置，未检查：' + $folder; continue }
            foreach ($name in 'dxgi.dll', 'version.dll') {
                $path = Join-Path $folder $name
                if (-not (Test-Path -LiteralPath $path -PathType Leaf)) { continue }
                $action = 'preserve-unknown'
                if ((Get-Sha256 $path) -eq $hashes[$name]) { $action = 'remove-ink' }
                $items += [ordered]@{ Action = $action; Path = $path }
            }
        }
        Write-Report ([ordered]@{ items = $items; warnings = $warnings })
        exit 0
    }
    if (-not $CleanupNetwork) { throw '没有指定卸载步骤。' }
    if ((Get-Sha256 $Plan) -ne $PlanHash) { throw '卸载清单在确认后发生了变化，未删除任何文件。请重新运行卸载。' }
    foreach ($item in @((Get-Content -LiteralPath $Plan -Raw -Encoding UTF8 | ConvertFrom-Json).items)) {
        if ($item.Action -ne 'remove-ink' -or -not (Test-Path -LiteralPath $item.Path -PathType Leaf)) { continue }
        if ((Get-Sha256 $item.Path) -ne $hashes[(Split-Path -Leaf $item.Path)]) { throw ('文件在确认后发生了变化，未删除：' + $item.Path) }
        Remove-Item -LiteralPath $item.Path -Force
        $removed += $item.Path
    }
    & (Join-Path $PSScriptRoot 'remove_ink_lan.ps1') -InstallRoot $root
    if ($LASTEXITCODE -ne 0) { throw 'INK 网络规则清理未完成，请完成管理员授权后重试。' }
    Write-Report ([ordered]@{ status = 'removed'; removed = $removed })
    exit 0
} catch {
    try { Write-Report ([ordered]@{ status = 'failed'; message = $_.Exception.Message; removed = $removed; items = @(); warnings = @() }) } catch { }
    exit 1
}
