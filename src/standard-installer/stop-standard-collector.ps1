# Stops the NetSphere collector that start-standard-collector.ps1 started.
$ErrorActionPreference = "Stop"
$pidFile = Join-Path $env:NETSPHERE_RUNTIME_ROOT "run/collector.pid"
$collector = $null
if (Test-Path $pidFile) {
    $collector = Get-Process -Id ([int](Get-Content $pidFile -Raw)) -ErrorAction SilentlyContinue
}
if ($collector) {
    Stop-Process -Id $collector.Id -Force
    $collector.WaitForExit()
    Write-Output "NetSphere stopped (PID $($collector.Id))."
} else {
    Write-Output "NetSphere is not running."
}
Remove-Item $pidFile -ErrorAction Ignore
