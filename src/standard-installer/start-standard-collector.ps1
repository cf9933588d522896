# Starts the NetSphere collector on 127.0.0.1 and waits until its UI answers.
param([int]$Port = 8000)
$ErrorActionPreference = "Stop"
$runDir = Join-Path $env:NETSPHERE_RUNTIME_ROOT "run"
$pidFile = Join-Path $runDir "collector.pid"
$stderrLog = Join-Path $runDir "collector.stderr.log"
$url = "http://127.0.0.1:$Port/"

if (Test-Path $pidFile) {
    $running = Get-Process -Id ([int](Get-Content $pidFile -Raw)) -ErrorAction SilentlyContinue
    if ($running) {
        Write-Output "NetSphere is already running (PID $($running.Id))."
        exit 0
    }
}

$collector = Start-Process -FilePath "netsphere-collector" -ArgumentList "--host", "127.0.0.1", "--port", $Port `
    -WorkingDirectory $env:NETSPHERE_INSTALL_DIR -NoNewWindow -PassThru `
    -RedirectStandardOutput (Join-Path $runDir "collector.stdout.log") -RedirectStandardError $stderrLog
Set-Content -Path $pidFile -Value $collector.Id
$deadline = (Get-Date).AddSeconds(60)
while ($true) {
    if ($collector.HasExited) {
        Remove-Item $pidFile
        $collector.WaitForExit()
        throw "The NetSphere collector exited:`n" + (Get-Content $stderrLog -Tail 20 | Out-String)
    }
    try {
        Invoke-WebRequest -Uri $url -UseBasicParsing -TimeoutSec 2 | Out-Null
        break
    } catch {
    }
    if ((Get-Date) -gt $deadline) {
        Stop-Process -Id $collector.Id -Force
        Remove-Item $pidFile
        throw "The NetSphere collector did not answer at $url within 60 seconds."
    }
    Start-Sleep -Milliseconds 250
}
Write-Output "NetSphere Community is running at $url (PID $($collector.Id))."
