# INK: puts INK's camera module beside the chosen forzahorizon6.exe (Windows PowerShell 5.1, elevated, -STA;
# started by PortableRuntime.SetupGame, SetupSteamGame and SetupXboxGame).
# -PickGame: the user picks forzahorizon6.exe here; -SteamLibrary -GameExe: the Steam copy chosen in game setup;
# -Xbox -PackageFullName -ExpectedStoreExe: the store copy chosen there.
# The module files come from hook\ in the INK folder and must carry this release's hashes: dxgi.dll (checked by
# PortableRuntime.ValidateGame) and, for Steam copies, the rear-camera version.dll. A different dxgi.dll is replaced
# only when the user agrees; a ReShade dxgi.dll or another version.dll is kept and the setup stops.
# The result goes to state\camera-install.json (the chosen game, every folder given the module, code, message),
# printed by the connection report and read by the game step and the uninstall; exit 0 installed, 1 not.
param([switch]$PickGame, [string]$SteamLibrary, [string]$GameExe, [switch]$Xbox, [string]$PackageFullName, [string]$ExpectedStoreExe)
$ErrorActionPreference = 'Stop'
Add-Type -AssemblyName System.Windows.Forms
$root = Split-Path -Parent $PSScriptRoot
$record = Join-Path $root 'state\camera-install.json'
$hashes = @{ 'dxgi.dll' = 'AF194DF35A92BE8A58D5E78EC6629242808154E9C63F92C35E49CBDE1940D3E6'; 'version.dll' = '198360935AF20B443AF07FCD66779E49726BC3F48621830EBDD2327CA22A15E4' }
$channel = if ($Xbox) { 'xbox' } elseif ($SteamLibrary) { 'steam' } else { 'manual' }
$game = $null
$installed = @()
$folders = @()
try { $folders = @((Get-Content -LiteralPath $record -Raw -Encoding UTF8 | ConvertFrom-Json).folders | Where-Object { $_ }) } catch { }
function Stop-Setup($code, $message) { throw ('[' + $code + '] ' + $message) }
function Get-Sha256($path) { (Get-FileHash -LiteralPath $path -Algorithm SHA256).Hash }
function Save-Record($status, $code, $message) {
    New-Item -ItemType Directory -Force -Path (Split-Path -Parent $record) | Out-Null
    $value = [ordered]@{ schema = 1; utc = [DateTime]::UtcNow.ToString('o'); channel = $channel; game = $game; status = $status; code = $code; message = $message; modules = $installed; folders = $folders }
    [IO.File]::WriteAllText($record, (ConvertTo-Json $value -Depth 4), (New-Object Text.UTF8Encoding $false))
}
try {
    if ($Xbox) {
        $package = @(Get-AppxPackage -AllUsers | Where-Object { $_.PackageFullName -eq $PackageFullName })
        if ($package.Count -eq 0 -or $PackageFullName -notlike 'Microsoft.ForteBaseGame_*_8wekyb3d8bbwe') { Stop-Setup 'STORE_DISCOVERY' ('Windows 中没有这份 FH6 商店游戏：' + $PackageFullName) }
        $location = ([string]$package[0].InstallLocation).TrimEnd('\')
        $folder = Split-Path -Parent $ExpectedStoreExe
        if ($folder -ne $location -and $folder -ne (Join-Path $location 'Content')) { Stop-Setup 'GAME_SELECTION_CHANGED' ('商店登记的游戏位置与所选不同：' + $location) }
        $game = $ExpectedStoreExe
    } elseif ($SteamLibrary) {
        if (-not $GameExe.StartsWith((Join-Path $SteamLibrary 'steamapps\common\'), [StringComparison]::OrdinalIgnoreCase)) { Stop-Setup 'GAME_SELECTION_CHANGED' ('所选游戏不在这个 Steam 游戏库中：' + $SteamLibrary) }
        $game = $GameExe
    } else {
        $dialog = New-Object System.Windows.Forms.OpenFileDialog
        $dialog.Title = '选择 FH6 游戏文件 forzahorizon6.exe'
        $dialog.Filter = 'FH6 (forzahorizon6.exe)|forzahorizon6.exe'
        if ($dialog.ShowDialog() -ne [System.Windows.Forms.DialogResult]::OK) { exit 1 }
        $game = $dialog.FileName
    }
    if ([IO.Path]::GetFileName($game) -ne 'forzahorizon6.exe' -or -not (Test-Path -LiteralPath $game -PathType Leaf)) { Stop-Setup 'GAME_PATH' ('没有找到所选的 forzahorizon6.exe：' + $game) }
    if (Get-Process -Name forzahorizon6 -ErrorAction SilentlyContinue) { Stop-Setup 'GAME_RUNNING' '请先正常退出 FH6，再安装摄影模块。INK 不会替你关闭游戏。' }
    $folder = Split-Path -Parent $game
    $modules = @('dxgi.dll')
    if ($channel -eq 'steam') { $modules += 'version.dll' }
    foreach ($name in $modules) {
        $source = Join-Path $root ('hook\' + $name)
        if (-not (Test-Path -LiteralPath $source -PathType Leaf)) { Stop-Setup 'MODULE_SOURCE' ('缺少文件：' + $source + '。INK 安装不完整，请重新运行完整安装包。') }
        if ((Get-Sha256 $source) -ne $hashes[$name]) { Stop-Setup 'MODULE_SOURCE' ('摄影模块校验失败：' + $source) }
    }
    foreach ($name in $modules) {
        $target = Join-Path $folder $name
        if (-not (Test-Path -LiteralPath $target -PathType Leaf) -or (Get-Sha256 $target) -eq $hashes[$name]) { continue }
        if ($name -eq 'version.dll') { Stop-Setup 'FAR_MODULE_CONFLICT' ('游戏目录已有其他 version.dll，未覆盖：' + $target) }
        if ((Get-Item -LiteralPath $target).VersionInfo.ProductName -match 'ReShade') { Stop-Setup 'MODULE_RESHADE_CONFLICT' ('ReShade 正在使用 dxgi.dll，未覆盖：' + $target) }
        $answer = [System.Windows.Forms.MessageBox]::Show("游戏目录已有一份与本版 INK 不匹配的 dxgi.dll：`n$target`n`n覆盖为 INK 配套模块？不保留旧 DLL 备份。", 'INK · 游戏接入', [System.Windows.Forms.MessageBoxButtons]::YesNo)
        if ($answer -ne [System.Windows.Forms.DialogResult]::Yes) { Stop-Setup 'MODULE_PLUGIN_CONFLICT' ('发现与本版 INK 不匹配的 dxgi.dll，未覆盖：' + $target) }
    }
    $folders = @($folders + $folder | Sort-Object -Unique)
    foreach ($name in $modules) {
        $target = Join-Path $folder $name
        Copy-Item -LiteralPath (Join-Path $root ('hook\' + $name)) -Destination $target -Force
        if ((Get-Sha256 $target) -ne $hashes[$name]) { Stop-Setup 'MODULE_MISMATCH' ('复制后的模块校验不一致：' + $target) }
        $installed += $target
    }
    Save-Record 'installed' $null 'FH6 摄影模块已安装。'
    if (-not $Xbox) { [System.Windows.Forms.MessageBox]::Show("FH6 摄影模块已安装：`n$folder", 'INK · 游戏接入') | Out-Null }
    exit 0
} catch {
    $message = $_.Exception.Message
    $code = 'GAME_SETUP_FAILED'
    if ($message -match '^\[([A-Z0-9_]+)\]') { $code = $Matches[1] }
    try { Save-Record 'failed' $code $message } catch { }
    [System.Windows.Forms.MessageBox]::Show($message, 'INK · 游戏接入未完成') | Out-Null
    exit 1
}
