namespace AddinInterfaces.Models.Filebox
{
    /// <summary>
    /// The step at which a connect (new file box, or new version of one) failed.
    /// </summary>
    public enum ConnectFileFailure
    {
        None,
        NoFileOpened,
        NoWorkbook,
        NoLocalFile,
        SaveFailed,
        BadSaveFile,
        RequestNotSent,
        Rejected,
        Exception,
    }
}
