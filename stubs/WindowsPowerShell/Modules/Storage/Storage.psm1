# Stand-in for the Windows Storage module: volumes, their partitions' disk numbers and the
# physical disks' media types from the stand-in machine's volumes.csv (DriveLetter, DiskNumber)
# and disks.csv (DeviceId, MediaType). Optimize-Volume -ReTrim adds the drive to trimmed.txt.
function Get-Volume {
    [CmdletBinding()]
    param([string]$DriveLetter)
    $volumes = Import-Csv (Join-Path $env:STANDIN_MACHINE 'volumes.csv')
    if (-not $DriveLetter) { return $volumes }
    $found = $volumes | Where-Object { $_.DriveLetter -eq $DriveLetter }
    if (-not $found) { Write-Error "No MSFT_Volume objects found with property 'DriveLetter' equal to '$DriveLetter'." }
    $found
}

function Get-Partition {
    [CmdletBinding()]
    param([Parameter(ValueFromPipeline)]$InputObject)
    process { [pscustomobject]@{ DriveLetter = $InputObject.DriveLetter; DiskNumber = $InputObject.DiskNumber } }
}

function Get-PhysicalDisk {
    [CmdletBinding()]
    param()
    Import-Csv (Join-Path $env:STANDIN_MACHINE 'disks.csv')
}

function Optimize-Volume {
    [CmdletBinding()]
    param([string]$DriveLetter, [switch]$ReTrim)
    if (-not (Get-Volume -DriveLetter $DriveLetter)) { return }
    Write-Verbose "Invoking retrim on ($($DriveLetter):)..."
    Write-Verbose 'Performing pass 1:'
    Write-Verbose 'Retrim:  100% complete.'
    Add-Content (Join-Path $env:STANDIN_MACHINE 'trimmed.txt') $DriveLetter
}
