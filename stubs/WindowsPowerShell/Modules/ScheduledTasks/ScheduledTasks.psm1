# Stand-in for the Windows ScheduledTasks module: the tasks of the stand-in machine's
# scheduled-tasks.csv (TaskPath, TaskName, State, Execute, Trigger), with one action and one
# trigger each, the trigger named by its CIM class (MSFT_TaskLogonTrigger, MSFT_TaskDailyTrigger, ...).
function Get-ScheduledTask {
    [CmdletBinding()]
    param()
    Import-Csv (Join-Path $env:STANDIN_MACHINE 'scheduled-tasks.csv') | ForEach-Object {
        [pscustomobject]@{
            TaskPath = $_.TaskPath
            TaskName = $_.TaskName
            State    = $_.State
            Actions  = @([pscustomobject]@{ Execute = $_.Execute })
            Triggers = @([pscustomobject]@{ CimClass = [pscustomobject]@{ CimClassName = $_.Trigger } })
        }
    }
}
