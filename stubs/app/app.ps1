# Stand-in for the app that the launcher bundles; a real app replaces it at app/app.ps1.
$disc = $env:PS2APP_DISC
if (-not $disc) { Write-Output "No disc was given."; exit 0 }
Write-Output "Disc: $disc"
if (-not (Test-Path -LiteralPath $disc)) { [Console]::Error.WriteLine("Disc not found: $disc"); exit 1 }
exit 0
