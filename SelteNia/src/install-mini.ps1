# Copies the installer's payload into the install folder. After each step the whole progress file
# is rewritten as "percent|text"; on an error it holds "ERROR|message" and the exit code is 1.
param(
    [Parameter(Mandatory = $true)][string]$SourceRoot,
    [Parameter(Mandatory = $true)][string]$InstallPath,
    [Parameter(Mandatory = $true)][string]$ProgressPath
)
$ErrorActionPreference = 'Stop'

function Write-Step([string]$State, [string]$Text)
{
    Set-Content -LiteralPath $ProgressPath -Value ($State + '|' + $Text) -Encoding UTF8
}

try
{
    Write-Step '0' 'Preparando la instalación'
    if (-not (Test-Path -LiteralPath $SourceRoot -PathType Container))
    {
        throw "No existe la carpeta de origen: $SourceRoot"
    }
    New-Item -ItemType Directory -Path $InstallPath -Force | Out-Null
    $files = @(Get-ChildItem -LiteralPath $SourceRoot -File | Where-Object { $_.Name -ne 'install-mini.ps1' })
    $copied = 0
    foreach ($file in $files)
    {
        Copy-Item -LiteralPath $file.FullName -Destination (Join-Path $InstallPath $file.Name) -Force
        $copied++
        Write-Step ([string][int]($copied * 95 / $files.Count)) ('Copiado ' + $file.Name)
    }
    Write-Step '100' 'Instalación completada'
    exit 0
}
catch
{
    try { Write-Step 'ERROR' $_.Exception.Message } catch { }
    exit 1
}
