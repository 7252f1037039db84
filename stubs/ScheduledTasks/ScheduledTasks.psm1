# Stand-in for Windows' ScheduledTasks module (RunState.ScheduleScript and RunState.Clear use it):
# only the commands they call. A registered task is a JSON file nshl-task-<name>.json in the temp
# folder, holding what it would start, with which argument and for whom; unregistering deletes it.
function TaskFile($Name) { Join-Path ([IO.Path]::GetTempPath()) ("nshl-task-" + $Name + ".json") }
function New-ScheduledTaskAction { param([string]$Execute, [string]$Argument) [pscustomobject]@{ Execute = $Execute; Argument = $Argument } }
function New-ScheduledTaskTrigger { param([switch]$AtLogOn, [string]$User) [pscustomobject]@{ AtLogOn = [bool]$AtLogOn; User = $User } }
function New-ScheduledTaskPrincipal { param([string]$UserId, [string]$LogonType, [string]$RunLevel) [pscustomobject]@{ UserId = $UserId; LogonType = $LogonType; RunLevel = $RunLevel } }
function New-ScheduledTaskSettingsSet { param([switch]$AllowStartIfOnBatteries, [switch]$DontStopIfGoingOnBatteries, [TimeSpan]$ExecutionTimeLimit) [pscustomobject]@{ ExecutionTimeLimit = $ExecutionTimeLimit.ToString() } }
function Register-ScheduledTask {
    param([string]$TaskName, $Action, $Trigger, $Principal, $Settings, [switch]$Force)
    $f = TaskFile $TaskName
    if ((Test-Path $f) -and -not $Force) { throw "Задачата $TaskName вече съществува." }
    $t = [pscustomobject]@{ TaskName = $TaskName; Action = $Action; Trigger = $Trigger; Principal = $Principal; Settings = $Settings }
    $t | ConvertTo-Json -Depth 4 | Set-Content -LiteralPath $f -Encoding utf8
    $t
}
function Unregister-ScheduledTask {
    param([string]$TaskName, [switch]$Confirm)
    $f = TaskFile $TaskName
    if (Test-Path $f) { Remove-Item -LiteralPath $f } else { Write-Error "Няма задача $TaskName." }
}
