# Small working replacement for the installer script's Backup, Restore and Recover actions on <AppDirectory>/Store.
param([string]$Action, [string]$AppDirectory, [string]$BackupDirectory, [string]$ExpectedFingerprint = '')
$ErrorActionPreference = 'Stop'
$store = Join-Path $AppDirectory 'Store'
$previous = Join-Path $AppDirectory 'Store.previous'
$copy = [IO.Path]::Combine($BackupDirectory, 'Store')
$manifestFile = [IO.Path]::Combine($BackupDirectory, 'manifest.json')
# Held to the end, so that a second operation on the same Store exits 6 at once.
try { $lock = [IO.File]::Open((Join-Path $AppDirectory 'Store.lock'), 'OpenOrCreate', 'ReadWrite', 'None') } catch [IO.IOException] { exit 6 }
if ($Action -eq 'Backup')
{
    New-Item -ItemType Directory $BackupDirectory | Out-Null
    Copy-Item -Recurse $store $copy
    $files = [ordered]@{}
    Get-ChildItem -Recurse -File $copy | ForEach-Object { $files[[IO.Path]::GetRelativePath($copy, $_.FullName)] = (Get-FileHash $_.FullName -Algorithm SHA256).Hash }
    $manifest = [ordered]@{ shop = Get-Content -Raw (Join-Path $store 'shop.json') | ConvertFrom-Json; created_at = [DateTime]::UtcNow.ToString('yyyy-MM-ddTHH:mm:ssZ'); files = $files }
    if ($ExpectedFingerprint) { $manifest.fingerprint = $ExpectedFingerprint }
    $manifest | ConvertTo-Json -Depth 5 | Set-Content -Encoding utf8 $manifestFile
}
elseif ($Action -eq 'Restore')
{
    if (!(Test-Path $manifestFile) -or !(Test-Path $copy)) { exit 2 }
    $manifest = Get-Content -Raw $manifestFile | ConvertFrom-Json
    if ($ExpectedFingerprint -and $manifest.fingerprint -ne $ExpectedFingerprint) { exit 2 }
    foreach ($file in $manifest.files.PSObject.Properties)
    {
        $path = Join-Path $copy $file.Name
        if (!(Test-Path $path) -or (Get-FileHash $path -Algorithm SHA256).Hash -ne $file.Value) { exit 2 }
    }
    if (Test-Path $previous) { Remove-Item -Recurse -Force $previous }
    if (Test-Path $store) { Move-Item $store $previous }
    Copy-Item -Recurse $copy $store
}
elseif ($Action -eq 'Recover')
{
    if (!(Test-Path $previous)) { exit 3 }
    if (Test-Path $store) { Remove-Item -Recurse -Force $store }
    Move-Item $previous $store
}
else { exit 1 }
