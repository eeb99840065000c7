# INK: closes the one process that holds INK's stream ports or the game capture (Windows PowerShell 5.1, elevated;
# started by PortableRuntime.ResolveStreamConflict and ResolveCaptureConflict once the user agreed).
# Only the process with this id, this UTC start time and this executable path is closed; exit 0 once it has
# exited, 1 otherwise. -CaptureConflict (OBS): asks the program to close its window, so it ends its recording.
param([int]$ProcessId, [long]$StartTicks, [string]$ExpectedPath, [switch]$CaptureConflict)
$ErrorActionPreference = 'Stop'
try {
    $process = Get-Process -Id $ProcessId -ErrorAction SilentlyContinue
    if ($null -eq $process) { exit 0 }
    if ($process.StartTime.ToUniversalTime().Ticks -ne $StartTicks) { exit 1 }
    $path = (Get-CimInstance Win32_Process -Filter ('ProcessId=' + $ProcessId)).ExecutablePath
    if ([string]::IsNullOrEmpty($path) -or -not [string]::Equals($path, $ExpectedPath, [StringComparison]::OrdinalIgnoreCase)) { exit 1 }
    if ($CaptureConflict) { $null = $process.CloseMainWindow() } else { $process.Kill() }
    if (-not $process.WaitForExit(20000)) { exit 1 }
    exit 0
} catch {
    exit 1
}
