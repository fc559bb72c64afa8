/*
 * Runs one scheduled action per call to Execute. Execute reads force, sound and custom-sound
 * settings from an optional AppSettings. When DryRun is set it records a simulated result;
 * otherwise it dispatches on the PowerAction value to native power, display, lock, sound and
 * notifier calls, or to the private process helpers. ExecuteProcessRestart chains
 * ExecuteProcessKill and StartApplication, reusing the module path the kill step resolved. Only
 * dry-run results are appended to Results.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

public class SystemActionExecutor
{
    public bool DryRun { get; set; }
    /// <summary>
    /// Collects only dry-run results; real executions are returned to the caller but never added
    /// here.
    /// </summary>
    public List<TaskRegistration> Results { get; private set; }
    /// <summary>
    /// Optional hook called by the Suspend case with the alarm text; when null, Suspend still plays
    /// the sound and reports success.
    /// </summary>
    public Action<string> Notifier { get; set; }

    public SystemActionExecutor(bool dryRun = false)
    {
        DryRun = dryRun;
        Results = new List<TaskRegistration>();
    }

    public TaskRegistration Execute(PowerAction task, string paramStr, string args, AppSettings opts, bool unattended = false)
    {
        // A null opts falls back to Mode.Default, Status.Default and an empty custom sound path,
        // so every branch below can run without settings.
        Mode forceMode = opts?.ForceMode ?? Mode.Default;
        Status soundMode = opts?.SoundMode ?? Status.Default;
        string customPath = opts != null ? opts.CustomSoundFilePath : string.Empty;

        // Dry run returns before the try block, so no native or process call happens and the
        // result always reports success; a null paramStr or args prints as empty.
        if (DryRun)
        {
            var dryResult = new TaskRegistration
            {
                Succeeded = true,
                Task = task,
                IsDryRun = true,
                Message = $"[DryRun] {ScheduleFormatter.GetTaskLabel(task)} | param={paramStr ?? ""} | args={args ?? ""} | unattended={unattended}"
            };
            Results.Add(dryResult);
            return dryResult;
        }

        var result = new TaskRegistration { Task = task, IsDryRun = false };

        try
        {
            // For cases whose native call returns no status (Logoff, SwitchUser, Standby,
            // Suspend), Succeeded is set to true unconditionally.
            switch (task)
            {
                case PowerAction.Shutdown:
                    result.Succeeded = NativeMethods.InitiateShutdown(forceMode, unattended);
                    result.Message = "시스템 종료 요청 완료";
                    break;
                case PowerAction.Restart:
                    result.Succeeded = NativeMethods.InitiateRestart(forceMode, unattended);
                    result.Message = "시스템 다시 시작 요청 완료";
                    break;
                case PowerAction.Sleep:
                    result.Succeeded = NativeMethods.InitiateSleep();
                    result.Message = "절전 모드 진입 요청 완료";
                    break;
                case PowerAction.Hibernate:
                    result.Succeeded = NativeMethods.InitiateHibernate();
                    result.Message = "최대 절전 모드 진입 요청 완료";
                    break;
                case PowerAction.Logoff:
                    NativeMethods.TurnMonitorOff();
                    result.Succeeded = true;
                    result.Message = "디스플레이 끄기 신호 전송 완료";
                    break;
                case PowerAction.SwitchUser:
                    NativeMethods.WakeMonitor();
                    result.Succeeded = true;
                    result.Message = "디스플레이 켜기 신호 전송 완료";
                    break;
                case PowerAction.Standby:
                    NativeMethods.ActivateScreenSaver();
                    result.Succeeded = true;
                    result.Message = "화면 보호기 실행 신호 전송 완료";
                    break;
                case PowerAction.LockWorkStation:
                    result.Succeeded = NativeMethods.LockWorkStation();
                    result.Message = "컴퓨터 잠금 완료";
                    break;
                case PowerAction.Suspend:
                    NativeMethods.PlayNotificationSound(soundMode, customPath);
                    // Call App-level alarm display hook
                    if (Notifier != null)
                    {
                        // A null, empty or whitespace-only paramStr is replaced by a default alarm
                        // message.
                        string alarmMsg = string.IsNullOrWhiteSpace(paramStr) ? "예약된 알람 시각이 되었습니다." : paramStr;
                        Notifier.Invoke(alarmMsg);
                    }
                    result.Succeeded = true;
                    result.Message = "알람 표시 완료";
                    break;
                case PowerAction.Cancel:
                    result.Succeeded = StartApplication(paramStr, args, out string appMsg);
                    result.Message = appMsg;
                    break;
                case PowerAction.Abort:
                    result.Succeeded = ExecuteProcessKill(paramStr, forceMode, out string killMsg, out _);
                    result.Message = killMsg;
                    break;
                case PowerAction.Custom:
                    result.Succeeded = ExecuteProcessRestart(paramStr, args, forceMode, out string restartMsg);
                    result.Message = restartMsg;
                    break;
                default:
                    result.Succeeded = false;
                    result.Message = "지원되지 않는 작업 유형입니다.";
                    break;
            }
        }
        catch (Exception ex)
        {
            // Any exception from a native call or helper, such as Process.Start failing on a
            // missing file, becomes a failed result carrying the exception message instead of
            // propagating.
            result.Succeeded = false;
            result.Message = ex.Message;
        }

        return result;
    }

    private static bool StartApplication(string target, string arguments, out string resultMessage)
    {
        if (string.IsNullOrWhiteSpace(target))
        {
            resultMessage = "실행할 대상 경로가 비어 있습니다.";
            return false;
        }

        // UseShellExecute lets the shell resolve the target by file association, not only as an
        // executable; null arguments become empty.
        ProcessStartInfo psi = new ProcessStartInfo
        {
            FileName = target.Trim(),
            Arguments = arguments ?? string.Empty,
            UseShellExecute = true
        };

        // The working directory is set to the file's folder only when the target exists as a file;
        // otherwise the current directory is inherited.
        if (File.Exists(psi.FileName))
        {
            string directory = Path.GetDirectoryName(psi.FileName);
            if (!string.IsNullOrEmpty(directory))
            {
                psi.WorkingDirectory = directory;
            }
        }

        // The returned Process, which may be null when no new process is started, is disposed at
        // once; the call does not wait for the app.
        using (Process.Start(psi)) { }
        resultMessage = string.Format("실행 완료: {0}", psi.FileName);
        return true;
    }

    private static bool ExecuteProcessKill(string processOrPath, Mode force, out string resultMessage, out string resolvedPath)
    {
        resolvedPath = string.Empty;
        if (string.IsNullOrWhiteSpace(processOrPath))
        {
            resultMessage = "종료할 프로그램 이름이 지정되지 않았습니다.";
            return false;
        }

        // Whitespace and then surrounding quotes are stripped, so " \"C:\\Apps\\tool.exe\" " gives
        // fileName tool.exe and nameWithoutExt tool.
        string inputData = processOrPath.Trim().Trim('"');
        string fileName = Path.GetFileName(inputData);
        string nameWithoutExt = Path.GetFileNameWithoutExtension(inputData);
        // Skipping the current process keeps a target that matches this app's own name from ending
        // it.
        int currentProcessId = Process.GetCurrentProcess().Id;
        int killedCount = 0;

        var procs = Process.GetProcesses();
        foreach (var p in procs)
        {
            try
            {
                if (p.Id == currentProcessId) continue;

                bool isMatched = false;
                // ProcessName has no extension: for input tool.exe, a process named tool matches
                // via the second test; for input tool, it matches via the first.
                if (string.Equals(p.ProcessName, nameWithoutExt, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(p.ProcessName + ".exe", fileName, StringComparison.OrdinalIgnoreCase))
                {
                    isMatched = true;
                }
                
                string pModulePath = string.Empty;
                try
                {
                    if (p.MainModule != null)
                    {
                        pModulePath = p.MainModule.FileName ?? string.Empty;
                    }
                }
                catch 
                {
                    // Accessing module path might be restricted by OS permissions
                }

                // Path tests run only when the name did not match, comparing the full module path
                // to the input, or the module's file name to the input's.
                if (!isMatched && !string.IsNullOrEmpty(pModulePath))
                {
                    isMatched = string.Equals(pModulePath, inputData, StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(Path.GetFileName(pModulePath), fileName, StringComparison.OrdinalIgnoreCase);
                }

                if (isMatched)
                {
                    // Keeps the first matching module path found, which ExecuteProcessRestart uses
                    // to relaunch when the input was only a name.
                    if (string.IsNullOrEmpty(resolvedPath) && !string.IsNullOrEmpty(pModulePath))
                    {
                        resolvedPath = pModulePath;
                    }

                    bool exited = false;
                    // Unless the mode is Fallback, a process with a main window is first asked to
                    // close and given up to 1500 ms to exit.
                    if (force != Mode.Fallback && p.MainWindowHandle != IntPtr.Zero)
                    {
                        exited = p.CloseMainWindow() && p.WaitForExit(1500);
                    }

                    // If it did not exit, the process is killed and given up to 1500 ms more.
                    if (!exited)
                    {
                        if (force == Mode.Fallback || (force == Mode.Alternate && !p.Responding) || p.MainWindowHandle == IntPtr.Zero)
                        {
                            p.Kill();
                            p.WaitForExit(1500);
                        }
                        else
                        {
                            p.Kill();
                            p.WaitForExit(1500);
                        }
                    }
                    // Counted only when no exception was thrown for this process; a process whose
                    // Kill throws falls to the catch and is not counted.
                    killedCount++;
                }
            }
            catch 
            {
                // Process might have exited or disallow termination access
            }
            finally
            {
                // Every Process returned by GetProcesses is disposed, matched or not.
                p.Dispose();
            }
        }

        // Success means at least one process was ended; zero matches yields failure with a
        // not-running message naming fileName.
        resultMessage = killedCount > 0 
            ? string.Format("프로세스 {0}개 종료 완료 ({1})", killedCount, fileName) 
            : string.Format("실행 중인 대상 프로세스 없음 ({0})", fileName);
        return killedCount > 0;
    }

    private static bool ExecuteProcessRestart(string processOrPath, string arguments, Mode force, out string resultMessage)
    {
        if (string.IsNullOrWhiteSpace(processOrPath))
        {
            resultMessage = "다시 실행할 프로그램 경로가 비어 있습니다.";
            return false;
        }

        // Only the kill step's message and resolved path are used, so the restart proceeds even
        // when nothing was running.
        ExecuteProcessKill(processOrPath, force, out string killMsg, out string resolvedPath);
        
        // Re-launch logic
        System.Threading.Thread.Sleep(400);
        
        // After the 400 ms pause, the launch target is chosen in order: the unquoted input if it
        // exists as a file, else the module path found while killing, else the trimmed input with
        // its quotes kept. For example, input notepad with a running instance launches that
        // instance's full path.
        string launchPath = File.Exists(processOrPath.Trim().Trim('"')) ? processOrPath.Trim().Trim('"') : (!string.IsNullOrEmpty(resolvedPath) ? resolvedPath : processOrPath.Trim());
        
        bool restarted = StartApplication(launchPath, arguments, out string startMsg);
        // The message joins both steps as "kill -> start", while the returned success reflects
        // only the relaunch.
        resultMessage = string.Format("{0} -> {1}", killMsg, startMsg);
        return restarted;
    }
}
