namespace AddinInterfaces.Models
{
    /// <summary>
    /// What started a call: the CallContext's AppEventSource, read by handlers that act
    /// differently on open, refresh, save or server pushes.
    /// </summary>
    public enum ApplicationEvents
    {
        None,
        Open,
        DocumentOpen,
        FileCopy,
        FileLoadAsync,
        FileSaveAs,
        SaveAsFile,
        ManagedFileStartupRefresh,
        OnNewWorkbook,
        OnWorkbookOpen,
        WorkbookOpen,
        WorkbookOpened,
        WorkbookLinkOpened,
        WorkbookRefreshCalled,
        Workbook,
        Worksheet,
        Server,
        Refresh,
        Reload,
        REFRESH_FUNCTIONS,
        TablesRefresh,
        Split
    }
}
