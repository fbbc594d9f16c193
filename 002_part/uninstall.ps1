# Removes what the installer and ClientPreferences add: the Run value, the shortcuts, the uninstall
# entry and the install folder (this script's own folder).
$root = Split-Path -Parent $MyInvocation.MyCommand.Path
Remove-ItemProperty -Path 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Run' -Name 'PrilevoAIWorkbench' -ErrorAction SilentlyContinue
foreach ($folder in @([Environment]::GetFolderPath('DesktopDirectory'), [Environment]::GetFolderPath('Programs'))) {
    if ($folder) { Remove-Item -LiteralPath (Join-Path $folder 'PrilevoAI.url') -ErrorAction SilentlyContinue }
}
Remove-Item -Path 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Uninstall\PrilevoAIWorkbench' -Recurse -ErrorAction SilentlyContinue
Set-Location $env:TEMP
Remove-Item -LiteralPath $root -Recurse -Force
