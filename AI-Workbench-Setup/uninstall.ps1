# Removes what the installer and ClientPreferences add: the Run value, the shortcuts, the install
# folder (this script's own folder) and, once the folder is gone, the uninstall entry. What runs from
# the folder (the client, the updater, runtime\python.exe and pythonw.exe) is stopped first, as
# Windows can't delete a running exe; a folder that can't be removed ends the script before the entry.
$root = Split-Path -Parent $MyInvocation.MyCommand.Path
$running = Get-Process -Name 'AI-Workbench-Client', 'AI-Workbench-Updater', 'python', 'pythonw' -ErrorAction SilentlyContinue |
    Where-Object { $_.Path -and $_.Path.StartsWith($root + [IO.Path]::DirectorySeparatorChar, [StringComparison]::OrdinalIgnoreCase) }
$running | Stop-Process -Force -ErrorAction SilentlyContinue
$running | Wait-Process -Timeout 10 -ErrorAction SilentlyContinue
Remove-ItemProperty -Path 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Run' -Name 'PrilevoAIWorkbench' -ErrorAction SilentlyContinue
foreach ($folder in @([Environment]::GetFolderPath('DesktopDirectory'), [Environment]::GetFolderPath('Programs'))) {
    if ($folder) { Remove-Item -LiteralPath (Join-Path $folder 'PrilevoAI.url') -ErrorAction SilentlyContinue }
}
Set-Location $env:TEMP
Remove-Item -LiteralPath $root -Recurse -Force -ErrorAction Stop
Remove-Item -Path 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Uninstall\PrilevoAIWorkbench' -Recurse -ErrorAction SilentlyContinue
