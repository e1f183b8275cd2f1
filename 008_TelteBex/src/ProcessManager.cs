/*
 * Implements IProcessManager by passing every ShellRun argument unchanged to ProcessUtils.ShellRun
 * and returning its boolean result.
 */
namespace TelteBex
{
    using AddinInterfaces.Interfaces;

    public class ProcessManager: IProcessManager
    {
        /// <summary>
        /// workingDir defaults to null when omitted and is forwarded as-is.
        /// </summary>
        public bool ShellRun(string path, string cmdLine, bool showWnd, bool wait, string workingDir = null)
        {
            return Talvezo.DotNet.WinUtils.ProcessUtils.ShellRun(path, cmdLine, showWnd, wait, workingDir);
        }
    }
}
