# Makes sure the launcher's run folder exists and the NetSphere collector is installed.
$ErrorActionPreference = "Stop"
New-Item -ItemType Directory -Force -Path (Join-Path $env:NETSPHERE_RUNTIME_ROOT "run") | Out-Null
$collector = Get-Command netsphere-collector -CommandType Application -ErrorAction SilentlyContinue |
    Select-Object -First 1
if (-not $collector) {
    throw "The NetSphere collector is not installed: netsphere-collector is not on PATH."
}
Write-Output "NetSphere collector found: $($collector.Source)"
