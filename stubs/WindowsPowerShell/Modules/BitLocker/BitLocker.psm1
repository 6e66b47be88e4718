# Stand-in for the Windows BitLocker module: the volumes of the stand-in machine's bitlocker.csv
# (MountPoint, ProtectionStatus, VolumeType).
function Get-BitLockerVolume {
    [CmdletBinding()]
    param()
    Import-Csv (Join-Path $env:STANDIN_MACHINE 'bitlocker.csv')
}
