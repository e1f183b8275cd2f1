namespace AddinInterfaces.Interfaces
{
    /// <summary>
    /// Starts a program, or opens a document or a link through the shell; true when it ran.
    /// </summary>
    public interface IProcessManager
    {
        bool ShellRun(string path, string cmdLine = "", bool showWnd = true, bool wait = false, string workingDir = null);
    }
}
