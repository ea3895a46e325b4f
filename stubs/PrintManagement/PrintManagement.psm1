# Stand-in for Windows' PrintManagement module, so that WindowsPrinterManager's scripts run off
# Windows: Get-Printer, Add-Printer -IppURL and Remove-Printer, with the printers kept in
# printers.json in the folder that PRINTMANAGEMENT_STUB_DIR names (else the temp folder). No
# printer is driven; a printer added by IPP URL gets the Microsoft IPP Class Driver, as on Windows.
$script:store = Join-Path ($env:PRINTMANAGEMENT_STUB_DIR ?? [IO.Path]::GetTempPath()) 'printers.json'

function Read-Printers { if (Test-Path $script:store) { @(Get-Content -Raw $script:store | ConvertFrom-Json) } else { @() } }

function Save-Printers($printers) { ConvertTo-Json -InputObject @($printers) | Set-Content $script:store }

function Get-Printer {
  [CmdletBinding()] param([string] $Name)
  $printers = Read-Printers
  if (-not $Name) { return $printers }
  $found = $printers | Where-Object Name -eq $Name
  if (-not $found) { Write-Error "No printer found with name '$Name'." -Category ObjectNotFound; return }
  $found
}

function Add-Printer {
  [CmdletBinding()] param([Parameter(Mandatory)] [string] $Name, [Parameter(Mandatory)] [string] $IppURL)
  $printers = Read-Printers
  if ($printers | Where-Object Name -eq $Name) { Write-Error "The printer '$Name' already exists." -Category ResourceExists; return }
  Save-Printers ($printers + [pscustomobject]@{ Name = $Name; DriverName = 'Microsoft IPP Class Driver'; PortName = $IppURL })
}

function Remove-Printer {
  [CmdletBinding()] param([Parameter(Mandatory)] [string] $Name)
  $printers = Read-Printers
  if (-not ($printers | Where-Object Name -eq $Name)) { Write-Error "No printer found with name '$Name'." -Category ObjectNotFound; return }
  Save-Printers @($printers | Where-Object Name -ne $Name)
}

Export-ModuleMember -Function Get-Printer, Add-Printer, Remove-Printer
